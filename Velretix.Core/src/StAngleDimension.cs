namespace Velretix.Core
{
    /// <summary>
    /// An angle dimension at the corner (xc, yc): between traced lines line1 and line2, or, when
    /// isManual, between the rays to p1 and p2. arcRadius 0 draws a fixed-size arc.
    /// </summary>
    public struct StAngleDimension
    {
        public int line1, line2;
        public float xc, yc;
        public MyPoint p1, p2;
        public bool isManual;
        public float arcRadius;
        public string text;
    }
}
