using System.Collections.Generic;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    /// <summary>
    /// テーブル構造情報
    /// </summary>
    internal class TableStructure
    {
        /// <summary>
        /// テーブル名
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// カラム構造(カラム名がキー、追加順に作成される)
        /// </summary>
        public Dictionary<string, ColumnStructure> ColumnDic { get; } = new Dictionary<string, ColumnStructure>();

        /// <summary>
        /// 主キーとなるカラム
        /// </summary>
        public List<ColumnStructure> PrimaryKeyList { get; } = new List<ColumnStructure>();

        /// <summary>
        /// Index
        /// </summary>
        public List<IndexStructure> IndexList { get; } = new List<IndexStructure>();
    }
}
