namespace Velretix.Core
{
    /// <summary>
    /// One point of a scan in world millimetres, with the reading it came from (inset names the
    /// set, indPoint the reading) and the flags the canvas and the tracer set on it.
    /// </summary>
    public struct MyPoint
    {
        public float X;
        public float Y;
        public int Signal;
        public long pos;
        public float dist;
        public byte inset;
        public int indPoint;
        public bool selected;
        public bool endofline;

        public MyPoint Clone() => this;
    }
}
