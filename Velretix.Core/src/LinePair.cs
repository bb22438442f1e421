/*
 * Holds two integers, L1 and L2, copied together as one value.
 */
namespace Velretix.Core
{
    public struct LinePair
    {
        public int L1;
        public int L2;
    }
}
