/*
 * Two results with implicit values, OK as 0 and NG as 1, so the default is OK.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Timers;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>モータ確認結果</summary>
    public enum MotorResult
    {
        OK, NG
    }
}
