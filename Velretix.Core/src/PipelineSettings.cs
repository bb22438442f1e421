namespace Velretix.Core
{
    /// <summary>
    /// What ReadSets and BuildData take from the Filters panel: the read time stamp, and the
    /// signal and long-shot limits with their switches.
    /// </summary>
    public struct PipelineSettings
    {
        public string TimeRead;
        public bool IgnoreLowSignal;
        public float SignalLimit;
        public bool LongShot;
        public float LongShotLimit;
    }
}
