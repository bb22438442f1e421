namespace Velretix.Core
{
    /// <summary>
    /// One scan: its readings, the scanner position and heading, notes, the built raw (pr) and
    /// corrected (pc) points, the traced outlines and lines, and their dimensions.
    /// </summary>
    public struct SetsOfData
    {
        public ScannerReading[] R;
        public float mvx, mvy, th;
        public string name;
        public string timeRead;
        public bool visible;
        public bool merged;
        public bool noPointsPassed;
        public STNotes[]? notes;
        public MyPoint[]? pr, pc;
        public MyPoint[]? trpr, trpc;
        public MyLine[]? LinesR, LinesC;
        public StDimension[]? DimR, DimC;
        public StAngleDimension[]? angR, angC;
        public int colorPoints, colorLines;

        /// <summary>A copy whose arrays can change without touching this set (an undo step).</summary>
        public SetsOfData Clone()
        {
            var c = this;
            c.R = (ScannerReading[])R?.Clone()!;
            c.notes = (STNotes[]?)notes?.Clone();
            c.pr = (MyPoint[]?)pr?.Clone();
            c.pc = (MyPoint[]?)pc?.Clone();
            c.trpr = (MyPoint[]?)trpr?.Clone();
            c.trpc = (MyPoint[]?)trpc?.Clone();
            c.LinesR = (MyLine[]?)LinesR?.Clone();
            c.LinesC = (MyLine[]?)LinesC?.Clone();
            return c;
        }
    }
}
