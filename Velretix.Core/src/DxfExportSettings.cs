/*
 * Collects show switches and unit formatting values in one struct; AppDecimalPlaces is a byte, so
 * it holds 0 to 255.
 */
namespace Velretix.Core
{
    public struct DxfExportSettings
    {
        public bool ShowRaw;
        public bool ShowCorrected;
        public bool ShowSignal;
        public bool ShowTraced;
        public bool ShowScannerPos;
        public bool ShowNotes;
        public bool ShowMedia;
        public float AppUnitsDivision;
        public byte AppDecimalPlaces;
        public string AppUnits;
        public string MediaBasePath;
    }
}
