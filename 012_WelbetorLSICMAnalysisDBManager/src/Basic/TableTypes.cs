using System;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// テーブルの元になった情報の種類(TableInfo.OriginalTypeに名前で格納)
    /// </summary>
    public enum EOriginalTableType
    {
        DBInfo,
        TableInfo,
        ColumnInfo,
        LinkInfo,
        ContainerInfo,
        WellInfo,
        ReagentInfo,
        ObjectData,
        ObectLinkData,
        TimeSTAData,
        Object,
        ObjectLink,
        MeasuredObject,
        ARSLink,
    }

    /// <summary>
    /// テーブルの種類(TableInfo.Typeに数値で格納)
    /// </summary>
    public enum ETableType
    {
        /// <summary>データベースを説明する情報テーブル</summary>
        InfoTable = 0,
        /// <summary>計測・解析結果のデータテーブル</summary>
        DataTable = 1,
    }

    /// <summary>
    /// カラムの内部管理フラグ(ColumnInfo.DataFlagsに数値で格納)
    /// </summary>
    [Flags]
    public enum EDataFlags
    {
        None = 0,
        /// <summary>テーブル作成時に定まる固定カラム</summary>
        Fixed = 1,
    }
}
