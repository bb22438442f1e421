/*
 * Turns the comma-separated lines of a scanner session into scan sets and then into traced
 * outlines, in stages that share data only through the SetsOfData array. ReadSets parses the
 * lines, using ApplyUnits to set the display-unit factor in AppRuntimeState and DecodeNotes to
 * parse NOTE lines, and returns an array whose index 0 is left empty; every later stage walks from
 * index 1. BuildData turns each set's readings into world-space pr (raw distance) and pc
 * (roll-corrected distance) points, DefineEndOfLine flags breaks in those arrays, and TraceLinesLS
 * fits least-squares lines through them while reading those flags. Each stage reads fields the
 * previous one writes, so they are meant to run in that order; BuildData also reads the unit
 * factor that ApplyUnits left behind.
 */
namespace Velretix.Core;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// The scanner-data pipeline: units division, VB6 Val() parsing, session reading,
/// data building, end-of-line detection, and line tracing.
/// </summary>
public static class ScanPipeline
{
    /// <summary>
    /// Matches, after optional leading whitespace, an optional sign, digits with at most one
    /// decimal point and an optional exponent; at least one digit must follow any point, so "5."
    /// matches only "5" while ".5" matches whole.
    /// </summary>
    private static readonly Regex ValRe =
        new(@"^\s*[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?");

    /// <summary>VB6 Val(): parse the leading numeric prefix, ignore the rest, 0 if none.</summary>
    public static double Val(string? s)
    {
        if (s is null) return 0;

        // Only a prefix is matched: "12.5mm" gives 12.5, " -3e2x" gives -300, and "abc" gives 0.
        var m = ValRe.Match(s);
        if (!m.Success) return 0;
        // The invariant culture keeps '.' as the decimal separator whatever the machine's locale,
        // in line with the regex.
        return double.Parse(m.Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Set gbUnitsDivision + DecimalPlaces for a units string.
    /// Writes AppRuntimeState directly.
    /// </summary>
    public static void ApplyUnits(string? unitsnew)
    {
        // Matching is exact and case-sensitive; null, "MM" or any other string falls to the
        // default, which equals the mm case.
        switch (unitsnew)
        {
            case "mm":
                AppRuntimeState.gbUnitsDivision = 1f;
                AppRuntimeState.DecimalPlaces = 0;
                break;
            case "inch":
                // 0.03937008 is 1/25.4, inches per millimetre; BuildData divides limits by this
                // factor to get millimetres, so a long-shot limit of 100 becomes about 2540.
                AppRuntimeState.gbUnitsDivision = 0.03937008f;
                AppRuntimeState.DecimalPlaces = 3;
                break;
            case "cm":
                AppRuntimeState.gbUnitsDivision = 0.1f;
                AppRuntimeState.DecimalPlaces = 1;
                break;
            case "m":
                AppRuntimeState.gbUnitsDivision = 0.001f;
                AppRuntimeState.DecimalPlaces = 3;
                break;
            default: // any other units string
                AppRuntimeState.gbUnitsDivision = 1f;
                AppRuntimeState.DecimalPlaces = 0;
                break;
        }
    }

    /// <summary>
    /// Parse the comma-split session lines into scan sets.
    /// Readings of each new scan start at index 1 (element 0 stays empty).
    /// </summary>
    public static SetsOfData[] ReadSets(string[] sf, PipelineSettings ps, out bool verticalScan)
    {
        // noScans indexes the set being filled, i is the current line (pre-incremented in the
        // loop), and li is the last reading slot written in the current set.
        int noScans = 0;
        int i = -1;
        int li = -1;
        // sa[0] receives the readings that appear before the first NEW SCAN line; after the loop
        // this set is moved to the end and index 0 is left empty.
        var sa = new List<SetsOfData> { default };
        bool inMetres = true;
        verticalScan = false;

        var cur = sa[0];
        // li starts at -1, so readings before the first NEW SCAN begin at index 0; the array is
        // trimmed to li + 1 when the set closes. sf must hold at least one line, as sf[0] is read
        // below.
        cur.R = new ScannerReading[sf.Length - 1];
        cur.mvx = 0;
        cur.mvy = 0;
        cur.th = 0;
        cur.visible = true;

        // The header line is split on '-', and its third part is read as text:units, so a header
        // "a-b-u:cm" selects "cm".
        var atvs = sf[0].Split('-');
        try
        {
            // Fewer than three '-' parts means mm; a third part without ':' throws on [1], and the
            // catch also falls back to mm.
            if (atvs.Length - 1 >= 2)
                ApplyUnits(atvs[2].Split(':')[1]);
            else
                ApplyUnits("mm");
        }
        catch
        {
            ApplyUnits("mm");
        }

        // i runs from 0 to the last index, so the header line sf[0] also goes through the branch
        // tests below and, unless it starts with a keyword, takes a reading slot.
        while (i < sf.Length - 1)
        {
            i++;
            if (sf[i] == "")
                continue;

            // A "2d Scanner" line only sets the current set's pose, and only when it contains '#';
            // x, y and angle are read after '#' and then '='.
            if (sf[i].StartsWith("2d Scanner"))
            {
                if (sf[i].Contains("#"))
                {
                    var al2 = sf[i].Split('#')[1].Split('=')[1].Split(',');
                    cur.th = (float)Val(al2[2]);
                    cur.mvx = (float)Val(al2[0]);
                    cur.mvy = (float)Val(al2[1]);
                }
            }
            else if (sf[i].StartsWith("NEW SCAN"))
            {
                // resize old data set to exact number of data
                Array.Resize(ref cur.R, li + 1);
                // Closes the current set before a new one is started.
                sa[noScans] = cur;
                // create new session to hold data
                noScans += 1;
                sa.Add(default);
                cur = sa[noScans];

                // Sized to the full line count; trimmed at the next NEW SCAN or after the loop.
                cur.R = new ScannerReading[sf.Length];
                // li is incremented before use, so the first reading of this set lands at index 1
                // and R[0] stays at its default with Pos 0.
                li = 0;

                // The pose follows '=' as x,y,angle; a NEW SCAN line with fewer than three comma
                // fields there throws.
                var al = sf[i].Split('=')[1].Split(',');
                cur.mvx = (float)Val(al[0]);
                cur.mvy = (float)Val(al[1]);
                cur.th = (float)Val(al[2]);
            }
            else if (sf[i].StartsWith("NOTE"))
            {
                // Notes are decoded against the pose current at this line, so a pose given on a
                // later "2d Scanner" line does not affect them.
                var nt = DecodeNotes(sf[i], cur.mvx, cur.mvy, cur.th);
                if (cur.notes is null)
                {
                    cur.notes = new[] { nt };
                }
                else
                {
                    // notes grows by one slot per NOTE line.
                    Array.Resize(ref cur.notes, cur.notes!.Length + 1);
                    cur.notes![^1] = nt;
                }
            }
            else
            {
                // li advances for every other line, including lines with too few fields, which
                // leave their slot at its default.
                li++;
                var atv = sf[i].Split(',');
                // pos,angle,mm,roll,text,hold,file
                if (atv.Length - 1 > 4)
                {
                    // Only lines with at least six comma fields (pos,angle,mm,roll,text,signal)
                    // fill the slot.
                    ref var reading = ref cur.R[li];
                    // The raw position is divided by 16 with banker's rounding: 32008 gives
                    // 2000.5, which rounds to 2000. The mirror step below treats 2000 positions as
                    // one full turn.
                    reading.Pos = (long)Math.Round(Val(atv[0]) / 16, MidpointRounding.ToEven);
                    reading.Angle = (float)Val(atv[1]);
                    reading.mm = (float)Val(atv[2]);
                    // A single distance above 100 anywhere in the session turns off the ×1000
                    // scaling applied at the end.
                    if (reading.mm > 100)
                        inMetres = false;
                    reading.roll = atv.Length - 1 > 2 ? (float)Val(atv[3]) : 0f;
                    // Any roll above 15 marks the whole session as a vertical scan, which makes
                    // BuildData use mm unchanged instead of cos(roll)·mm.
                    if (reading.roll > 15)
                        verticalScan = true;
                    if (atv.Length - 1 > 3)
                    {
                        // An empty text field is read as "0".
                        var readed = atv[4] == "" ? "0" : atv[4];
                        reading.readed = readed;
                        var at2 = readed.Split(':');
                        // A text field whose part before ':' contains "Er" marks a window reading:
                        // Dread takes mm, signal is forced to 10, and BuildData keeps it out of
                        // both point arrays.
                        if (at2[0].Contains("Er"))
                        {
                            reading.readed = "";
                            reading.Dread = reading.mm;
                            reading.signal = 10;
                            reading.iswindow = true;
                        }
                        else
                        {
                            // Otherwise Dread is the numeric prefix of the text before ':', and
                            // signal is the sixth field with banker's rounding.
                            reading.Dread = (float)Val(at2[0]);
                            reading.signal = atv.Length - 1 > 4
                                ? (int)Math.Round(Val(atv[5]), MidpointRounding.ToEven)
                                : 0;
                        }
                    }
                }
            }
        }

        // Closes the last set the same way a NEW SCAN line does.
        Array.Resize(ref cur.R, li + 1);
        sa[noScans] = cur;
        // exactly where number of scanner records is matching number of scanner data lines
        noScans += 1;

        // Moves the set gathered before the first NEW SCAN to the end and empties index 0: with
        // two NEW SCAN lines the result is [empty, scan 1, scan 2, pre-scan set], with noScans =
        // 3.
        sa.Add(default);
        sa[noScans] = sa[0];
        sa[0] = default;

        // check and normalize data where beyond defined field
        if (noScans > 0)
        {
            // Each set is checked against its first reading's position, which is 0 for sets
            // started by NEW SCAN because their R[0] is default.
            for (int x = 1; x <= noScans; x++)
            {
                bool mirror = false;
                long tem = sa[x].R[0].Pos;
                for (int y = 1; y < sa[x].R.Length; y++)
                {
                    ref var r = ref sa[x].R[y];
                    // A position more than 2000 beyond tem has wrapped past a full turn and is
                    // pulled back one turn at a time, lowering the angle by 360 each step: with
                    // tem 0, Pos 4500 becomes 500 and the angle drops by 720.
                    if (r.Pos - 2000 > tem)
                    {
                        mirror = true;
                        // mirror values
                        while (r.Pos - 2000 > tem)
                        {
                            r.Pos = r.Pos - 2000;
                            r.Angle = r.Angle - 360;
                        }
                    }
                }

                // Only sets that had a wrapped reading are sorted, merged and filtered; the others
                // keep their reading order and any zero-position entries.
                if (mirror)
                {
                    // sort all data by position
                    var stc = sa[x].R;
                    int n = stc.Length;
                    // Exchange sort by position, O(n²), done in place on the set's own R array.
                    for (int y = 0; y < n - 1; y++)
                        for (int z = y + 1; z < n; z++)
                        {
                            if (stc[y].Pos > stc[z].Pos)
                                (stc[y], stc[z]) = (stc[z], stc[y]);
                        }

                    // merge and average overlay values
                    int y0 = 0;
                    // Walks the sorted array comparing each Pos with its predecessor's; on a match
                    // the later reading is zeroed and the earlier one gets the rounded mean of the
                    // matched positions, and the zeroed entries are removed below.
                    while (y0 < n - 1)
                    {
                        y0++;
                        double rzs = stc[y0 - 1].Pos;
                        int cs = 1;
                        int lj = -1;
                        while (stc[y0].Pos == stc[y0 - 1].Pos && y0 < n - 1)
                        {
                            rzs += stc[y0].Pos;
                            stc[y0].Pos = 0;
                            lj = y0 - 1;
                            cs++;
                            y0++;
                        }

                        if (cs > 1)
                        {
                            stc[lj].Pos = (long)Math.Round(rzs / cs, MidpointRounding.ToEven);
                        }
                    }

                    // remove duplicates
                    var ts = new List<ScannerReading>();
                    // Drops every reading whose Pos is 0, which covers the zeroed duplicates, the
                    // default R[0] of NEW SCAN sets, and any reading truly at position 0.
                    foreach (var r in stc)
                    {
                        if (r.Pos != 0)
                            ts.Add(r.Clone());
                    }

                    var st = sa[x];
                    st.R = ts.ToArray();
                    sa[x] = st;
                }
            }
        }

        // Names run from "Scan 1" upward in array order, so the pre-scan set that was moved to the
        // end gets the highest number.
        for (int x = 1; x <= noScans; x++)
        {
            var st = sa[x];
            st.name = "Scan " + x;
            st.timeRead = ps.TimeRead;
            st.merged = false;
            st.visible = true;
            sa[x] = st;
        }

        // units set to mm
        if (inMetres)
        {
            // inMetres stays true when no reading in any set exceeded 100, including when there
            // are no readings. Every distance, pose offset and note coordinate is then multiplied
            // by 1000, so a reading of 2.35 becomes 2350.
            for (int x = 1; x <= noScans; x++)
            {
                var st = sa[x];
                st.mvx *= 1000;
                st.mvy *= 1000;
                for (int y = 0; y < st.R.Length; y++)
                    st.R[y].mm *= 1000;
                if (st.notes is not null)
                {
                    for (int y = 0; y < st.notes!.Length; y++)
                    {
                        // x and y take scaled values computed from px and py before px and py are
                        // themselves scaled, so both pairs end up equal.
                        st.notes![y].x = st.notes![y].px * 1000;
                        st.notes![y].y = st.notes![y].py * 1000;
                        st.notes![y].py *= 1000;
                        st.notes![y].px *= 1000;
                        st.notes![y].Distance *= 1000;
                        st.notes![y].hand = Geometry.HandScale(st.notes![y].hand, 1000f);
                    }
                }
                sa[x] = st;
            }
        }

        // The returned array has noScans + 1 entries with index 0 left at its default; the other
        // methods here iterate from 1.
        return sa.ToArray();
    }

    /// <summary>Decode a NOTE session line relative to the scanner position.</summary>
    public static STNotes DecodeNotes(string tninc, float MVX, float MVY, float TH)
    {
        // t starts as a single empty line, so every returned note has at least one text entry.
        STNotes ST = default;
        ST.t = new[] { "" };

        // Fields are 0 tag, 1 raw position, 2 x, 3 y and 4 text, followed by optional flag and
        // file fields; unless the line is a hand note, fewer than five fields make the read of
        // list[4] or earlier throw.
        var list = tninc.Split(',');
        // Unlike reading positions, the note position is truncated toward zero after dividing by
        // 16: 32008 gives 2000, and 31999 gives 1999.
        ST.Pos = (long)(Val(list[1]) / 16);
        ST.px = (float)Val(list[2]);
        ST.py = (float)Val(list[3]);

        ST.Distance = (float)Geometry.Distance(ST.px, ST.py, MVX, MVY);
        // The bearing from the scanner to the note is in degrees, wrapped to [0, 360), and angle
        // is the scanner heading minus that bearing. For a scanner at the origin with TH 90 and a
        // note at (0, 10), the bearing is 90 and the angle 0.
        double zet = Math.Atan2(ST.py - MVY, ST.px - MVX) * 180 / Math.PI;
        if (zet < 0)
            zet += 360;
        ST.angle = (float)(TH - zet);

        ST.oppoint = false;

        // hand note (type 5)
        if (list.Length - 1 >= 9 && Val(list[8]) == 5)
        {
            // A hand note needs at least ten fields with field 8 equal to 5; field 9 goes to
            // Geometry.HandToLocal with the pose, and nothing further is parsed.
            ST.hand = Geometry.HandToLocal(list[9], MVX, MVY, TH);
            return ST;
        }

        // With exactly five fields, field 4 is either the OpPoint marker or the single text line.
        if (list.Length - 1 == 4)
        {
            if (list[4] == "OpPoint")
                ST.oppoint = true;
            else
                ST.t[0] = list[4];
            return ST;
        }

        string s = list[4];
        // Multi-line text: "$~" encodes a comma and "{}" separates lines, so "a$~b{}c" becomes the
        // lines "a,b" and "c".
        if (s.Contains("$~") || s.Contains("{}"))
        {
            string extt = s.Replace("$~", ",");
            ST.t = extt.Split(new[] { "{}" }, StringSplitOptions.None);
            // With seven or more fields, a field 5 above zero sets oppoint, and field 6 is taken
            // as a file name only if it contains '.'.
            if (list.Length - 1 >= 6)
            {
                if (Val(list[5]) > 0)
                    ST.oppoint = true;
                if (list[6] != "" && list[6].Contains('.'))
                    ST.file = list[6];
            }
        }
        else
        {
            string everything;
            if (list.Length - 1 == 4)
            {
                everything = list[4];
                ST.oppoint = false;
            }
            else if (list.Length - 1 == 8)
            {
                // With nine fields, text, oppoint flag and file sit at fixed positions 4, 5 and 6,
                // and the file is taken even without a '.'.
                everything = list[4];
                if (Val(list[5]) > 0)
                    ST.oppoint = true;
                ST.file = list[6];
            }
            else
            {
                // For any other count, the text held commas that split it, so fields 4 through the
                // third-to-last are joined without separators, the second-to-last is the flag and
                // the last is the file. NOTE,160,1,2,Hello, world,1,pic.png gives text "Hello
                // world", oppoint true and file pic.png.
                everything = "";
                for (int x = 4; x <= list.Length - 1 - 2; x++)
                    everything += list[x];
                if (Val(list[list.Length - 2]) > 0)
                    ST.oppoint = true;
                if (list[list.Length - 1] != "" && list[list.Length - 1].Contains('.'))
                    ST.file = list[list.Length - 1];
            }

            ST.t = new[] { everything };
        }

        return ST;
    }

    /// <summary>
    /// Transform scan readings into the pr (distance) and pc (roll-corrected distance)
    /// point arrays of each set, and place its notes.
    /// </summary>
    public static void BuildData(SetsOfData[] sets, bool verticalScan, PipelineSettings ps)
    {
        // Index 0 is skipped, matching the empty slot ReadSets leaves there; merged sets are
        // skipped only after their noPointsPassed flag is cleared.
        for (int x = 1; x < sets.Length; x++)
        {
            ref var st = ref sets[x];
            st.noPointsPassed = false;

            if (st.merged)
                continue;

            if (st.notes is not null)
            {
                for (int y = 0; y < st.notes.Length; y++)
                {
                    ref var l = ref st.notes[y];
                    // A zero distance is recomputed from px and py against the set's pose, the
                    // same way DecodeNotes derives it.
                    if (l.Distance == 0)
                    {
                        l.Distance = (float)Geometry.Distance(l.px, l.py, st.mvx, st.mvy);
                        double zet = Math.Atan2(l.py - st.mvy, l.px - st.mvx) * 180 / Math.PI;
                        if (zet < 0)
                            zet += 360;
                        l.angle = (float)(st.th - zet);
                    }

                    // The note's polar form, with its angle negated, becomes a local point rounded
                    // to two decimals, which is then rotated by th about the origin and shifted by
                    // the offset; px and py are overwritten with these world coordinates.
                    double rend = -l.angle;
                    var ptr = new MyPoint();
                    ptr.X = (float)Math.Round(Math.Cos(rend * Math.PI / 180) * l.Distance, 2);
                    ptr.Y = (float)Math.Round(Math.Sin(rend * Math.PI / 180) * l.Distance, 2);

                    if (st.mvx != 0 || st.mvy != 0 || st.th != 0)
                    {
                        var ptr2 = Geometry.RotatePoint(ptr, new MyPoint(), st.th);
                        l.px = ptr2.X + st.mvx;
                        l.py = ptr2.Y + st.mvy;
                    }
                    else
                    {
                        l.px = ptr.X;
                        l.py = ptr.Y;
                    }
                }
            }

            // eoc and eoc2 are the last filled indices in pc and pr; both arrays start with 1001
            // slots, grow 1000 at a time and are trimmed after the loop.
            int eoc = -1;
            int eoc2 = -1;
            var pc = new MyPoint[1001];
            var pr = new MyPoint[1001];

            for (int y = 0; y < st.R.Length; y++)
            {
                // d is the horizontal distance, mm times cos(roll): mm 1000 at roll 10° gives
                // about 984.8. In a vertical scan mm is used unchanged.
                float d;
                if (verticalScan)
                    d = st.R[y].mm;
                else
                    d = (float)(Math.Cos(st.R[y].roll * Math.PI / 180) * st.R[y].mm);

                var ptr = new MyPoint();
                var ptr2 = new MyPoint();
                // ptr is built from the raw distance and ptr2 from d, both at the negated reading
                // angle and rounded to two decimals; ptr feeds pr and ptr2 feeds pc.
                ptr.X = (float)Math.Round(Math.Cos(-st.R[y].Angle * Math.PI / 180) * st.R[y].mm, 2);
                ptr.Y = (float)Math.Round(Math.Sin(-st.R[y].Angle * Math.PI / 180) * st.R[y].mm, 2);
                ptr2.X = (float)Math.Round(Math.Cos(-st.R[y].Angle * Math.PI / 180) * d, 2);
                ptr2.Y = (float)Math.Round(Math.Sin(-st.R[y].Angle * Math.PI / 180) * d, 2);

                ptr.Signal = st.R[y].signal;
                ptr2.Signal = st.R[y].signal;
                ptr.pos = st.R[y].Pos;
                ptr2.pos = st.R[y].Pos;
                ptr.dist = st.R[y].mm;
                ptr2.dist = d;
                // inset and indPoint record the set index and the reading index each point came
                // from.
                ptr.inset = (byte)x;
                ptr.indPoint = y;
                ptr2.inset = (byte)x;
                ptr2.indPoint = y;
                ptr.selected = false;
                ptr2.selected = false;

                // h1 admits the point to pc and h2 admits it to pr; window readings and readings
                // with mm of 0 or less go to neither.
                bool h1 = true, h2 = true;
                if (!st.R[y].iswindow && st.R[y].mm > 0)
                {
                    // A signal value above SignalLimit drops the point from both arrays.
                    if (ps.IgnoreLowSignal && ptr2.Signal > ps.SignalLimit)
                    {
                        h1 = false;
                        h2 = false;
                    }

                    if (ps.LongShot)
                    {
                        // LongShotLimit is in display units, and dividing by gbUnitsDivision gives
                        // millimetres. pc tests d while pr tests mm, and since d is never more
                        // than mm, a slanted reading can stay in pc while leaving pr.
                        if (d > ps.LongShotLimit / AppRuntimeState.gbUnitsDivision)
                            h1 = false;
                        if (st.R[y].mm > ps.LongShotLimit / AppRuntimeState.gbUnitsDivision)
                            h2 = false;
                    }
                }
                else
                {
                    h1 = false;
                    h2 = false;
                }

                MyPoint aw, ayt;
                // A non-zero pose rotates both points by th about the origin and then shifts them
                // by (mvx, mvy); a zero pose keeps the local coordinates.
                if (st.mvx != 0 || st.mvy != 0 || st.th != 0)
                {
                    var ptt = new MyPoint();
                    ayt = Geometry.RotatePoint(ptr, ptt, st.th);
                    ayt.X += st.mvx;
                    ayt.Y += st.mvy;
                    aw = Geometry.RotatePoint(ptr2, ptt, st.th);
                    aw.X += st.mvx;
                    aw.Y += st.mvy;
                }
                else
                {
                    aw = ptr2.Clone();
                    ayt = ptr.Clone();
                }

                if (h1)
                {
                    eoc++;
                    if (eoc >= pc.Length)
                        Array.Resize(ref pc, eoc + 1000);
                    pc[eoc] = aw.Clone();
                }

                if (h2)
                {
                    eoc2++;
                    if (eoc2 >= pr.Length)
                        Array.Resize(ref pr, eoc2 + 1000);
                    pr[eoc2] = ayt.Clone();
                }
            }

            Array.Resize(ref pr, eoc2 + 1);
            Array.Resize(ref pc, eoc + 1);
            st.pr = pr;
            st.pc = pc;
            // noPointsPassed is set when pc holds two points or fewer; pr is not checked.
            if (eoc <= 1)
                st.noPointsPassed = true;
        }
    }

    /// <summary>Flag the points where a traced line ends in the pr and pc arrays of each set.</summary>
    public static void DefineEndOfLine(SetsOfData[] sets, float TraceMaxDist)
    {
        // Pass only clears flags in its on-line branch, so flags already set on entry otherwise
        // survive.
        void Pass(MyPoint[] arr, float t)
        {
            // arr[0] is never examined, and arr[1] is always flagged because two earlier points
            // are needed to form a line.
            for (int y = 1; y < arr.Length; y++)
            {
                float d1 = arr[y - 1].dist;
                float d2 = arr[y].dist;
                float dif = Math.Abs(d1 - d2);
                if (y > 1)
                {
                    var l = Geometry.BuildLineFrom2Points(arr[y - 1], arr[y - 2]);
                    // The reference line runs through the two previous points, and a point more
                    // than twice the tolerance from it leaves that line.
                    if (Geometry.GetDistanceOfpointFromMyLine(arr[y], l) > t * 2)
                    {
                        // Off the line, a point is also flagged when its distance differs from the
                        // previous one by more than a quarter of the shorter (1000 then 1300, for
                        // example) or when the position gap exceeds 1600 of the 2000 per turn.
                        if (dif > Math.Min(d1, d2) * 0.25 || arr[y].pos - arr[y - 1].pos > 1600)
                            arr[y].endofline = true;
                        // rng scales the previous point's distance by MySin of the angular step
                        // (the position gap converted to degrees at 2000 per turn) and by 7; a
                        // segment longer than rng flags the point at its far end.
                        float rng = (float)Math.Abs(Geometry.MySin((float)Math.Abs((arr[y].pos - arr[y - 1].pos) / 2000d * 360)) * arr[y - 1].dist * 7d);
                        d1 = (float)Geometry.Distance(arr[y - 2].X, arr[y - 2].Y, arr[y - 1].X, arr[y - 1].Y);
                        d2 = (float)Geometry.Distance(arr[y - 1].X, arr[y - 1].Y, arr[y].X, arr[y].Y);
                        if (d2 > rng)
                            arr[y].endofline = true;
                        if (d1 > rng)
                            arr[y - 1].endofline = true;
                    }
                    else
                    {
                        // On the line, the point is first flagged, then cleared together with its
                        // predecessor when the two neighbouring segment lengths are within a
                        // factor of 5 of each other (40 and 150, for example); the rng test can
                        // then flag them again.
                        arr[y].endofline = true;
                        d1 = (float)Geometry.Distance(arr[y - 2].X, arr[y - 2].Y, arr[y - 1].X, arr[y - 1].Y);
                        d2 = (float)Geometry.Distance(arr[y - 1].X, arr[y - 1].Y, arr[y].X, arr[y].Y);
                        if (Math.Min(d2, d1) * 5 > Math.Max(d2, d1))
                        {
                            arr[y].endofline = false;
                            arr[y - 1].endofline = false;
                        }

                        float rng = (float)Math.Abs(Geometry.MySin((float)Math.Abs((arr[y].pos - arr[y - 1].pos) / 2000d * 360)) * arr[y - 1].dist * 7d);
                        if (d2 > rng)
                            arr[y].endofline = true;
                        if (d1 > rng)
                            arr[y - 1].endofline = true;
                    }
                }
                else
                {
                    arr[y].endofline = true;
                }
            }
        }

        // pc is passed only when pr is non-null, relying on BuildData setting both arrays
        // together.
        for (int x = 1; x < sets.Length; x++)
        {
            if (sets[x].pr is not null)
            {
                Pass(sets[x].pr!, TraceMaxDist);
                Pass(sets[x].pc!, TraceMaxDist);
            }
        }
    }

    /// <summary>
    /// Fit least-squares lines to the pr and pc arrays of each set and build the traced
    /// outlines with their length and angle dimensions.
    /// </summary>
    public static void TraceLinesLS(SetsOfData[] sets, float TraceMaxDist)
    {
        // Nothing is traced for a null array or for a tolerance of zero or less.
        if (sets is null || TraceMaxDist <= 0)
            return;

        for (int ys = 1; ys <= sets.Length - 1; ys++)
        {
            ref var s = ref sets[ys];
            if (s.merged)
                continue;

            // tl is the scanner position, from which the bearings of line ends are measured.
            var tl = new MyPoint();
            tl.X = s.mvx;
            tl.Y = s.mvy;

            for (int sr = 1; sr <= 2; sr++)
            {
                // Works on a copy of pr (sr = 1) or pc (sr = 2); the array must already exist, so
                // BuildData must have run for every non-merged set.
                var p = (MyPoint[])(sr == 1 ? s.pr : s.pc)!.Clone();

                // iL collects the fitted lines and lc is its last used index (-1 while none); ts
                // and ta bound the current candidate run of point indices, and nu is the last
                // point index.
                MyLine[] iL = new MyLine[1];
                int lc = -1;
                int ta = 1;
                int ts = 0;
                int nu = p.Length - 1;
                bool fits = false;

                // Arrays with fewer than three points skip this loop entirely.
                while (ta < nu)
                {
                    // At the very start, a position gap above 45 between points 1 and 2 moves both
                    // bounds on by one.
                    if (ts == 0 && ta == 1 && p[2].pos - p[1].pos > 45)
                    {
                        ts++;
                        ta++;
                    }

                    // For a three-point run, a first segment more than four times the last one
                    // drops the start point if either end of that first segment is flagged as an
                    // end of line.
                    if (ta - ts == 2)
                    {
                        float tty = (float)Geometry.Distance(p[ts], p[ts + 1]);
                        float tty1 = (float)Geometry.Distance(p[ta], p[ta - 1]);
                        if (tty > tty1 * 4)
                        {
                            if (p[ts].endofline || p[ts + 1].endofline)
                                ts++;
                        }
                    }

                    // l fits the run without the newest point and l2 fits it with that point; the
                    // first and last fields of a fitted line are what later code reads as its
                    // point range.
                    MyLine l = Geometry.GetLeastSquareLine(p, ts, ta);
                    ta++;
                    MyLine l2 = Geometry.GetLeastSquareLine(p, ts, ta);

                    bool breaksLine = false;
                    // With three or more points and adjacent positions, the run breaks when adding
                    // the new point raises the average deviation more than fourfold over a
                    // baseline above 1; a jump of more than 1200 between consecutive points also
                    // breaks it.
                    if (ta - ts >= 3 && p[ta].pos - p[ta - 1].pos < 2)
                    {
                        float sfr = Geometry.AverDistanceFromLine(l, p, ta, ts);
                        if (Geometry.AverDistanceFromLine(l2, p, ta, ts) > 4 * sfr && sfr > 1)
                            breaksLine = true;
                    }

                    if (ta > 1 && Geometry.Distance(p[ta], p[ta - 1]) > 1200)
                        breaksLine = true;

                    float so = (float)Geometry.GetDistanceOfpointFromMyLine(p[ta], l);
                    float so2 = (float)Geometry.GetDistanceOfpointFromMyLine(p[ta], l2);
                    float so3 = (float)Geometry.GetDistanceOfpointFromMyLine(p[ts], l);

                    // fits becomes false if the new point is off l and true if it lies within
                    // tolerance of l2; for a three-point run this also needs the last segment
                    // under four times the first and the middle point near l2. Otherwise fits
                    // keeps its value from the previous pass.
                    if (so > TraceMaxDist)
                        fits = false;
                    else if (so2 < TraceMaxDist)
                    {
                        if (ta - ts == 2)
                        {
                            if (Geometry.Distance(p[ta], p[ta - 1]) < Geometry.Distance(p[ts + 1], p[ts]) * 4 &&
                                (float)Geometry.GetDistanceOfpointFromMyLine(p[ts + 1], l2) < TraceMaxDist)
                            {
                                fits = true;
                            }
                        }
                        else
                        {
                            fits = true;
                        }
                    }

                    // The run grows while the point fits, its position gap is under 250 and
                    // nothing breaks the line; a start point off l, or for runs longer than four
                    // points off a refit that excludes it, is dropped.
                    if (fits && p[ta].pos - p[ta - 1].pos < 250 && !breaksLine)
                    {
                        if (so3 > TraceMaxDist)
                            ts++;
                        else if (ta - ts > 4)
                        {
                            var l3 = Geometry.GetLeastSquareLine(p, ts + 1, ta);
                            if ((float)Geometry.GetDistanceOfpointFromMyLine(p[ts], l3) > TraceMaxDist)
                                ts++;
                        }
                    }
                    else
                    {
                        // Otherwise a run spanning at least three index steps is stored with the
                        // fit l that excluded the new point, and the next run starts at that
                        // point; a shorter run just slides its start forward.
                        if (ta - ts >= 3)
                        {
                            lc++;
                            if (iL.Length != lc + 1)
                                Array.Resize(ref iL, lc + 1);
                            iL[lc] = l;
                            ts = ta;
                            ta = ts + 1;
                        }
                        else
                        {
                            ts++;
                            ta = ts + 1;
                        }
                    }
                }

                // Stores the final run under the same length rule.
                if (ta - ts >= 3)
                {
                    var l = Geometry.GetLeastSquareLine(p, ts, ta);
                    lc++;
                    if (iL.Length != lc + 1)
                        Array.Resize(ref iL, lc + 1);
                    iL[lc] = l;
                }

                // Interior points of each fitted line lose their end-of-line flag, so only a
                // line's first point keeps one. With no line found, iL still holds its single
                // default entry.
                foreach (var l in iL)
                {
                    int ed = l.last;
                    for (int x = l.first + 1; x <= ed; x++)
                        p[x].endofline = false;
                }

                // Up to ten passes move a shared boundary point between touching neighbours. If
                // the last point of line x lies closer to a fit of line x+1 without its first
                // point than to a fit of line x without that last point, it changes sides and both
                // lines are refitted.
                if (lc >= 1)
                {
                    for (int rz = 1; rz <= 10; rz++)
                    {
                        int x = -1;
                        while (x < lc - 1)
                        {
                            x++;
                            int fl = iL[x].first;
                            int ll = iL[x].last;
                            int fls = iL[x + 1].first;
                            int lss = iL[x + 1].last;
                            if (fls - ll <= 1 && lss - fls >= 3 && ll - fl >= 3)
                            {
                                var l = Geometry.GetLeastSquareLine(p, fl, ll - 1);
                                var l2 = Geometry.GetLeastSquareLine(p, fls + 1, lss);
                                float so = (float)Geometry.GetDistanceOfpointFromMyLine(p[iL[x].last], l);
                                float so2 = (float)Geometry.GetDistanceOfpointFromMyLine(p[iL[x].last], l2);
                                if (so2 < so)
                                {
                                    iL[x].last--;
                                    iL[x + 1].first--;
                                    // A line left spanning one step or less is removed by shifting
                                    // later entries left and decrementing lc; iL itself keeps its
                                    // length.
                                    if (iL[x + 1].last - iL[x + 1].first > 1)
                                    {
                                        iL[x + 1] = Geometry.GetLeastSquareLine(p, iL[x + 1].first, iL[x + 1].last);
                                    }
                                    else
                                    {
                                        for (int xx = x; xx <= lc - 1; xx++)
                                            iL[xx] = iL[xx + 1];
                                        lc--;
                                    }

                                    if (iL[x].last - iL[x].first > 1)
                                    {
                                        iL[x] = Geometry.GetLeastSquareLine(p, iL[x].first, iL[x].last);
                                    }
                                    else
                                    {
                                        for (int xx = x; xx <= lc - 1; xx++)
                                            iL[xx] = iL[xx + 1];
                                        lc--;
                                        // x steps back so that the entry shifted into slot x is
                                        // checked on the next turn of the while loop.
                                        x--;
                                    }
                                }
                            }
                        }
                    }
                }

                MyPoint[] fp;
                int arr2;
                int tas;
                int cr;
                float loc2;
                float loc3;
                float loc4;

                int lastPoint = p.Length - 1;
                // fp receives the traced outline: raw points outside the lines, line ends and
                // shared corners.
                fp = new MyPoint[lastPoint + 3];
                tas = iL.Length - 1;

                bool loopClosed = false;
                arr2 = iL.Length - 1;
                // The closing test needs at least two entries in iL, the first line starting at
                // point 0 and the last one ending within the last two points.
                if (iL[0].first == 0 && iL[arr2].last > p.Length - 1 - 2 && arr2 > 0)
                {
                    var l = Geometry.IntersectionOfMylines(iL[0], iL[arr2]);
                    // loc2, loc3 and loc4 are bearings from the scanner of the corner, of the last
                    // line's end and of the first line's start, each wrapped non-negative; loc4 is
                    // unwrapped past loc3 so the gap between them is one interval.
                    loc2 = (float)(-Math.Atan2(l.Y - tl.Y, l.X - tl.X) / 360 * 2000);
                    if (loc2 < 0)
                        loc2 += 2000;
                    loc3 = (float)(-Math.Atan2(p[iL[arr2].last].Y - tl.Y, p[iL[arr2].last].X - tl.X) / 360 * 2000);
                    if (loc3 < 0)
                        loc3 += 2000;
                    loc4 = (float)(-Math.Atan2(p[iL[0].first].Y - tl.Y, p[iL[0].first].X - tl.X) / 360 * 2000);
                    if (loc4 < 0)
                        loc4 += 2000;
                    if (loc4 < loc3)
                        loc4 += 2000;

                    bool can = false;
                    float sfr = (float)Geometry.Distance(l, p[iL[arr2].last]);
                    float sfr2 = (float)Geometry.Distance(l, p[iL[0].first]);
                    // The corner is accepted when it lies within twice the tolerance of either
                    // end, or when its bearing falls in that gap and it is closer than 60000 to
                    // the origin. It is rejected again if its distance from either end exceeds
                    // three times the larger end spacing.
                    if (sfr < TraceMaxDist * 2 || sfr2 < TraceMaxDist * 2)
                        can = true;

                    if (!can && loc2 > loc3 && loc2 < loc4 && Geometry.Distance(l.X, l.Y, 0, 0) < 60000)
                        can = true;

                    if (can)
                    {
                        float rng = (float)Geometry.Distance(p[iL[arr2].last - 1], p[iL[arr2].last]);
                        float rng2 = (float)Geometry.Distance(p[iL[0].first], p[iL[0].first + 1]);
                        float rng3 = Math.Max(rng, rng2);
                        if (Math.Max(sfr, sfr2) > rng3 * 3)
                            can = false;
                    }

                    if (can)
                    {
                        iL[0].x1 = l.X;
                        iL[0].y1 = l.Y;
                        iL[arr2].x2 = l.X;
                        iL[arr2].y2 = l.Y;
                        loopClosed = true;
                    }
                }

                // For each entry of iL, maxDeviation starts at -1000 so the first point replaces
                // it, and the worst point's index and its projection onto the line are kept.
                for (int co = 0; lc > -1 && co <= iL.Length - 1; co++)
                {
                    iL[co].maxDeviation = -1000;
                    for (int x = iL[co].first; x <= iL[co].last; x++)
                    {
                        double dev = Geometry.GetDistanceOfpointFromMyLine(p[x], iL[co]);
                        if (dev > iL[co].maxDeviation)
                        {
                            iL[co].maxDeviation = (float)dev;
                            iL[co].maxdevPoint = Geometry.ProjectPointToLine(p[x].X, p[x].Y, iL[co].a, iL[co].b, x);
                            iL[co].PindexMaxDev = x;
                        }
                    }
                }

                StDimension[]? dmn = null;
                StAngleDimension[]? angle = null;

                if (lc > -1)
                {
                    bool nextStartWritten = false;
                    // Raw points before the first line are copied first, and a single line then
                    // adds its start point.
                    cr = iL[0].first - 1;
                    for (int x = 0; x <= cr; x++)
                    {
                        fp[x].X = p[x].X;
                        fp[x].Y = p[x].Y;
                        fp[x].endofline = p[x].endofline;
                    }

                    if (tas == 0)
                    {
                        cr++;
                        fp[cr].X = iL[0].x1;
                        fp[cr].Y = iL[0].y1;
                        fp[cr].endofline = false;
                    }

                    int nm = tas - 1;
                    for (int x = 0; x <= nm; x++)
                    {
                        // A line's start is written only if the previous step did not already
                        // write it, either as a shared corner or as the next line's start.
                        if (!nextStartWritten)
                        {
                            cr++;
                            fp[cr].X = iL[x].x1;
                            fp[cr].Y = iL[x].y1;
                            fp[cr].endofline = p[iL[x].first].endofline;
                        }

                        iL[x].FIntersWithNext = false;

                        // Lines at most five indices apart may meet at their intersection, under
                        // the same rules as loop closure with three differences: bearings are in
                        // degrees, the summed corner distances must stay under four times the
                        // summed end spacings in place of the 60000 limit, and the rejection
                        // factor is 5 instead of 3.
                        if (iL[x + 1].first - iL[x].last <= 5)
                        {
                            nextStartWritten = false;
                            var l = Geometry.IntersectionOfMylines(iL[x], iL[x + 1]);
                            loc2 = (float)(-Math.Atan2(l.Y - tl.Y, l.X - tl.X) * 180 / Math.PI);
                            if (loc2 < 0)
                                loc2 += 360;
                            loc3 = (float)(-Math.Atan2(p[iL[x].last].Y - tl.Y, p[iL[x].last].X - tl.X) * 180 / Math.PI);
                            if (loc3 < 0)
                                loc3 += 360;
                            loc4 = (float)(-Math.Atan2(p[iL[x + 1].first].Y - tl.Y, p[iL[x + 1].first].X - tl.X) * 180 / Math.PI);
                            if (loc4 < 0)
                                loc4 += 360;
                            if (loc4 < loc3)
                                loc4 += 360;

                            bool can = false;
                            float sfr = (float)Geometry.Distance(l, p[iL[x].last]);
                            float sfr2 = (float)Geometry.Distance(l, p[iL[x + 1].first]);
                            float sfr5 = (float)Geometry.Distance(p[iL[x].last], p[iL[x].last - 1]);
                            float sfr6 = (float)Geometry.Distance(p[iL[x + 1].first], p[iL[x + 1].first + 1]);
                            float sfr7 = sfr5 + sfr6;
                            float sfr8 = sfr + sfr2;

                            if (sfr < TraceMaxDist * 2 || sfr2 < TraceMaxDist * 2)
                                can = true;

                            if (!can && loc2 > loc3 && loc2 < loc4 && sfr8 < 4 * sfr7)
                                can = true;

                            if (can)
                            {
                                float rng = (float)Geometry.Distance(p[iL[x].last - 1], p[iL[x].last]);
                                float rng2 = (float)Geometry.Distance(p[iL[x + 1].first], p[iL[x + 1].first + 1]);
                                float rng3 = Math.Max(rng, rng2);
                                if (Math.Max(sfr, sfr2) > rng3 * 5)
                                    can = false;
                            }

                            // An accepted corner becomes the end of line x and the start of line
                            // x+1; it is written once to fp and clears the end-of-line flags on
                            // both lines' end points.
                            if (can)
                            {
                                nextStartWritten = true;
                                cr++;
                                iL[x].x2 = l.X;
                                iL[x].y2 = l.Y;
                                iL[x + 1].x1 = l.X;
                                iL[x + 1].y1 = l.Y;
                                iL[x].FIntersWithNext = true;
                                fp[cr].X = l.X;
                                fp[cr].Y = l.Y;
                                fp[cr].endofline = false;
                                p[iL[x].last].endofline = false;
                                p[iL[x + 1].first].endofline = false;
                            }
                            else
                            {
                                // A rejected corner leaves a gap, written as line x's end, the raw
                                // points between the lines, then line x+1's start.
                                cr++;
                                fp[cr].X = iL[x].x2;
                                fp[cr].Y = iL[x].y2;
                                fp[cr].endofline = false;
                                for (int end = iL[x + 1].first - 1, tu = iL[x].last + 1; tu <= end; tu++)
                                {
                                    cr++;
                                    fp[cr].X = p[tu].X;
                                    fp[cr].Y = p[tu].Y;
                                    fp[cr].endofline = p[tu].endofline;
                                }

                                cr++;
                                fp[cr].X = iL[x + 1].x1;
                                fp[cr].Y = iL[x + 1].y1;
                                fp[cr].endofline = p[iL[x + 1].first].endofline;
                                nextStartWritten = true;
                            }
                        }
                        else
                        {
                            cr++;
                            fp[cr].X = iL[x].x2;
                            fp[cr].Y = iL[x].y2;
                            fp[cr].endofline = false;
                            for (int end = iL[x + 1].first - 1, tu = iL[x].last + 1; tu <= end; tu++)
                            {
                                cr++;
                                fp[cr].X = p[tu].X;
                                fp[cr].Y = p[tu].Y;
                                fp[cr].endofline = p[tu].endofline;
                            }

                            cr++;
                            fp[cr].X = iL[x + 1].x1;
                            fp[cr].Y = iL[x + 1].y1;
                            fp[cr].endofline = p[iL[x + 1].first].endofline;
                            nextStartWritten = true;
                        }
                    }

                    // A closed loop ends on the shared corner; otherwise the raw points from the
                    // last line's last index to the array end are appended.
                    if (loopClosed)
                    {
                        cr++;
                        fp[cr].X = iL[arr2].x2;
                        fp[cr].Y = iL[arr2].y2;
                        fp[cr].endofline = false;
                    }
                    else
                    {
                        for (int x = iL[arr2].last; x <= lastPoint; x++)
                        {
                            cr++;
                            fp[cr].X = p[x].X;
                            fp[cr].Y = p[x].Y;
                            fp[cr].endofline = p[x].endofline;
                        }
                    }

                    Array.Resize(ref fp, cr + 1);
                    var ds = new List<StDimension>();
                    var apr = new List<StAngleDimension>();
                    // Angle dimensions go at each corner shared by consecutive lines, found by
                    // exact coordinate equality, which holds only where both ends were set from
                    // the same intersection.
                    for (int x = 0; x <= iL.Length - 2; x++)
                    {
                        if (iL[x].x2 == iL[x + 1].x1 && iL[x].y2 == iL[x + 1].y1)
                        {
                            var df = new StAngleDimension();
                            df.line1 = x;
                            df.line2 = x + 1;
                            df.xc = iL[x].x2;
                            df.yc = iL[x].y2;
                            apr.Add(df);

                            // A line gets a length dimension when both its ends are shared
                            // corners, or, for the first line, when it starts at point 0.
                            if (x > 0)
                            {
                                if (iL[x].x1 == iL[x - 1].x2 && iL[x].y1 == iL[x - 1].y2)
                                {
                                    var df2 = new StDimension();
                                    Geometry.BuildDimensionFromPoints(ref df2, iL[x].x1, iL[x].y1, iL[x].x2, iL[x].y2);
                                    ds.Add(df2);
                                }
                            }
                            else if (x == 0 && iL[x].first == 0)
                            {
                                var df2 = new StDimension();
                                Geometry.BuildDimensionFromPoints(ref df2, iL[x].x1, iL[x].y1, iL[x].x2, iL[x].y2);
                                ds.Add(df2);
                            }
                        }
                    }

                    // The last line gets a length dimension when it ends at the final point,
                    // whether or not its start is a corner.
                    if (iL[arr2].last == p.Length - 1)
                    {
                        var df2 = new StDimension();
                        Geometry.BuildDimensionFromPoints(ref df2, iL[arr2].x1, iL[arr2].y1, iL[arr2].x2, iL[arr2].y2);
                        ds.Add(df2);
                    }

                    // The closing corner between the last and first lines, set by the loop test
                    // above, gets its own angle dimension.
                    if (iL[arr2].x2 == iL[0].x1 && iL[arr2].y2 == iL[0].y1)
                    {
                        var df = new StAngleDimension();
                        df.line1 = arr2;
                        df.line2 = 0;
                        df.xc = iL[0].x1;
                        df.yc = iL[0].y1;
                        apr.Add(df);
                    }

                    dmn = ds.ToArray();
                    angle = apr.ToArray();
                }

                // pr results go to the R fields and pc results to the C fields; with no line
                // found, the dimension and angle arrays stay null.
                if (sr == 1)
                {
                    s.LinesR = iL;
                    s.trpr = (MyPoint[])fp.Clone();
                    s.DimR = dmn;
                    s.angR = angle;
                }
                else
                {
                    s.LinesC = iL;
                    s.trpc = (MyPoint[])fp.Clone();
                    s.DimC = dmn;
                    s.angC = angle;
                }
            }
        }
    }
}
