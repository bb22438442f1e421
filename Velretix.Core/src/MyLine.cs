namespace Velretix.Core
{
    /// <summary>
    /// A traced line: its ends (x1, y1) and (x2, y2), the range first..last of the points it was
    /// fitted to, and its normal form: a is the direction in radians and b the signed distance from
    /// the origin, so -x sin(a) + y cos(a) = b holds for vertical walls as well as horizontal ones.
    /// inset names the set, -1 marks no line.
    /// </summary>
    public struct MyLine
    {
        public float x1, y1, x2, y2;
        public float a, b;
        public int first, last;
        public int inset;
        public float maxDeviation;
        public MyPoint maxdevPoint;
        public int PindexMaxDev;
        public bool FIntersWithNext;
    }
}
