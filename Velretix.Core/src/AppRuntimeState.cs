namespace Velretix.Core
{
    /// <summary>
    /// The current display unit, set by ScanPipeline.ApplyUnits: the factor from millimetres and
    /// the decimal places shown.
    /// </summary>
    public static class AppRuntimeState
    {
        public static float gbUnitsDivision = 1f;
        public static int DecimalPlaces;
    }
}
