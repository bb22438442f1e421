/*
 * Groups flags, numeric limits and text settings into one value type, copied on every assignment
 * or pass.
 */
namespace Velretix.Core
{
    /// <summary>
    /// A default instance has every flag false, every float zero and both strings null.
    /// </summary>
    [System.Serializable]
    public struct AppSettings
    {
        public string languageSelected;
        public bool raw;
        public bool cor;
        public bool Points;
        public bool Signal;
        public bool traced;
        public bool maxdev;
        public bool dimensions;
        public bool scannerPos;
        public float dimscale;
        public float tracelinemaxdist;
        public bool ignorelongCheck;
        public float longlimit;
        public bool ignorelowSignal;
        public float lowSignal;
        public bool succesfulRead;
        public bool Notes;
        public bool Media;
        public string Units;
        public float zoomratio;
    }
}
