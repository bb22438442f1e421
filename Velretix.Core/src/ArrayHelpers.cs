namespace Velretix.Core
{
    public static class ArrayHelpers
    {
        /// <summary>Upper bound of an array, -1 for null or empty (VB UBound).</summary>
        public static int myub<T>(T[]? a) => a == null ? -1 : a.Length - 1;
    }
}
