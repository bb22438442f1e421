namespace Velretix.Core
{
    /// <summary>
    /// One reading line of a session file: encoder position, angle and roll in degrees, distance
    /// (mm), the measured text, signal, and whether it was an error reading.
    /// </summary>
    public struct ScannerReading
    {
        public long Pos;
        public float Angle;
        public float mm;
        public float roll;
        public string readed;
        public float Dread;
        public int signal;
        public bool iswindow;

        public ScannerReading Clone() => this;
    }
}
