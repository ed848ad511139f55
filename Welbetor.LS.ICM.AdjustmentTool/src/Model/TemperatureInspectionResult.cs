using System;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>温度検査結果</summary>
    public enum TemperatureInspectionResult
    {
        /// <summary>合格</summary>
        OK = 0,
        /// <summary>1回目不合格</summary>
        NG_FIRST = 1,
        /// <summary>2回目不合格</summary>
        NG_SECOND = 2,
        /// <summary>例外発生</summary>
        Exception = 3,
        /// <summary>エラー</summary>
        Error = 4,
        /// <summary>ユーザ中断</summary>
        UserStop = 5,
    }
}
