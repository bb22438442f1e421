namespace Velretix.Core
{
    /// <summary>
    /// A linear dimension between p1 and p2. l1 and l2 are the unit offsets where the extension
    /// lines start and end, arrow the offsets of the dimension line and its arrow heads (see
    /// Geometry.BuildDimensionFromPoints), text the length in the current units.
    /// </summary>
    public struct StDimension
    {
        public MyPoint p1, p2;
        public MyPoint l1, l2;
        public MyPoint[] arrow;
        public string text;
    }
}
