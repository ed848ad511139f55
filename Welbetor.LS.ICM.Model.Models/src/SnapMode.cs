/*
 * Defines where a single snap sits within a Z stack, and converts that choice into a height above
 * the stack's lower end using the ZSetting range.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public enum SnapMode
    {
        Center,
        Top,
        Bottom,
    }

    /// <summary>
    /// SnapMode の Z 位置
    /// </summary>
    public static class SnapModeEnumExtendMethod
    {
        /// <summary>
        /// スナップ位置の Z スタック下端からの高さ[um](下端 0、中心は範囲の半分、上端は範囲)
        /// </summary>
        public static decimal GetZRelFromSnapMode(this SnapMode snapMode, ZSetting zSetting)
        {
            // Bottom falls to the default branch, and so does any value outside the three named
            // members; both give 0. For example, with Range 10, Top gives 10 and Center gives 5.
            switch (snapMode)
            {
                case SnapMode.Top:
                    return zSetting.Range;
                case SnapMode.Center:
                    return zSetting.Range / 2M;
                default:
                    return 0M;
            }
        }
    }
}
