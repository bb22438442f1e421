/*
 * Builds a complete AutoCAD 2007 ASCII DXF file as one string from an embedded header template,
 * generated table, block, entity and object text, and an embedded closing template.
 * GenerateDXF2007 drives the whole export. It resets the shared handle counter and the unit
 * globals, builds the layer list, and writes one BLOCK_RECORD and one BLOCK per data set. It then
 * writes one INSERT per set and finally fills placeholders in the templates with image dictionary
 * text. Every entity helper advances the static handle counter and reads the static
 * DXFUnitsDivision, so both must be set before any helper runs, and all calls share them.
 * Coordinates are negated and scaled on output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Velretix.Core;

namespace Velretix.Core
{
    /// <summary>
    /// AutoCAD-2007 ASCII DXF writer.
    /// </summary>
    public static class Dxf2007
    {
        /// <summary>
        /// Each DXF group code and each value sits on its own line ending in CR LF; every helper
        /// here uses this separator for both halves of a pair.
        /// </summary>
        private const string NL = "\r\n";

        // ----------------------------------------------------------------
        //  Globals
        // ----------------------------------------------------------------
        public static long handle = 180;
        /// <summary>
        /// Factor applied to every coordinate, radius, text height and image scale before writing.
        /// GenerateDXF2007 sets it from the chosen unit, so a helper called outside that method
        /// uses whatever value the last export left.
        /// </summary>
        public static double DXFUnitsDivision = 1.0;
        /// <summary>
        /// Decimal places chosen along with the unit: 3 for m and inch, 1 for cm and the fallback,
        /// or the app setting for App.
        /// </summary>
        public static byte DXFDecimalPlaces = 1;

        /// <summary>Round to decimal places, coerce -0 to 0 and format invariant.
        /// When decim defaults (10) it uses DXFDecimalPlaces, the places of the export unit.</summary>
        public static string MyCstr(double value1, int decim = 10)
        {
            // Any decim other than 10 overrides the export setting, so an explicit 10 cannot be
            // requested and always falls back to DXFDecimalPlaces; Math.Round throws
            // ArgumentOutOfRangeException for a digit count outside 0 to 15.
            int nDecimal = DXFDecimalPlaces;
            if (decim != 10) nDecimal = decim;
            // Math.Round with no mode rounds midpoints to even, so 2.25 with one decimal gives
            // 2.2, not 2.3.
            double x = Math.Round(value1, nDecimal);
            // Example: MyCstr(-0.04, 1) rounds to negative zero, which compares equal to 0, so the
            // assignment stores +0 and the text is "0" rather than "-0".
            if (x == 0) x = 0; // collapse -0
            // The invariant culture keeps the dot as the decimal separator on any machine locale,
            // and shortest round-trip formatting drops trailing zeros, so 1.50 prints as 1.5.
            return x.ToString(CultureInfo.InvariantCulture);
        }

        // ----------------------------------------------------------------
        //  LoadDXFSettingsFromFile  (%APPDATA%\2DScannerEditor\dxfsettings.txt)
        // ----------------------------------------------------------------
        public static DXFExportOptions LoadDXFSettingsFromFile()
        {
            // Defaults used when the file is missing or has fewer than four lines: all flags
            // false, DefaultUnit as DXFExportOptions leaves it, and ExportPointsAs 2, which the
            // export treats as polylines only.
            DXFExportOptions result = new DXFExportOptions { ExportPointsAs = 2 };
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "2DScannerEditor", "dxfsettings.txt");
            if (!File.Exists(path)) return result;
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 4) return result;
            // Lines are positional: 1 traced ByBlock, 2 points ByBlock, 3 skip signal, 4 unit
            // name, and an optional 5 for the point mode. Only the word true, in any letter case
            // and trimmed, sets a flag. Example: true, false, true, cm, 3 gives ByBlock traced
            // lines, normal points, no signal layer, centimetres, and both polylines and points.
            result.UseByBlockTraced = lines[0].Trim().ToLower() == "true";
            result.UseByBlockPoints = lines[1].Trim().ToLower() == "true";
            result.SkipSignalExport = lines[2].Trim().ToLower() == "true";
            // The unit is stored verbatim. GenerateDXF2007 matches App, inch, cm and m exactly as
            // spelled and treats anything else, mm included, as a factor of 1.
            result.DefaultUnit = lines[3].Trim();
            // A fifth line that is not an integer, or lies outside 1 to 3, is ignored and the
            // default of 2 stays.
            if (lines.Length >= 5 && int.TryParse(lines[4].Trim(), out int mode) && mode >= 1 && mode <= 3)
                result.ExportPointsAs = mode;
            return result;
        }

        /// <summary>
        /// Loads a text template compiled into this assembly under the fixed prefix Velretix.Core
        /// plus the file name. A name that does not match throws FileNotFoundException instead of
        /// yielding an empty template.
        /// </summary>
        private static string ReadEmbedded(string fileName)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string resName = "Velretix.Core." + fileName;
            using var s = asm.GetManifestResourceStream(resName)
                ?? throw new FileNotFoundException($"Embedded resource '{resName}' not found.");
            // StreamReader honours a byte order mark and otherwise decodes UTF-8.
            using var sr = new StreamReader(s);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Closing template for the OBJECTS section and end of file. GenerateDXF2007 appends it and
        /// then replaces the REPLACE_ markers across the whole assembled text.
        /// </summary>
        public static string DxfEOF2007() => ReadEmbedded("EOFDXF2007.txt");

        // ----------------------------------------------------------------
        //  GenerateDXF2007(xxmin,xxmax,yymin,yymax, setsL(), ui) -> String
        // ----------------------------------------------------------------
        public static string GenerateDXF2007(
            float xxmin, float xxmax, float yymin, float yymax,
            SetsOfData[] setsL, DxfExportSettings ui, DXFExportOptions? optsOverride = null)
        {
            // Accumulates the file in order: header with tables, block records, blocks, entities,
            // objects. The placeholder replacements at the end run over all of it.
            string myString = "";

            // Coordinates are negated on output, so the extents are flipped as well
            float minX = -xxmax, minY = -yymax, maxX = -xxmin, maxY = -yymin;

            // Passing optsOverride skips the settings file entirely. Because output negates
            // coordinates, the extents are flipped: xxmin 0 and xxmax 1000 give minX -1000 and
            // maxX 0, so the header centre is -500 times the unit factor, and yymin 0 to yymax
            // 2000 in cm gives a height of 200.
            DXFExportOptions opts = optsOverride ?? LoadDXFSettingsFromFile();
            // Collects every JPEG written into any block, so the OBJECTS section can emit a
            // matching IMAGEDEF, reactor and dictionary entry with the same handles.
            var images = new List<DXFImage_Structure>();

            // ---- color indexes that control per-entity appearance ----
            int colourIndexTracedBall = 256, colourIndexPoints = 256, colourIndexTraced = 256;
            // Fixed handles for the image dictionary and raster variables objects; 171 and 172
            // print as AB and AC in hex.
            long imgDictHandle = 171, rasterVarsHandle = 172;
            // Restarting the counter makes repeated exports number their handles identically.
            // Since it only counts up from 180, the handles it hands out never collide with AB and
            // AC, and nothing may write a counted handle before this line.
            handle = 180;

            // ByBlock colours let the INSERT colour show through. With UseByBlockTraced, traced
            // lines carry 0 and every INSERT gets red (1), and points also get 0 if
            // UseByBlockPoints is set. Without it, UseByBlockPoints alone gives points 0 and blue
            // (5) inserts. Both flags false leave all three at 256; the polyline and insert
            // writers then omit group 62, but DXFPoint writes 256 out.
            if (opts.UseByBlockTraced)
            {
                colourIndexTracedBall = 0;  // ByBlock for 2DS_LINES in block
                colourIndexTraced = 1;      // Red for block inserts in entities
                if (opts.UseByBlockPoints) colourIndexPoints = 0;
            }
            else
            {
                colourIndexTracedBall = 256;
                colourIndexTraced = 256;
                if (opts.UseByBlockPoints)
                {
                    colourIndexPoints = 0;  // ByBlock for points in block
                    colourIndexTraced = 5;  // Blue for block inserts in entities
                }
            }

            // ---- units / divisions (resolved up front: DXFHeader2007 and MyCstr both use them) ----
            switch (opts.DefaultUnit)
            {
                // The factors treat source values as millimetres: 1000 becomes 1 in m, 100 in cm
                // and about 39.37 in inch. App takes both the factor and the decimal places from
                // the user settings.
                case "App":
                    DXFUnitsDivision = ui.AppUnitsDivision;
                    DXFDecimalPlaces = ui.AppDecimalPlaces;
                    break;
                case "inch":
                    // 0.039370078740157 is 1/25.4, the inches in one millimetre.
                    DXFUnitsDivision = 0.039370078740157;
                    DXFDecimalPlaces = 3;
                    break;
                case "cm":
                    DXFUnitsDivision = 0.1;
                    DXFDecimalPlaces = 1;
                    break;
                case "m":
                    DXFUnitsDivision = 0.001;
                    DXFDecimalPlaces = 3;
                    break;
                default:
                    DXFUnitsDivision = 1;
                    DXFDecimalPlaces = 1;
                    break;
            }

            // ---- build the layer list ----
            var layersToDxf = new List<Layer_Structure>();
            // Layers are declared only for data that will be shown, and the order here is the
            // order of the LAYER table; raw lines need both raw and traced switched on.
            if (ui.ShowRaw)
            {
                Layer_Structure ltmp1;
                ltmp1.name = "2DS_RAW_POINTS";
                ltmp1.color = 8;
                layersToDxf.Add(ltmp1);
                if (ui.ShowTraced)
                {
                    // Layer_Structure is a value type, so Add stores a copy and reusing ltmp1 for
                    // the next layer leaves the first entry unchanged.
                    ltmp1.name = "2DS_RAW_LINES";
                    ltmp1.color = 6;
                    layersToDxf.Add(ltmp1);
                }
            }
            if (ui.ShowCorrected)
            {
                Layer_Structure ltmp2;
                ltmp2.name = "2DS_POINTS";
                ltmp2.color = 0;
                layersToDxf.Add(ltmp2);
                // A separate polyline layer exists only in mode 3, where points and polylines are
                // both exported and land on different layers.
                if (opts.ExportPointsAs == 3)
                {
                    ltmp2.name = "2DS_PLINES";
                    ltmp2.color = 7;
                    layersToDxf.Add(ltmp2);
                }
                if (ui.ShowTraced)
                {
                    ltmp2.name = "2DS_LINES";
                    ltmp2.color = 1;
                    layersToDxf.Add(ltmp2);
                }
            }
            // Signal output needs both the view flag and the settings flag; the same pair guards
            // every signal circle below, so the layer and its entities appear together.
            if (ui.ShowSignal && !opts.SkipSignalExport)
            {
                Layer_Structure ltmp3;
                ltmp3.name = "2DS_SIGNAL";
                ltmp3.color = 2;
                layersToDxf.Add(ltmp3);
            }
            if (ui.ShowNotes)
            {
                Layer_Structure ltmp4;
                ltmp4.name = "2DS_NOTES";
                ltmp4.color = 7;
                layersToDxf.Add(ltmp4);
            }
            // Scans every note of every exported set for an attached file, so the media layer is
            // declared when any set has one, even if none of those files later proves to be a
            // readable JPEG.
            bool mediaFound = false;
            // Set 0 is never exported: this loop and every set loop below start at index 1 and run
            // to the last element.
            for (int cndx = 1; cndx <= setsL.Length - 1; cndx++)
                for (int ndx = 0; ndx <= ArrayHelpers.myub(setsL[cndx].notes); ndx++)
                    if (setsL[cndx].notes[ndx].file != "") mediaFound = true;
            if (ui.ShowMedia && mediaFound)
            {
                Layer_Structure ltmp5;
                ltmp5.name = "2DS_MEDIA";
                ltmp5.color = 2;
                layersToDxf.Add(ltmp5);
            }
            if (ui.ShowScannerPos)
            {
                Layer_Structure ltmp6;
                ltmp6.name = "2DS_ORIGIN";
                ltmp6.color = 3;
                layersToDxf.Add(ltmp6);
            }

            // Header units: "App" resolves to the configured app units.
            myString = DXFHeader2007(layersToDxf,
                opts.DefaultUnit == "App" ? ui.AppUnits : opts.DefaultUnit,
                (float)((minX + maxX) / 2f * DXFUnitsDivision),
                (float)((minY + maxY) / 2f * DXFUnitsDivision),
                (float)((maxY - minY) * DXFUnitsDivision));

            // ---- blocks section ----
            for (int sets2dNdx = 1; sets2dNdx <= setsL.Length - 1; sets2dNdx++)
                myString += BlockRecord2007(setsL[sets2dNdx].name.Replace(" ", "_") + "-" + setsL[sets2dNdx].timeRead);

            // Block records must come before this call, because it writes ENDTAB and ENDSEC to
            // close the table that the header left open, then opens BLOCKS with the model and
            // paper space blocks.
            myString += EndSectionTransitionToBlocks2007();

            for (int sets2dNdx = 1; sets2dNdx <= setsL.Length - 1; sets2dNdx++)
            {
                // tpNdx is the index of the last filled slot in the current run, with -1 meaning
                // the run is empty; the raw and traced sections reset it before use.
                int tpNdx = -1;
                string plineLayer = "2DS_POINTS";
                string innerPointLayer = "2DS_POINTS";

                // The block name is the set name with spaces turned to underscores, then a hyphen
                // and timeRead; Room 1 read at 42 gives Room_1-42. The same expression appears in
                // the record, the block, the end comment and the insert, and all four must agree
                // or the INSERT refers to no block. Two sets yielding the same name produce
                // duplicate blocks.
                myString += StartBlockDxf2007(setsL[sets2dNdx].name.Replace(" ", "_") + "-" + setsL[sets2dNdx].timeRead, 0, 0, "2DS_POINTS");

                if (ui.ShowScannerPos)
                {
                    // The scanner origin gets a circle of radius 50 and the set's index as MTEXT
                    // with attachment 5, centred on it; mvx and mvy are used as given, with no
                    // rotation.
                    myString += DxfCreateCircle2007(setsL[sets2dNdx].mvx, setsL[sets2dNdx].mvy, 50, "2DS_ORIGIN");
                    myString += DxfMtext2007(MyCstr(sets2dNdx), setsL[sets2dNdx].mvx, setsL[sets2dNdx].mvy, "2DS_ORIGIN", 80, 0, 5);
                }

                // All corrected-point output depends on pc, so a null pc also suppresses the
                // signal circles for corrected points.
                if (setsL[sets2dNdx].pc != null)
                {
                    if (opts.ExportPointsAs == 3) plineLayer = "2DS_PLINES";

                    // Splits pc into runs at points flagged endofline. A flagged point closes the
                    // previous run and starts the next one. A run of two or more points becomes an
                    // LWPOLYLINE, a single point becomes a POINT, and an empty run writes nothing.
                    // Example flags F,F,T,F: pc0 and pc1 form one polyline at the break, and pc2
                    // and pc3 a second one after the loop.
                    if (ui.ShowCorrected && (opts.ExportPointsAs == 2 || opts.ExportPointsAs == 3))
                    {
                        // Each buffer is as long as pc, so a run can never outgrow it;
                        // Array.Resize trims it to tpNdx + 1 before writing, which is why the
                        // writers can rely on Length.
                        MyPoint[] tptArray = new MyPoint[setsL[sets2dNdx].pc.Length];
                        for (int i = 0, loopTo = setsL[sets2dNdx].pc.Length - 1; i <= loopTo; i++)
                        {
                            MyPoint tp = setsL[sets2dNdx].pc[i].Clone();
                            if (!tp.endofline)
                            {
                                tpNdx++;
                                tptArray[tpNdx] = tp;
                            }
                            else
                            {
                                // When the very first point is flagged, tpNdx is still -1, so the
                                // resize gives an empty array and neither branch writes anything.
                                Array.Resize(ref tptArray, tpNdx + 1);
                                if (tptArray.Length - 1 > 0)
                                    myString += DxfLWPolyline2007(tptArray, plineLayer, colourIndexPoints);
                                else if (tptArray.Length - 1 == 0)
                                    myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, plineLayer, colourIndexPoints);
                                tptArray = new MyPoint[setsL[sets2dNdx].pc.Length];
                                // Restarting at 0 rather than -1 keeps the flagged point as the
                                // first vertex of the new run.
                                tpNdx = 0;
                                tptArray[tpNdx] = tp;
                            }
                        }
                        // The last run has no closing flag, so it is written here; with pc empty
                        // the array shrinks to length 0 and nothing is written.
                        Array.Resize(ref tptArray, tpNdx + 1);
                        if (tpNdx > 0)
                            myString += DxfLWPolyline2007(tptArray, plineLayer, colourIndexPoints);
                        else if (tptArray.Length - 1 == 0)
                            myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, plineLayer, colourIndexPoints);
                    }

                    // Mode 1 writes only POINT entities, and mode 3 adds them beside the
                    // polylines. Each point goes to 2DS_POINTS even when the polylines went to
                    // 2DS_PLINES, and the endofline flag is ignored.
                    if (ui.ShowCorrected && (opts.ExportPointsAs == 1 || opts.ExportPointsAs == 3))
                    {
                        for (int i = 0, loopTo1 = setsL[sets2dNdx].pc.Length - 1; i <= loopTo1; i++)
                        {
                            MyPoint tp = setsL[sets2dNdx].pc[i].Clone();
                            myString += DXFPoint(tp.X, tp.Y, 10, innerPointLayer, colourIndexPoints);
                        }
                    }

                    // Signal circles
                    if (ui.ShowSignal && !opts.SkipSignalExport)
                    {
                        for (int i = 0, loopTo2 = setsL[sets2dNdx].pc.Length - 1; i <= loopTo2; i++)
                        {
                            MyPoint tp = setsL[sets2dNdx].pc[i].Clone();
                            // The radius is the signal divided by 5 before unit scaling: a signal
                            // of 100 gives radius 20 in mm, or 2 in cm.
                            myString += DxfCreateCircle2007(tp.X, tp.Y, tp.Signal / 5f, "2DS_SIGNAL");
                        }
                    }
                }

                // ---- raw points ----
                if (ui.ShowRaw && setsL[sets2dNdx].pr != null)
                {
                    // Raw points use the same run splitting as the corrected ones, but on
                    // 2DS_RAW_POINTS and only when ShowRaw is set. Signal circles are drawn for
                    // every vertex of each run written.
                    tpNdx = -1;
                    MyPoint[] tptArray = new MyPoint[setsL[sets2dNdx].pr.Length];
                    for (int i = 0, loopTo3 = setsL[sets2dNdx].pr.Length - 1; i <= loopTo3; i++)
                    {
                        MyPoint tp = setsL[sets2dNdx].pr[i].Clone();
                        if (!tp.endofline)
                        {
                            tpNdx++;
                            tptArray[tpNdx] = tp;
                        }
                        else
                        {
                            Array.Resize(ref tptArray, tpNdx + 1);
                            if (tptArray.Length - 1 > 0)
                            {
                                myString += DxfLWPolyline2007(tptArray, "2DS_RAW_POINTS", 256);
                                if (ui.ShowSignal && !opts.SkipSignalExport)
                                    for (int j = 0, loopTo4 = tptArray.Length - 1; j <= loopTo4; j++)
                                        myString += DxfCreateCircle2007(tptArray[j].X, tptArray[j].Y, tptArray[j].Signal / 5f, "2DS_SIGNAL");
                            }
                            else if (tptArray.Length - 1 == 0)
                            {
                                myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, "2DS_RAW_POINTS", 0);
                                if (ui.ShowSignal && !opts.SkipSignalExport)
                                    myString += DxfCreateCircle2007(tptArray[0].X, tptArray[0].Y, tptArray[0].Signal / 5f, "2DS_SIGNAL");
                            }
                            tptArray = new MyPoint[setsL[sets2dNdx].pr.Length];
                            tpNdx = 0;
                            tptArray[tpNdx] = tp;
                        }
                    }
                    Array.Resize(ref tptArray, tpNdx + 1);
                    if (tpNdx > 0)
                    {
                        myString += DxfLWPolyline2007(tptArray, "2DS_RAW_POINTS", 256);
                        if (ui.ShowSignal && !opts.SkipSignalExport)
                            for (int i = 0, loopTo5 = tptArray.Length - 1; i <= loopTo5; i++)
                                myString += DxfCreateCircle2007(tptArray[i].X, tptArray[i].Y, tptArray[i].Signal / 5f, "2DS_SIGNAL");
                    }
                    else if (tptArray.Length - 1 == 0)
                    {
                        myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, "2DS_RAW_POINTS", 0);
                        if (ui.ShowSignal && !opts.SkipSignalExport)
                            myString += DxfCreateCircle2007(tptArray[0].X, tptArray[0].Y, tptArray[0].Signal / 5f, "2DS_SIGNAL");
                    }
                }

                // ---- raw traced paths ----
                if (ui.ShowRaw && ui.ShowTraced && setsL[sets2dNdx].trpr != null)
                {
                    // Traced arrays use a different splitter. Element 0 always opens the first run
                    // whatever its flag, and tpNdx starts at 0, so a one-point run leaves tpNdx at
                    // 0 and becomes a POINT. A non-null but empty trpr makes the [0] access throw
                    // IndexOutOfRangeException.
                    int b = setsL[sets2dNdx].trpr.Length - 1;
                    tpNdx = 0;
                    MyPoint[] tptArray = new MyPoint[b + 1];
                    tptArray[0] = setsL[sets2dNdx].trpr[0].Clone();
                    for (int i = 1; i <= b; i++)
                    {
                        MyPoint tp = setsL[sets2dNdx].trpr[i].Clone();
                        if (!tp.endofline)
                        {
                            tpNdx++;
                            tptArray[tpNdx] = tp;
                        }
                        else
                        {
                            // Example flags -,F,T,F,T: elements 0 and 1 form a polyline at the
                            // first break, elements 2 and 3 at the second, and element 4 alone is
                            // written as a POINT after the loop.
                            if (tpNdx == 0) myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, "2DS_RAW_LINES", 0);
                            else if (tpNdx > 0) { Array.Resize(ref tptArray, tpNdx + 1); myString += DxfLWPolyline2007(tptArray, "2DS_RAW_LINES", 256); }
                            tpNdx = 0;
                            tptArray = new MyPoint[b + 1];
                            tptArray[0] = tp;
                        }
                    }
                    if (tpNdx == 0) myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, "2DS_RAW_LINES", 0);
                    else if (tpNdx > 0) { Array.Resize(ref tptArray, tpNdx + 1); myString += DxfLWPolyline2007(tptArray, "2DS_RAW_LINES", 256); }
                }

                // ---- traced corrected paths ----
                if (ui.ShowTraced && setsL[sets2dNdx].trpc != null)
                {
                    // Corrected traced paths use the same splitter on 2DS_LINES. Unlike the raw
                    // ones they need only ShowTraced, and they use colourIndexTracedBall so that
                    // ByBlock mode passes the insert colour through.
                    int b = setsL[sets2dNdx].trpc.Length - 1;
                    tpNdx = 0;
                    MyPoint[] tptArray = new MyPoint[b + 1];
                    tptArray[0] = setsL[sets2dNdx].trpc[0].Clone();
                    for (int i = 1; i <= b; i++)
                    {
                        MyPoint tp = setsL[sets2dNdx].trpc[i].Clone();
                        if (!tp.endofline)
                        {
                            tpNdx++;
                            tptArray[tpNdx] = tp;
                        }
                        else
                        {
                            if (tpNdx == 0) myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, "2DS_LINES", colourIndexTracedBall);
                            else if (tpNdx > 0) { Array.Resize(ref tptArray, tpNdx + 1); myString += DxfLWPolyline2007(tptArray, "2DS_LINES", colourIndexTracedBall); }
                            tpNdx = 0;
                            tptArray = new MyPoint[b + 1];
                            tptArray[0] = tp;
                        }
                    }
                    if (tpNdx == 0) myString += DXFPoint(tptArray[0].X, tptArray[0].Y, 10, "2DS_LINES", colourIndexTracedBall);
                    else if (tpNdx > 0) { Array.Resize(ref tptArray, tpNdx + 1); myString += DxfLWPolyline2007(tptArray, "2DS_LINES", colourIndexTracedBall); }
                }

                // ---- notes ----
                if (ui.ShowNotes)
                {
                    for (int notendx = 0; notendx <= ArrayHelpers.myub(setsL[sets2dNdx].notes); notendx++)
                    {
                        STNotes nt = setsL[sets2dNdx].notes[notendx];
                        // A hand-drawn note ignores markers and text. Only the strokes from
                        // Geometry.HandWorldStrokes, given the set's mvx, mvy and th, are written,
                        // in blue, and strokes with fewer than two points are dropped.
                        if (!string.IsNullOrEmpty(nt.hand))
                        {
                            // hand-drawn note: real strokes
                            foreach (var hs in Geometry.HandWorldStrokes(nt.hand, setsL[sets2dNdx].mvx, setsL[sets2dNdx].mvy, setsL[sets2dNdx].th))
                                if (hs.Length >= 2)
                                    myString += DxfLWPolyline2007(hs, "2DS_NOTES", 5);
                        }
                        else
                        {
                            // Notes whose Pos equals 100000 get no marker circles, but their text
                            // below is still written.
                            if (nt.Pos != 100000)
                            {
                                // The marker colour depends on the note kind. A STICKER prefix
                                // gives a green (3) circle, and the oppoint flag or an OpPoint
                                // prefix gives a blue (5) one, each of radius 20; STICKER wins
                                // when both apply. These checks read t[0], so t must hold at least
                                // one line here.
                                if (nt.t[0].StartsWith("STICKER"))
                                    myString += DxfCreateCircle2007(nt.px, nt.py, 20, "2DS_NOTES", 3);
                                else if (nt.oppoint || nt.t[0].StartsWith("OpPoint"))
                                    myString += DxfCreateCircle2007(nt.px, nt.py, 20, "2DS_NOTES", 5);
                                if (nt.file != "")
                                {
                                    // otherC records whether a marker already sits at the note; a
                                    // note with a file and a non-empty first line but no marker
                                    // gets a blue circle here.
                                    bool otherC = nt.t[0].StartsWith("STICKER") || nt.oppoint || nt.t[0].StartsWith("OpPoint");
                                    if (!otherC && nt.t[0] != "")
                                    {
                                        myString += DxfCreateCircle2007(nt.px, nt.py, 20, "2DS_NOTES", 5);
                                        otherC = true;
                                    }
                                    bool noteCoinc = false;
                                    // Looks for any other note in the same set within 0.2 on both
                                    // axes; a note at (10.1, 5.0) coincides with one at (10.0,
                                    // 5.15). The scan compares every pair, so its cost grows with
                                    // the square of the note count.
                                    for (int notendx2 = 0; notendx2 <= ArrayHelpers.myub(setsL[sets2dNdx].notes); notendx2++)
                                    {
                                        if (notendx2 != notendx)
                                        {
                                            STNotes nt2 = setsL[sets2dNdx].notes[notendx2];
                                            if (Math.Abs(nt2.px - nt.px) <= 0.2f && Math.Abs(nt2.py - nt.py) <= 0.2f)
                                                noteCoinc = true;
                                        }
                                    }
                                    // The yellow (2) file circle shrinks to radius 13 when another
                                    // marker or a coincident note is present, so it sits inside
                                    // the radius 20 circle; otherwise it is 20.
                                    float pointSize = (otherC || noteCoinc) ? 13 : 20;
                                    myString += DxfCreateCircle2007(nt.px, nt.py, pointSize, "2DS_NOTES", 2);
                                }
                            }
                            // Lines of t are joined with \P, the MTEXT paragraph break, so {Door,
                            // H 2100} becomes Door\PH 2100. The text is written at height 50 with
                            // attachment 1 at px, py, and an empty result writes nothing.
                            string s = "";
                            if (nt.t != null && nt.t.Length != 0) s = nt.t[0];
                            for (int ndx = 1; ndx <= ArrayHelpers.myub(nt.t); ndx++) s = s + "\\P" + nt.t[ndx];
                            if (s != "") myString += DxfMtext2007(s, nt.px, nt.py, "2DS_NOTES", 50, 0, 1);
                        }
                    }
                }

                // ---- images ----
                if (ui.ShowMedia)
                {
                    // Only files whose last dot-separated part is jpg or jpeg in any case, that
                    // exist under MediaBasePath, and whose size JpegSize.TryRead returns become
                    // IMAGE entities; other files are skipped without notice. ipath keeps the
                    // stored relative name.
                    for (int notendx = 0; notendx <= ArrayHelpers.myub(setsL[sets2dNdx].notes); notendx++)
                    {
                        if (setsL[sets2dNdx].notes[notendx].file != "")
                        {
                            var splitString = setsL[sets2dNdx].notes[notendx].file.Split('.');
                            DXFImage_Structure img = default;
                            STNotes nt = setsL[sets2dNdx].notes[notendx];
                            string ext = splitString[splitString.Length - 1].ToLower();
                            if (ext == "jpeg" || ext == "jpg")
                            {
                                string fpath = Path.Combine(ui.MediaBasePath, nt.file);
                                if (File.Exists(fpath) && JpegSize.TryRead(fpath, out int imageWidth, out int imageHeight))
                                {
                                    img.xsize = imageWidth;
                                    img.ysize = imageHeight;
                                    img.ipath = nt.file;
                                    // Each image takes three handles in a fixed order: the IMAGE,
                                    // its IMAGEDEF_REACTOR and its IMAGEDEF. The OBJECTS writers
                                    // reuse these values from images, so they must come from the
                                    // same counter the entities use.
                                    handle++;
                                    img.ihandle = handle;
                                    // Each pixel spans 0.15 source units after scaling, so a 4000
                                    // by 3000 photo covers 600 by 450 in mm, or 0.6 by 0.45 in m.
                                    img.scalefactor = (float)(0.15 * DXFUnitsDivision);
                                    handle++;
                                    img.ImagedefReactorHandle = handle;
                                    handle++;
                                    img.ImagedefHandle = handle;
                                    // The insertion point is scaled here and DXFImage only negates
                                    // it, so the unit factor is applied exactly once.
                                    img.xins = (float)(nt.px * DXFUnitsDivision);
                                    img.yins = (float)(nt.py * DXFUnitsDivision);
                                    images.Add(img);
                                    myString += DXFImage(img);
                                }
                            }
                        }
                    }
                }

                // ENDBLK takes the next handle after the block's last entity, and its 999 comment
                // names the block.
                myString += EndBlockDxf2007("2DS_POINTS", setsL[sets2dNdx].name.Replace(" ", "_") + "-" + setsL[sets2dNdx].timeRead);
            }

            // Closes the BLOCKS section opened by EndSectionTransitionToBlocks2007.
            myString += DxfEndSection();

            // ---- entities section ----
            myString += Dxf_StartSection("ENTITIES");
            // Each set becomes one INSERT at the origin on layer 0. Block contents already carry
            // world coordinates, so no offset is applied, and colourIndexTraced sets the colour
            // that ByBlock entities inherit.
            for (int c = 1; c <= setsL.Length - 1; c++)
                myString += DxfInsertBlock2007(setsL[c].name.Replace(" ", "_") + "-" + setsL[c].timeRead, 0, 0, "0", colourIndexTraced);
            myString += DxfEndSection();

            // ---- objects section ----
            myString += Dxf_StartSection("OBJECTS");

            // With images, the closing template's markers receive the ACAD_IMAGE_DICT entries, the
            // reactors, the dictionary with raster variables and the IMAGEDEFs, all built from the
            // handles stored in images.
            if (images.Count > 0)
            {
                myString += DxfEOF2007();
                myString = myString.Replace("REPLACE_ACAD_IMAGE_DICT_VARS", dxf_ACAD_IMAGE_DICT(imgDictHandle, rasterVarsHandle));
                myString = myString.Replace("REPLACE_IMAGES_DEF_REACTOR", DXFImageDefReactor(images, imgDictHandle));
                myString = myString.Replace("REPLACE_DICTIONARY_AND_RASTERVARIABLES", ImageDictionaryAndRasterVariables(images, imgDictHandle, rasterVarsHandle));
                myString = myString.Replace("REPLACE_IMAGEDEF", DXFImageDef(images, imgDictHandle));
                // HANDSEED must exceed every handle used, so the counter is advanced once more and
                // written in hex; if the last handle was 1F3, the seed becomes 1F4.
                handle++;
                return myString.Replace("REPLACE_HAND_SEED", handle.ToString("X"));
            }

            // Without images, every image marker is replaced with empty text, so no image objects
            // are written.
            myString += DxfEOF2007();
            myString = myString.Replace("REPLACE_ACAD_IMAGE_DICT_VARS", "");
            myString = myString.Replace("REPLACE_IMAGES_DEF_REACTOR", "");
            myString = myString.Replace("REPLACE_DICTIONARY_AND_RASTERVARIABLES", "");
            myString = myString.Replace("REPLACE_IMAGEDEF", "");
            handle++;
            return myString.Replace("REPLACE_HAND_SEED", handle.ToString("X"));
        }

        // ----------------------------------------------------------------
        //  dxf_ACAD_IMAGE_DICT
        // ----------------------------------------------------------------
        public static string dxf_ACAD_IMAGE_DICT(long handledict, long handleRaster)
        {
            // Produces two named object dictionary entries, each a group 3 key and a group 350 hex
            // handle. They link ACAD_IMAGE_DICT and ACAD_IMAGE_VARS to the objects that
            // ImageDictionaryAndRasterVariables writes with the same handles.
            string myString =
                "3" + NL +
                "ACAD_IMAGE_DICT" + NL +
                "350" + NL +
                handledict.ToString("X") + NL +
                "3" + NL +
                "ACAD_IMAGE_VARS" + NL +
                "350" + NL +
                handleRaster.ToString("X") + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  ImageDictionaryAndRasterVariables
        // ----------------------------------------------------------------
        public static string ImageDictionaryAndRasterVariables(List<DXFImage_Structure> imgs, long handleDict, long handleRaster)
        {
            // The DICTIONARY maps each image path (group 3) to its IMAGEDEF handle (group 350) in
            // the order of images; a file attached twice gives two entries with the same key.
            string myString = "";
            myString += "0" + NL;
            myString += "DICTIONARY" + NL;
            myString += "5" + NL;
            myString += handleDict.ToString("X") + NL;
            myString += "330" + NL;
            myString += "C" + NL;
            myString += "100" + NL;
            myString += "AcDbDictionary" + NL;
            myString += "281" + NL;
            myString += "1" + NL;

            foreach (var img in imgs)
            {
                myString += "3" + NL;
                myString += img.ipath + NL;
                myString += "350" + NL;
                myString += img.ImagedefHandle.ToString("X") + NL;
            }
            // The RASTERVARIABLES object follows directly under handleRaster, which must equal the
            // handle passed to dxf_ACAD_IMAGE_DICT.
            myString += "0" + NL;
            myString += "RASTERVARIABLES" + NL;
            myString += "5" + NL;
            myString += handleRaster.ToString("X") + NL;
            myString += "330" + NL;
            myString += "C" + NL;
            myString += "100" + NL;
            myString += "AcDbRasterVariables" + NL;
            myString += "90" + NL;
            myString += "0" + NL;
            myString += "70" + NL;
            myString += "1" + NL;
            myString += "71" + NL;
            myString += "1" + NL;
            myString += "72" + NL;
            myString += "0" + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  DxfInsertBlock2007
        // ----------------------------------------------------------------
        public static string DxfInsertBlock2007(string blockName, float insertionPointx, float insertionpointy, string blockLayer, int colorindex = 256)
        {
            // Takes one handle from the shared counter. Group 62 is written only for a colour
            // other than 256, so the default leaves the insert ByLayer.
            string myString = "";
            myString += "0" + NL;
            myString += "INSERT" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += blockLayer + NL;
            myString += "6" + NL;
            myString += "Continuous" + NL;
            if (colorindex != 256)
            {
                myString += "62" + NL;
                myString += colorindex.ToString() + NL;
            }
            myString += "100" + NL;
            myString += "AcDbBlockReference" + NL;
            myString += "2" + NL;
            myString += blockName + NL;
            myString += "10" + NL;
            myString += "0" + NL;
            myString += "20" + NL;
            myString += "0" + NL;
            myString += "30" + NL;
            myString += "0" + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  EndBlockDxf2007
        // ----------------------------------------------------------------
        public static string EndBlockDxf2007(string layer, string blockname = "")
        {
            // ENDBLK takes one handle; GenerateDXF2007 passes the same layer, 2DS_POINTS, here and
            // to StartBlockDxf2007.
            string myString = "";
            myString += "0" + NL;
            myString += "ENDBLK" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += layer + NL;
            myString += "100" + NL;
            myString += "AcDbBlockEnd" + NL;
            // A non-empty block name adds a 999 comment pair, which DXF readers skip.
            if (blockname != "")
            {
                myString += "999" + NL;
                myString += "Comment: End of block " + blockname + NL;
            }
            return myString;
        }

        // ----------------------------------------------------------------
        //  DXFHeader2007  (loads the embedded HEADER2007.txt resource and replaces placeholders)
        // ----------------------------------------------------------------
        public static string DXFHeader2007(List<Layer_Structure> alayers, string units, float XC, float yc, float dheight)
        {
            // metric values in mm
            float textHeight = 55, dimLayerOffset = 30, extendBeyondDimLines = 20;
            float arrowSize = 55, offsetFromOrigin = 45, dimBaseLineSpacing = 70;
            // Dimension and text sizes are defined in mm and divided by the unit scale; in cm an
            // arrow size of 55 becomes 5.5, and in inch 55 / 25.4 prints as 2.1654 after
            // four-place rounding.
            float scaleFactor = 1;
            // App maps to mm here. GenerateDXF2007 resolves App to ui.AppUnits before calling, so
            // this branch applies only when ui.AppUnits itself reads App.
            string effectiveUnits = units == "App" ? "mm" : units;
            // The point display size is text chosen per unit; unmatched units, mm included, keep
            // 15 and a scale of 1.
            string PointSize = "15";
            switch (effectiveUnits)
            {
                case "m":
                    scaleFactor = 1000;
                    PointSize = "0.015";
                    break;
                case "cm":
                    scaleFactor = 10;
                    PointSize = "1.5";
                    break;
                case "inch":
                    scaleFactor = 25.4f;
                    PointSize = "0.8";
                    break;
            }
            if (scaleFactor != 1)
            {
                arrowSize /= scaleFactor;
                offsetFromOrigin /= scaleFactor;
                dimBaseLineSpacing /= scaleFactor;
                textHeight /= scaleFactor;
                dimLayerOffset /= scaleFactor;
                extendBeyondDimLines /= scaleFactor;
            }

            // Layer records are built before any replacement and are the first users of the
            // counter after its reset, so they take the handles just above 180.
            string myString = ReadEmbedded("HEADER2007.txt");
            string t1 = "";
            foreach (var layer in alayers)
                t1 += DXFLayer2007(layer);

            // Each replace is a plain text search over the whole template; a marker the template
            // lacks changes nothing, and every numeric value goes through MyCstr with four places.
            myString = myString.Replace("REPLACE_ARROW_SIZE", MyCstr(arrowSize, 4));
            myString = myString.Replace("REPLACE_OFFSET_FROM_ORIGIN", MyCstr(offsetFromOrigin, 4));
            myString = myString.Replace("REPLACE_BASELINE_SPACING", MyCstr(dimBaseLineSpacing, 4));
            myString = myString.Replace("REPLACE_TEXT_HEIGHT", MyCstr(textHeight, 4));
            myString = myString.Replace("REPLACE_OFFSET_FROM_DIMLINE", MyCstr(dimLayerOffset, 4));
            myString = myString.Replace("REPLACE_XCENTER", MyCstr(XC, 4));
            myString = myString.Replace("REPLACE_YCENTER", MyCstr(yc, 4));
            myString = myString.Replace("REPLACE_HEIGHT", MyCstr(dheight, 4));
            myString = myString.Replace("REPLACE_LAYERS", t1);
            myString = myString.Replace("REPLACE_EXTEND_BEYOND_DIM_LINES", MyCstr(extendBeyondDimLines, 4));
            myString = myString.Replace("REPLACEPOINTSIZE", PointSize);
            return myString;
        }

        // ----------------------------------------------------------------
        //  DXFLayer2007
        // ----------------------------------------------------------------
        public static string DXFLayer2007(Layer_Structure clayer)
        {
            // Writes one LAYER table record with a fresh handle, the layer colour in group 62, the
            // Continuous linetype, and lineweight -3 in group 370, the DXF value for default; the
            // 390 and 347 values are fixed hex text.
            string myString = "";
            myString += "0" + NL;
            myString += "LAYER" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbSymbolTableRecord" + NL;
            myString += "100" + NL;
            myString += "AcDbLayerTableRecord" + NL;
            myString += "2" + NL;
            myString += clayer.name + NL;
            myString += "70" + NL;
            myString += "0" + NL;
            myString += "62" + NL;
            myString += clayer.color.ToString() + NL;
            myString += "6" + NL;
            myString += "Continuous" + NL;
            myString += "370" + NL;
            myString += "-3" + NL;
            myString += "390" + NL;
            myString += "F" + NL;
            myString += "347" + NL;
            myString += "13" + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  BlockRecord2007
        // ----------------------------------------------------------------
        public static string BlockRecord2007(string bname)
        {
            // Each record takes one handle. Records go into the table still open at the end of the
            // header, before EndSectionTransitionToBlocks2007 closes it.
            string myString = "";
            myString += "0" + NL;
            myString += "BLOCK_RECORD" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbSymbolTableRecord" + NL;
            myString += "100" + NL;
            myString += "AcDbBlockTableRecord" + NL;
            myString += "2" + NL;
            myString += bname + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  EndSectionTransitionToBlocks2007
        // ----------------------------------------------------------------
        public static string EndSectionTransitionToBlocks2007()
        {
            // Closes the open table and its section, opens BLOCKS, and writes empty *Model_Space
            // and *Paper_Space blocks. Their handles are fixed literal hex text, not taken from
            // the counter, and group 67 value 1 marks the paper space entries.
            string myString = "";
            myString += "0" + NL;
            myString += "ENDTAB" + NL;
            myString += "0" + NL;
            myString += "ENDSEC" + NL;
            myString += "0" + NL;
            myString += "SECTION" + NL;
            myString += "2" + NL;
            myString += "BLOCKS" + NL;
            myString += "0" + NL;
            myString += "BLOCK" + NL;
            myString += "5" + NL;
            myString += "37" + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += "0" + NL;
            myString += "100" + NL;
            myString += "AcDbBlockBegin" + NL;
            myString += "2" + NL;
            myString += "*Model_Space" + NL;
            myString += "70" + NL;
            myString += "0" + NL;
            myString += "10" + NL;
            myString += "0" + NL;
            myString += "20" + NL;
            myString += "0" + NL;
            myString += "30" + NL;
            myString += "0" + NL;
            myString += "3" + NL;
            myString += "*Model_Space" + NL;
            myString += "1" + NL;
            myString += NL;
            myString += "0" + NL;
            myString += "ENDBLK" + NL;
            myString += "5" + NL;
            myString += "38" + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += "0" + NL;
            myString += "100" + NL;
            myString += "AcDbBlockEnd" + NL;
            myString += "0" + NL;
            myString += "BLOCK" + NL;
            myString += "5" + NL;
            myString += "33" + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "67" + NL;
            myString += "1" + NL;
            myString += "8" + NL;
            myString += "0" + NL;
            myString += "100" + NL;
            myString += "AcDbBlockBegin" + NL;
            myString += "2" + NL;
            myString += "*Paper_Space" + NL;
            myString += "70" + NL;
            myString += "0" + NL;
            myString += "10" + NL;
            myString += "0" + NL;
            myString += "20" + NL;
            myString += "0" + NL;
            myString += "30" + NL;
            myString += "0" + NL;
            myString += "3" + NL;
            myString += "*Paper_Space" + NL;
            myString += "1" + NL;
            myString += NL;
            myString += "0" + NL;
            myString += "ENDBLK" + NL;
            myString += "5" + NL;
            myString += "34" + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "67" + NL;
            myString += "1" + NL;
            myString += "8" + NL;
            myString += "0" + NL;
            myString += "100" + NL;
            myString += "AcDbBlockEnd" + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  StartBlockDxf2007
        // ----------------------------------------------------------------
        public static string StartBlockDxf2007(string blockName, float originx, float originy, string blockLayer)
        {
            // Begins a block with one handle. The base point is the negated origin, so the 0, 0
            // passed by GenerateDXF2007 prints as 0 because MyCstr folds -0 to 0. Group 3 repeats
            // the name and group 1 holds a single space.
            string myString = "";
            myString += "0" + NL;
            myString += "BLOCK" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += blockLayer + NL;
            myString += "100" + NL;
            myString += "AcDbBlockBegin" + NL;
            myString += "2" + NL;
            myString += blockName + NL;
            myString += "70" + NL;
            myString += "0" + NL;
            myString += "10" + NL;
            myString += MyCstr(-originx) + NL;
            myString += "20" + NL;
            myString += MyCstr(-originy) + NL;
            myString += "30" + NL;
            myString += "0.0" + NL;
            myString += "3" + NL;
            myString += blockName + NL;
            myString += "1" + NL;
            myString += " " + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  DxfLWPolyline2007
        //  Open polyline (flag 0, first point not repeated).
        // ----------------------------------------------------------------
        public static string DxfLWPolyline2007(MyPoint[] p, string layer, int colorindex = 256)
        {
            // Writes p.Length vertices, with that count in group 90 and flag 70 set to 0 for an
            // open polyline; an empty array writes a count of 0 and no vertices.
            int points = p.Length - 1;
            string myString = "";
            myString += "0" + NL;
            myString += "LWPOLYLINE" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += layer + NL;
            myString += "100" + NL;
            myString += "AcDbPolyline" + NL;
            myString += "90" + NL;
            myString += MyCstr(points + 1) + NL;
            myString += "70" + NL;
            myString += "0" + NL;
            // Group 62 is omitted for 256, leaving ByLayer implicit, while 0 is written out and
            // means ByBlock.
            if (colorindex != 256)
            {
                myString += "62" + NL;
                myString += colorindex.ToString() + NL;
            }
            for (int i = 0; i <= points; i++)
            {
                myString += "10" + NL;
                // Each vertex is negated, scaled and rounded by MyCstr; X 1234.56 in cm becomes
                // -123.456 and prints as -123.46 with two decimal places.
                myString += MyCstr(-p[i].X * DXFUnitsDivision) + NL;
                myString += "20" + NL;
                myString += MyCstr(-p[i].Y * DXFUnitsDivision) + NL;
            }
            return myString;
        }

        // ----------------------------------------------------------------
        //  DxfCreateCircle2007
        // ----------------------------------------------------------------
        public static string DxfCreateCircle2007(float x, float y, float r, string layername, int color = 0)
        {
            // The centre is negated and scaled, while the radius is only scaled. Colour 0 means no
            // group 62 is written, so callers pass a nonzero index to force a colour.
            string myString = "";
            myString += "0" + NL;
            myString += "CIRCLE" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += layername + NL;
            myString += "100" + NL;
            myString += "AcDbCircle" + NL;
            if (color != 0)
            {
                myString += "62" + NL;
                myString += color.ToString() + NL;
            }
            myString += "10" + NL;
            myString += MyCstr(-x * DXFUnitsDivision) + NL;
            myString += "20" + NL;
            myString += MyCstr(-y * DXFUnitsDivision) + NL;
            myString += "30" + NL;
            myString += "0.0" + NL;
            myString += "40" + NL;
            myString += MyCstr(r * DXFUnitsDivision) + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  DxfMtext2007
        // ----------------------------------------------------------------
        public static string DxfMtext2007(string mtext, float x, float y, string layername, float textheight, int color = 0, int PositionPoint = 1)
        {
            // Position and height are scaled like other entities. Group 71 is the attachment
            // point, 1 top left and 5 middle centre, and value 5 in group 72 takes the drawing
            // direction from the style. The text goes out as a single value line, so a line break
            // inside mtext would shift every following group code; GenerateDXF2007 joins lines
            // with \P instead.
            string myString = "";
            myString += "0" + NL;
            myString += "MTEXT" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += layername + NL;
            myString += "6" + NL;
            myString += "Continuous" + NL;
            myString += "100" + NL;
            myString += "AcDbMText" + NL;
            myString += "10" + NL;
            myString += MyCstr(-x * DXFUnitsDivision) + NL;
            myString += "20" + NL;
            myString += MyCstr(-y * DXFUnitsDivision) + NL;
            myString += "30" + NL;
            myString += "0" + NL;
            myString += "40" + NL;
            myString += MyCstr(textheight * DXFUnitsDivision) + NL;
            myString += "46" + NL;
            myString += "0" + NL;
            myString += "71" + NL;
            myString += PositionPoint.ToString() + NL;
            myString += "72" + NL;
            myString += "5" + NL;
            if (color != 0)
            {
                myString += "62" + NL;
                myString += color.ToString() + NL;
            }
            myString += "1" + NL;
            myString += mtext + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  DXFPoint
        // ----------------------------------------------------------------
        public static string DXFPoint(float x, float y, float r, string layername, int color = 0)
        {
            // Writes a POINT with one handle, a negated and scaled position, and Z of 0. Colour 0
            // omits group 62, so the ByBlock value 0 from colourIndexPoints leaves the point
            // without a colour code, while 256 is written out.
            string myString = "";
            myString += "0" + NL;
            myString += "POINT" + NL;
            myString += "5" + NL;
            handle++;
            myString += handle.ToString("X") + NL;
            myString += "100" + NL;
            myString += "AcDbEntity" + NL;
            myString += "8" + NL;
            myString += layername + NL;
            myString += "100" + NL;
            myString += "AcDbPoint" + NL;
            if (color != 0)
            {
                myString += "62" + NL;
                myString += color.ToString() + NL;
            }
            myString += "10" + NL;
            myString += MyCstr(-x * DXFUnitsDivision) + NL;
            myString += "20" + NL;
            myString += MyCstr(-y * DXFUnitsDivision) + NL;
            myString += "30" + NL;
            myString += "0.0" + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  DXFImage
        // ----------------------------------------------------------------
        public static string DXFImage(DXFImage_Structure img)
        {
            // The IMAGE uses handles set by GenerateDXF2007 instead of advancing the counter. The
            // U vector (11, 21, 31) is (s, 0, 0) and V (12, 22, 32) is (0, s, 0), where s is the
            // per-pixel size with nine decimals; at three, 0.00015 in metres would round to 0.
            // Groups 13 and 23 give the pixel size, 340 and 360 link the IMAGEDEF and reactor, and
            // the two 14/24 pairs clip from -0.5, -0.5 to the pixel extents.
            string myString =
                "0" + NL +
                "IMAGE" + NL +
                "5" + NL +
                img.ihandle.ToString("X") + NL +
                "100" + NL +
                "AcDbEntity" + NL +
                "8" + NL +
                "2DS_MEDIA" + NL +
                "6" + NL +
                "Continuous" + NL +
                "100" + NL +
                "AcDbRasterImage" + NL +
                "10" + NL +
                MyCstr(-img.xins) + NL +
                "20" + NL +
                MyCstr(-img.yins) + NL +
                "30" + NL +
                "0" + NL +
                "11" + NL +
                MyCstr(img.scalefactor, 9) + NL +
                "21" + NL +
                "0" + NL +
                "31" + NL +
                "0" + NL +
                "12" + NL +
                "0" + NL +
                "22" + NL +
                MyCstr(img.scalefactor, 9) + NL +
                "32" + NL +
                "0" + NL +
                "13" + NL +
                MyCstr(img.xsize, 1) + NL +
                "23" + NL +
                MyCstr(img.ysize, 1) + NL +
                "340" + NL +
                img.ImagedefHandle.ToString("X") + NL +
                "70" + NL +
                "7" + NL +
                "280" + NL +
                "0" + NL +
                "281" + NL +
                "50" + NL +
                "282" + NL +
                "50" + NL +
                "283" + NL +
                "0" + NL +
                "360" + NL +
                img.ImagedefReactorHandle.ToString("X") + NL +
                "71" + NL +
                "1" + NL +
                "91" + NL +
                "2" + NL +
                "14" + NL +
                "-0.5" + NL +
                "24" + NL +
                "-0.5" + NL +
                "14" + NL +
                MyCstr(img.xsize) + NL +
                "24" + NL +
                MyCstr(img.ysize) + NL;
            return myString;
        }

        // ----------------------------------------------------------------
        //  DXFImageDef
        // ----------------------------------------------------------------
        public static string DXFImageDef(List<DXFImage_Structure> imgs, long dictionaryHandle)
        {
            // Writes one IMAGEDEF per collected image, reusing its ImagedefHandle so the IMAGE's
            // group 340 resolves. Group 1 is the note's stored file name, not the path joined with
            // MediaBasePath, and 10/20 give the pixel size read from the JPEG.
            string myString = "";
            foreach (var img in imgs)
            {
                myString += "0" + NL;
                myString += "IMAGEDEF" + NL;
                myString += "5" + NL;
                myString += img.ImagedefHandle.ToString("X") + NL;
                myString += "100" + NL;
                myString += "AcDbRasterImageDef" + NL;
                myString += "90" + NL;
                myString += "0" + NL;
                myString += "1" + NL;
                myString += img.ipath + NL;
                myString += "10" + NL;
                myString += img.xsize.ToString() + NL;
                myString += "20" + NL;
                myString += img.ysize.ToString() + NL;
                myString += "11" + NL;
                myString += "1" + NL;
                myString += "21" + NL;
                myString += "1" + NL;
                myString += "280" + NL;
                myString += "1" + NL;
                myString += "281" + NL;
                myString += "0" + NL;
            }
            return myString;
        }

        // ----------------------------------------------------------------
        //  DXFImageDefReactor
        // ----------------------------------------------------------------
        public static string DXFImageDefReactor(List<DXFImage_Structure> imgs, long dictionaryHandle)
        {
            // Each reactor reuses ImagedefReactorHandle, the value the IMAGE wrote in group 360;
            // group 90 holds class version 2.
            string myString = "";
            foreach (var img in imgs)
            {
                myString += "0" + NL;
                myString += "IMAGEDEF_REACTOR" + NL;
                myString += "5" + NL;
                myString += img.ImagedefReactorHandle.ToString("X") + NL;
                myString += "100" + NL;
                myString += "AcDbRasterImageDefReactor" + NL;
                myString += "90" + NL;
                myString += "2" + NL;
            }
            return myString;
        }

        // ----------------------------------------------------------------
        //  Dxf_StartSection / DxfEndSection
        // ----------------------------------------------------------------
        public static string Dxf_StartSection(string sectionName)
        {
            // Opens a named section; every call needs a matching DxfEndSection.
            return "0" + NL +
                   "SECTION" + NL +
                   "2" + NL +
                   sectionName + NL;
        }

        public static string DxfEndSection()
        {
            // Closes whichever section is open; GenerateDXF2007 calls it after BLOCKS and after
            // ENTITIES.
            return "0" + NL +
                   "ENDSEC" + NL;
        }
    }
}
