namespace Velretix.Core
{
    /// <summary>
    /// A note of a scan: its text lines, world position (px, py), distance and angle from the
    /// scanner, the attached file and the hand-drawn strokes in scanner-local coordinates.
    /// </summary>
    public struct STNotes
    {
        public string[] t;
        public long Pos;
        public float px, py;
        public float x, y;
        public float Distance;
        public float angle;
        public bool oppoint;
        public string? hand;
        private string? _file;

        /// <summary>Never null: a note without a file reads as "", as the export compares it.</summary>
        public string file { get => _file ?? ""; set => _file = value; }
    }
}
