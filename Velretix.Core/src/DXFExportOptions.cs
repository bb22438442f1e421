/*
 * Bundles export switches, a default unit string and an integer point mode.
 */
namespace Velretix.Core
{
    public struct DXFExportOptions
    {
        public bool UseByBlockTraced;
        public bool UseByBlockPoints;
        public bool SkipSignalExport;
        public string DefaultUnit;
        public int ExportPointsAs;
    }
}
