/*
 * Runs session text through the scan pipeline and checks what comes out: the scans, the traced
 * wall lines, the notes, the units, the dimension text and the DXF export. ReadAndTrace is the
 * shared entry point, and every export test starts from its output. RoomFile is also read by the
 * window tests. Units live in shared static state, so a test that changes them sets them back to
 * mm. Pairs and AssertWellFormed read the DXF text as group-code/value line pairs and check its
 * structure before each test looks for particular entities.
 */
using Velretix.Core;
using Xunit;

namespace Velretix.Tests;

public class CoreTests
{
    /// <summary>
    /// The example session is a 6000 by 4000 room with two scans, read from the data folder beside
    /// the test binaries.
    /// </summary>
    public static readonly string RoomFile = Path.Combine(AppContext.BaseDirectory, "data", "room.txt");

    /// <summary>
    /// Shared options for every DXF export in this class, with the output in mm.
    /// </summary>
    static readonly DXFExportOptions Polylines = new() { ExportPointsAs = 2, DefaultUnit = "mm" };

    /// <summary>The pipeline as the window runs it on a session file.</summary>
    public static SetsOfData[] ReadAndTrace(string[] lines, float trace = 27)
    {
        // TimeRead turns up again in the exported block names, as the Scan_1 check in the export
        // test shows.
        var ps = new PipelineSettings { TimeRead = "20261218", SignalLimit = 500, LongShotLimit = 30000 };
        // The returned array holds the scans from index 1 on, and the tests skip index 0; vertical
        // is read from the file and passed on to BuildData.
        var sets = ScanPipeline.ReadSets(lines, ps, out bool vertical);
        ScanPipeline.BuildData(sets, vertical, ps);
        // The same trace distance goes to both the end-of-line step and the tracing.
        ScanPipeline.DefineEndOfLine(sets, trace);
        ScanPipeline.TraceLinesLS(sets, trace);
        return sets;
    }

    /// <summary>
    /// Gives the distance to the nearest wall of the room with corners at the origin and (6000,
    /// 4000); for (5990, 2000) it is min(5990, 10, 2000, 2000) = 10.
    /// </summary>
    static double DistanceToWalls(float x, float y)
        => Math.Min(Math.Min(Math.Abs(x), Math.Abs(x - 6000)), Math.Min(Math.Abs(y), Math.Abs(y - 4000)));

    [Fact]
    public void RoomFileReadsIntoTwoScansTracedAlongTheWalls()
    {
        var sets = ReadAndTrace(File.ReadAllLines(RoomFile));

        // Three entries: index 0 plus the two scans.
        Assert.Equal(3, sets.Length);
        // The scan after NEW SCAN comes first; the file's first scan ends up last.
        Assert.Equal((4000f, 2500f, 37f), (sets[1].mvx, sets[1].mvy, sets[1].th));
        Assert.Equal((2000f, 1500f, 32f), (sets[2].mvx, sets[2].mvy, sets[2].th));
        // The Er reading is left out of the points.
        Assert.Equal(179, sets[1].pc!.Length);
        Assert.Equal(180, sets[2].pc!.Length);
        for (int s = 1; s <= 2; s++)
        {
            var lines = sets[s].LinesC!;
            // Each scan traces exactly the four walls.
            Assert.Equal(4, lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                // Both ends of every traced line must lie within 5 of a wall.
                Assert.True(DistanceToWalls(lines[i].x1, lines[i].y1) < 5 && DistanceToWalls(lines[i].x2, lines[i].y2) < 5);
                // The modulo wraps the last line round to the first, so the four lines must form a
                // closed loop of right angles.
                var next = lines[(i + 1) % lines.Length];
                // IEEERemainder folds the heading difference into [-π/2, π/2], so a line and its
                // reverse count alike; for a = 0 and next.a = π/2 the result is 90.
                double turn = Math.Abs(Math.IEEERemainder(lines[i].a - next.a, Math.PI)) * 180 / Math.PI;
                Assert.InRange(turn, 89, 91);
            }
            // The points must lie closer to the walls (2) than the line ends do (5).
            Assert.All(sets[s].pc!, p => Assert.True(DistanceToWalls(p.X, p.Y) < 2));
        }
    }

    [Fact]
    public void NotesStandAtTheirFilePositionsForAnyScanPositionAndHeading()
    {
        var sets = ReadAndTrace(File.ReadAllLines(RoomFile));

        // The first note of scan 1 is the flagged oppoint, and its position is compared to one
        // decimal place.
        var opPoint = sets[1].notes![0];
        Assert.True(opPoint.oppoint);
        Assert.Equal(5000, opPoint.px, 1);
        Assert.Equal(3000, opPoint.py, 1);
        // The positions are rounded because each note passes through its scan's position and
        // heading.
        Assert.Equal(("STICKER 7", 5500f, 500f), (sets[1].notes![1].t[0], MathF.Round(sets[1].notes![1].px), MathF.Round(sets[1].notes![1].py)));

        var notes = sets[2].notes!;
        Assert.Equal(("Door", 1000f, 1000f), (notes[0].t[0], MathF.Round(notes[0].px), MathF.Round(notes[0].py)));
        Assert.Equal(new[] { "Photo", "north wall" }, notes[1].t);
        Assert.Equal("photo1.jpg", notes[1].file);
        // A note without a file gets an empty string, not null.
        Assert.Equal("", notes[0].file);

        // A hand note turned by a scan heading comes back at its world strokes.
        var hand = ScanPipeline.DecodeNotes("NOTE,0,3,2,Hand,0,,k,5,3 2;3.5 2.2|3 3;3.2 3.1", 4, 2.5f, 30);
        // Scaling by 1000 and placing the strokes with the same scan in mm must undo the decoding,
        // so the second point of each stroke comes back as the file's value times 1000: 3.5, 2.2
        // gives (3500, 2200).
        var strokes = Geometry.HandWorldStrokes(Geometry.HandScale(hand.hand, 1000), 4000, 2500, 30);
        Assert.Equal(2, strokes.Count);
        Assert.Equal(3500, strokes[0][1].X, 1);
        Assert.Equal(2200, strokes[0][1].Y, 1);
        Assert.Equal(3200, strokes[1][1].X, 1);
        Assert.Equal(3100, strokes[1][1].Y, 1);
    }

    [Fact]
    public void MillimetreFilesAreNotScaledAndUnitsComeFromTheHeader()
    {
        // The header names inch, yet the stored mm value below equals the reading's third field,
        // 4001, unchanged.
        var sets = ReadAndTrace(new[] { "2d Scanner-1.0-Units:inch", "89,1.0,4001,0.0,4001,150", "267,3.0,4005,0.0,4005,151", "444,5.0,4015,0.0,4015,152" });
        Assert.Equal(4001, sets[1].R[0].mm);
        // Only the display division follows the header: 1/25.4 for inch.
        Assert.Equal(0.03937008f, AppRuntimeState.gbUnitsDivision);
        // The unit is global, so it goes back to mm for the tests that follow.
        ScanPipeline.ApplyUnits("mm");
    }

    [Fact]
    public void DimensionTextIsTheLengthInTheCurrentUnit()
    {
        var d = new StDimension();
        // The text is fixed when the dimension is built: the unit is back at mm before the assert,
        // and the text still reads in m.
        ScanPipeline.ApplyUnits("m");
        // The dimension runs from (0, 0) to (0, 2500), so 2500 mm reads 2.500 in m.
        Geometry.BuildDimensionFromPoints(ref d, 0, 0, 0, 2500);
        ScanPipeline.ApplyUnits("mm");
        Assert.Equal("2.500", d.text);
        Assert.True(d.arrow.Length >= 9);
    }

    static IEnumerable<(string code, string value)> Pairs(string dxf)
    {
        // Lines alternate group code and value, split on CRLF; the i + 1 bound drops a trailing
        // odd line, and only the code is trimmed.
        var l = dxf.Split("\r\n");
        for (int i = 0; i + 1 < l.Length; i += 2) yield return (l[i].Trim(), l[i + 1]);
    }

    static void AssertWellFormed(string dxf)
    {
        // A leftover REPLACE token fails the file.
        Assert.DoesNotContain("REPLACE", dxf);
        var pairs = Pairs(dxf).ToList();
        Assert.All(pairs, p => Assert.True(int.TryParse(p.code, out _), "group code " + p.code));
        // Section names are the values right after each 0/SECTION pair, and all six must appear in
        // this order.
        var sections = pairs.Where((p, i) => i > 0 && pairs[i - 1] == ("0", "SECTION")).Select(p => p.value).ToArray();
        Assert.Equal(new[] { "HEADER", "CLASSES", "TABLES", "BLOCKS", "ENTITIES", "OBJECTS" }, sections);
        Assert.Equal(("0", "EOF"), pairs[^1]);
        // Handles are the values of codes 5 and 105; the $HANDSEED value is also written with code
        // 5, so it is left out by checking the pair before it.
        var handles = pairs.Where((p, i) => p.code is "5" or "105" && pairs[i - 1] != ("9", "$HANDSEED")).Select(p => p.value).ToList();
        Assert.Equal(handles.Count, handles.Distinct().Count());
        // Handles are hexadecimal, and every one must be below the seed read from the header.
        var seed = Convert.ToInt64(pairs[pairs.IndexOf(("9", "$HANDSEED")) + 1].value, 16);
        Assert.All(handles, h => Assert.True(Convert.ToInt64(h, 16) < seed));
    }

    [Fact]
    public void ExportWritesACompleteDxfWithLayersBlocksAndUniqueHandles()
    {
        var sets = ReadAndTrace(File.ReadAllLines(RoomFile));
        // MediaBasePath is a fresh empty folder, so the photo note finds no image there.
        var ui = new DxfExportSettings { ShowCorrected = true, ShowTraced = true, ShowNotes = true, ShowScannerPos = true, ShowMedia = true, MediaBasePath = Directory.CreateTempSubdirectory().FullName };

        var dxf = Dxf2007.GenerateDXF2007(0, 6000, 0, 4000, sets, ui, Polylines);

        AssertWellFormed(dxf);
        // The code 2 values from the first LAYER on are kept while they are 0 or start with 2DS,
        // which gives the layer table's names in order.
        var layers = Pairs(dxf).SkipWhile(p => p != ("0", "LAYER")).Where(p => p.code == "2").Select(p => p.value).TakeWhile(v => v.StartsWith("2DS") || v == "0");
        Assert.Equal(new[] { "0", "2DS_POINTS", "2DS_LINES", "2DS_NOTES", "2DS_MEDIA", "2DS_ORIGIN" }, layers);
        Assert.Contains("\r\nINSERT\r\n", dxf);
        Assert.Contains("Scan_1-20261218", dxf);
        Assert.Contains("Door", dxf);
        // No IMAGEDEF is written, since the empty media folder holds no photo1.jpg.
        Assert.DoesNotContain("0\r\nIMAGEDEF\r\n", dxf);

        // A last raw run of one point is a POINT, as one inside the run loop is.
        sets[1].pr![^1].endofline = true;
        Assert.DoesNotContain("\r\nCIRCLE\r\n", Dxf2007.GenerateDXF2007(0, 6000, 0, 4000, sets, new DxfExportSettings { ShowRaw = true }, Polylines));
    }

    [Fact]
    public void ExportWithAPhotoNoteWritesTheImageAndItsObjects()
    {
        // The JPEG goes into a fresh folder used as MediaBasePath, where the photo note's
        // photo1.jpg is looked up.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // SOI, an SOF0 frame header for 64 x 48 pixels, EOI
        File.WriteAllBytes(Path.Combine(dir, "photo1.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 48, 0, 64, 1, 1, 0x11, 0, 0xFF, 0xD9 });
        var sets = ReadAndTrace(File.ReadAllLines(RoomFile));
        var ui = new DxfExportSettings { ShowCorrected = true, ShowMedia = true, MediaBasePath = dir };

        var dxf = Dxf2007.GenerateDXF2007(0, 6000, 0, 4000, sets, ui, Polylines);

        AssertWellFormed(dxf);
        foreach (var entity in new[] { "IMAGE", "IMAGEDEF", "IMAGEDEF_REACTOR", "RASTERVARIABLES", "ACAD_IMAGE_DICT" })
            Assert.Contains("\r\n" + entity + "\r\n", dxf);
        // Codes 13 and 23 carry the 64 by 48 pixel size read from the JPEG.
        Assert.Contains("\r\n13\r\n64\r\n23\r\n48\r\n", dxf);
        // JpegSize reads the same size straight from the file.
        Assert.True(JpegSize.TryRead(Path.Combine(dir, "photo1.jpg"), out int w, out int h) && (w, h) == (64, 48));
    }
}
