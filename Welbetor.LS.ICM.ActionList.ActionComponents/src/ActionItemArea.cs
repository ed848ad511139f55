/*
 * Action item whose Exec ignores the index and only runs the base Exec. FootPrintCursor is held
 * for callers and is not read by this class.
 */
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>足場移動</summary>
    public class ActionItemArea : ActionItem
    {
        #region プロパティ
        /// <summary>足場を示す</summary>
        public FootPrintCursor FootPrintCursor { get; set; }
        #endregion

        /// <summary> アクションを開始する処理
        ///           アクションアイテムごとに具体的な処理を記述します。
        ///           </summary>
        public override ExecResult Exec(int index)
        {
            return base.Exec();
        }
    }
}
