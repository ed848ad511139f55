using System.Windows;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>CQ1-SSR制御</summary>
    public enum CQ1SSRCTRL
    {
        /// <summary>オン</summary>
        ON = 0,
        /// <summary>オフ</summary>
        OFF = 1,
    }
}
