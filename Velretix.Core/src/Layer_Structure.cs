/*
 * Pairs a layer name with an integer color as one value.
 */
namespace Velretix.Core
{
    public struct Layer_Structure
    {
        public string name;
        public int color;
    }
}
