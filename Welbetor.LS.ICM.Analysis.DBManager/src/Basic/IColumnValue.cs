using System;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    /// <summary>
    /// カラム名と値の組(挿入値、検索条件の共通インタフェース)
    /// </summary>
    internal interface IColumnValue : ICloneable
    {
        /// <summary>
        /// カラム名
        /// </summary>
        string Column { get; set; }

        /// <summary>
        /// 値
        /// </summary>
        object Value { get; set; }

        /// <summary>
        /// 値の型式(データベース構造上の型式)
        /// </summary>
        Type Type { get; set; }

        /// <summary>
        /// 値をSQL式としてそのまま使うか
        /// </summary>
        bool IsExpression { get; set; }
    }
}
