/*
 * Enumerations that label rows of the metadata tables. EOriginalTableType names the source of a
 * table and is stored by name in TableInfo.OriginalType. ETableType separates info tables from
 * data tables and is stored as a number in TableInfo.Type. EDataFlags marks columns in
 * ColumnInfo.DataFlags.
 */
using System;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// テーブルの元になった情報の種類(TableInfo.OriginalTypeに名前で格納)
    /// </summary>
    public enum EOriginalTableType
    {
        /// <summary>
        /// The stored OriginalType text comes from the member name, so renaming a member changes
        /// what is written and what later selects match.
        /// </summary>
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
        /// <summary>オブジェクトのテーブル(ObjectData の別名: 出力や特徴量表が読む名前)</summary>
        Object = ObjectData,
        /// <summary>リンクのテーブル(ObectLinkData の別名)</summary>
        ObjectLink = ObectLinkData,
        /// <summary>計測したオブジェクトのテーブル(ObjectData の別名: グラフが読む名前)</summary>
        MeasuredObject = ObjectData,
        /// <summary>リンクのテーブル(ObectLinkData の別名: 特徴量表が読む名前)</summary>
        ARSLink = ObectLinkData,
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
        /// <summary>
        /// None is the zero value, meaning no flag is set. Test for Fixed with a bitwise AND or
        /// HasFlag, not with equality.
        /// </summary>
        None = 0,
        /// <summary>テーブル作成時に定まる固定カラム</summary>
        Fixed = 1,
    }
}
