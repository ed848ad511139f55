using System;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>環境検査結果</summary>
    public enum EnvironmentInspectionResult
    {
        /// <summary>合格</summary>
        OK = 0,
        /// <summary>不合格</summary>
        NG = 1,
        /// <summary>例外発生</summary>
        Exception = 2,
        /// <summary>エラー</summary>
        Error = 3,
        /// <summary>ユーザ中断</summary>
        UserStop = 4,
        /// <summary>対象なし</summary>
        NoTarget = 5,
    }
}
