// Stand-in for the licence activation module: the licensed features of an activation. The
// stand-in never makes one, since it finds and grants no activation.
namespace Welbetor.LS.ICM.ActivationView
{
    public class CQ1ActivationCode
    {
        public bool UseOffline { get; private set; }
        public bool IsFastEnabled { get; private set; }
        public bool IsFast100Enabled { get; private set; }
        public bool IsCEBrightFieldEnabled { get; private set; }
        public bool IsImagingRangeSearchEnabled { get; private set; }
    }
}
