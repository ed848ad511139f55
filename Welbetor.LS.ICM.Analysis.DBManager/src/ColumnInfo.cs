/*
 * Describes the metadata table that lists each column of every table, and converts between its
 * database rows and in-memory objects. Static ColumnDefine fields give each stored column a name,
 * an in-memory type and, where they differ, a database type. GetTableStructure, GetTableInfo and
 * GetColumnsInfo describe this same table as schema and as data. The GetInstance overloads read
 * from a DataTable, DataRow, DbDataReader or value array, and GetColumnValue builds the values to
 * write. Nullable backing fields record whether an optional value was ever set: properties fall
 * back to defaults, but reads and writes use the fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// カラム情報クラス
    /// </summary>
    public class ColumnInfo : IEquatable<ColumnInfo>, ICloneable
    {
        #region フィールド
        //静的部分フィールド
        //ColumnInfo固有フィールド
        internal static readonly ColumnDefine CID = new ColumnDefine("ID", typeof(int));
        /// <summary>
        /// Each definition here has a matching entry in GetTableStructure and in GetColumnsInfo,
        /// and is read by the GetInstance overloads, so adding a column means touching all of these
        /// together.
        /// </summary>
        internal static readonly ColumnDefine CTableID = new ColumnDefine("TableID", typeof(int));
        internal static readonly ColumnDefine CName = new ColumnDefine("Name", typeof(string));
        internal static readonly ColumnDefine CCaption = new ColumnDefine("Caption", typeof(string));
        /// <summary>
        /// Held as a System.Type in memory but stored as a string: GetColumnValue writes the type's
        /// FullName, and the readers turn it back with System.Type.GetType.
        /// </summary>
        internal static readonly ColumnDefine CType = new ColumnDefine("Type", typeof(Type), typeof(string));
        internal static readonly ColumnDefine CUnit = new ColumnDefine("Unit", typeof(string));
        internal static readonly ColumnDefine CDecimalPlaces = new ColumnDefine("DecimalPlaces", typeof(int));
        internal static readonly ColumnDefine CIsPrimary = new ColumnDefine("IsPrimary", typeof(bool));
        internal static readonly ColumnDefine CIsFeature = new ColumnDefine("IsFeature", typeof(bool));
        internal static readonly ColumnDefine CSourceObject = new ColumnDefine("SourceObject", typeof(string));
        internal static readonly ColumnDefine CSourceImageChannel = new ColumnDefine("SourceImageChannel", typeof(int));
        internal static readonly ColumnDefine CFeatureType = new ColumnDefine("FeatureType", typeof(string));
        internal static readonly ColumnDefine CTargetChannel = new ColumnDefine("TargetChannel", typeof(int));
        internal static readonly ColumnDefine CIsStatistics = new ColumnDefine("IsStatistics", typeof(bool));
        /// <summary>
        /// Held as the enum in memory and stored as its name string: GetColumnValue writes
        /// ToString() and the readers call Enum.Parse on it.
        /// </summary>
        internal static readonly ColumnDefine CGroupFunction = new ColumnDefine("GroupFunction", typeof(GroupFunctionType), typeof(string));
        internal static readonly ColumnDefine CSTATargetTableID = new ColumnDefine("STATargetTableID", typeof(int));
        internal static readonly ColumnDefine CSTATargetColumnID = new ColumnDefine("STATargetColumnID", typeof(int));
        //内部管理用
        internal static readonly ColumnDefine CDataFlags = new ColumnDefine("DataFlags", typeof(EDataFlags), typeof(int));
        //並び順
        internal static readonly ColumnDefine CSortNumber = new ColumnDefine("SortNumber", typeof(int));
        //説明
        internal static readonly ColumnDefine CDescription = new ColumnDefine("Description", typeof(string));
        //静的部分フィールド
        /// <summary>
        /// 固定 テーブル名
        /// </summary>
        public const String Table_Name = "ColumnInfo";
        /// <summary>
        /// Copied into TableInfo.Version by GetTableInfo.
        /// </summary>
        internal const String Table_Version = "1.0";
        /// <summary>
        /// 固定 テーブルID
        /// </summary>
        internal const int Table_ID = 3;

        //フィールド
        private int id;
        /// <summary>
        /// The value-typed fields below that are nullable keep null for "never set", so
        /// GetColumnValue can leave those columns out of a write.
        /// </summary>
        private int tableID;
        private String name;
        private String caption;
        private Type type;
        private String unit;
        /// <summary>
        /// Null here makes DecimalPlaces read 0, but GetColumnValue emits nothing, so the database
        /// column keeps whatever it had or NULL.
        /// </summary>
        private int? decimalPlaces;
        private Boolean? isPrimary;
        private Boolean? isFeature;
        private Boolean? isStatistics;
        private GroupFunctionType? groupFunction;
        /// <summary>
        /// Reference-typed optional values use null in the same way as the nullable fields: null
        /// means the column is skipped on write.
        /// </summary>
        private String sourceObject;
        private int? sourceImageChannel;
        private String featureType;
        private int? targetChannel;
        private int? staTargetTableID;
        private int? staTargetColumnID;
        /// <summary>
        /// Not nullable, unlike the optional fields, so GetColumnValue writes it for every column
        /// entry.
        /// </summary>
        private EDataFlags dataFlags;
        /// <summary>
        /// Null reads as 0 through SortNumber and is omitted on write, letting the table default
        /// "0" apply on insert.
        /// </summary>
        private int? sortNumber;
        private String description;

        #endregion

        #region プロパティ
        /// <summary>
        /// ID
        /// </summary>
        public int ID
        {
            // A value of 0 marks an entry not yet stored, since GetColumnValue only writes ID when
            // it is greater than 0.
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// テーブルID
        /// </summary>
        public int TableID
        {
            // Links this entry to the table it belongs to; GetTableStructure indexes this column
            // for per-table lookups.
            get { return tableID; }
            set { tableID = value; }
        }

        /// <summary>
        /// カラム名
        /// </summary>
        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// キャプション
        /// </summary>
        public String Caption
        {
            get { return caption; }
            set { caption = value; }
        }

        /// <summary>
        /// データ型
        /// </summary>
        /// <remarks>
        /// データベースで扱うカラムのデータ型は下記に制限される．
        /// int64: int
        /// String: SQLite TEXT相当，SQL Server nvarchar上限の半分で制限
        /// Boolean: 実装時はdecimal(38,0)，SQLiteはSQLiteのBooleanに変更
        /// decimal(10,3)
        /// DateTime（世界標準時，時分秒のみは1900年1月1日が入り，年月日のみの場合00:00:00となる）
        /// </remarks>
        public Type Type
        {
            // GetColumnValue dereferences this for FullName, so it must be set before any write;
            // the readers set it to null when Type.GetType cannot resolve the stored name.
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// 単位
        /// </summary>
        public String Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        /// <summary>
        /// 小数点以下の桁数
        /// </summary>
        public int DecimalPlaces
        {
            // For example, a fresh object with decimalPlaces null returns 0 here, yet
            // GetColumnValue still skips the DecimalPlaces column.
            get { return decimalPlaces ?? 0; }
            set { decimalPlaces = value; }
        }

        /// <summary>
        /// プライマリキーかどうか
        /// </summary>
        public Boolean IsPrimary
        {
            // Unset reads as false; the stored default "0" gives the same result after a round
            // trip.
            get { return isPrimary ?? false; }
            set { isPrimary = value; }
        }

        /// <summary>
        /// 特徴量であるかどうか
        /// </summary>
        public Boolean IsFeature
        {
            // Same fallback as IsPrimary: null means false here and the column default "0" on
            // insert.
            get { return isFeature ?? false; }
            set { isFeature = value; }
        }

        /// <summary>
        /// 統計値であるかどうか
        /// </summary>
        public Boolean IsStatistics
        {
            // Null reads as false, so a caller cannot tell "never set" from false through this
            // property.
            get { return isStatistics ?? false; }
            set
            {
                isStatistics = value;
                // Turning statistics off drops any aggregate kind, so a non-statistics column
                // never keeps a GroupFunction; setting true leaves an existing GroupFunction
                // unchanged.
                if (isStatistics == false)
                {
                    groupFunction = null;
                }
            }
        }

        /// <summary>
        /// Instatistics列が有効な場合，グループ処理で行われた集計（group by）の種類（作成時に使用）
        /// </summary>
        public GroupFunctionType? GroupFunction
        {
            // The readers assign groupFunction and isStatistics directly, so an object built from
            // a row keeps both values exactly as stored, even if they disagree.
            get { return groupFunction; }
            set
            {
                groupFunction = value;
                // Assigning null stores false rather than null, so GetColumnValue will then write
                // IsStatistics as false instead of omitting it.
                isStatistics = (value != null);
            }
        }

        /// <summary>
        /// 動的カラムの場合のソース
        /// </summary>
        public String SourceObject
        {
            get { return sourceObject; }
            set { sourceObject = value; }
        }

        /// <summary>
        /// 動的カラムの場合のソース
        /// </summary>
        public int? SourceImageChannel
        {
            // A null value means the column is omitted on write.
            get { return sourceImageChannel; }
            set { sourceImageChannel = value; }
        }

        /// <summary>
        /// 特徴量の種類
        /// </summary>
        public String FeatureType
        {
            get { return featureType; }
            set { featureType = value; }
        }

        /// <summary>
        /// 特徴量の対象チャンネル
        /// </summary>
        public int? TargetChannel
        {
            // A null value means the column is omitted on write.
            get { return targetChannel; }
            set { targetChannel = value; }
        }

        /// <summary>
        /// 作成時に使用
        /// <see cref="Welbetor.LS.ICM.Analysis.DBManager.TableInfo.STAFlags"/>
        /// <see cref="Welbetor.LS.ICM.Analysis.DBManager.STAFlags"/>
        /// </summary>
        public int? STATargetTableID
        {
            // A null value means the column is omitted on write; the readers restore null from
            // DBNull.
            get { return staTargetTableID; }
            set { staTargetTableID = value; }
        }

        /// <summary>
        /// 作成時に使用
        /// <see cref="Welbetor.LS.ICM.Analysis.DBManager.TableInfo.STAFlags"/>
        /// <see cref="Welbetor.LS.ICM.Analysis.DBManager.STAFlags"/>
        /// </summary>
        public int? STATargetColumnID
        {
            // A null value means the column is omitted on write; the readers restore null from
            // DBNull.
            get { return staTargetColumnID; }
            set { staTargetColumnID = value; }
        }

        /// <summary>
        /// 内部管理用
        /// </summary>
        public EDataFlags DataFlags
        {
            // The readers rebuild this with Enum.ToObject from the stored integer, so any stored
            // number yields a value even if it names no defined flag.
            get { return dataFlags; }
            set { dataFlags = value; }
        }

        /// <summary>
        /// 並び順
        /// </summary>
        public int SortNumber
        {
            // Falls back to 0 when unset, matching the "0" default given to this column in
            // GetTableStructure.
            get { return sortNumber ?? 0; }
            set { sortNumber = value; }
        }

        /// <summary>
        /// 説明
        /// </summary>
        public String Description
        {
            // Rows that took the "" default come back as an empty string rather than null.
            get { return description; }
            set { description = value; }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// ハッシュコードを返す
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Uses the same three values that Equals compares, so equal objects hash alike; a null
            // name hashes like the empty string.
            Int32 hash = this.ID.GetHashCode();
            hash = hash ^ this.tableID.GetHashCode();
            hash = hash ^ (this.name != null ? this.name.GetHashCode() : "".GetHashCode());
            return hash;
        }

        /// <summary>
        /// 等価かどうかを返す
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Null or any other type gives false without calling the typed overload.
            if (obj is ColumnInfo)
                return this.Equals((ColumnInfo)obj);
            return false;
        }
        /// <summary>
        /// 等価かどうかを返す
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ColumnInfo other)
        {
            // Only identity, owning table and name take part; caption, type, flags and the rest
            // are ignored, so two unsaved entries (ID 0) with the same table and name count as
            // equal.
            return this.id == other.id &&
                this.tableID == other.tableID &&
                this.name == other.name;
        }

        /// <summary>
        /// クローンを返す
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            //名前空間Object:浅いコピー
            return this.MemberwiseClone();
        }

        /// <summary>
        /// テーブル構造を返す
        /// </summary>
        /// <returns></returns>
        internal static TableStructure GetTableStructure()
        {
            // Builds the schema description for this table: the dictionary, primary key list and
            // index list together describe what a table creator needs.
            TableStructure tableStructure = new TableStructure()
            {
                TableName = ColumnInfo.Table_Name
            };

            // ID is the only auto-incremented, non-null primary key; the same object goes into
            // both PrimaryKeyList and ColumnDic.
            ColumnStructure colID = new ColumnStructure() { ColumnName = ColumnInfo.CID.Name, ColumnType = ColumnInfo.CID.DBStructureType, IsAutoIncrement = true, IsIdentity = true, IsNullValue = false, IsPrimaryKey = true };
            tableStructure.PrimaryKeyList.Add(colID);

            tableStructure.ColumnDic.Add(ColumnInfo.CID.Name, colID);
            // TableID, Name, Caption and Type carry no IsNullValue flag or default; the readers
            // cast them directly, so they must hold values in every row.
            tableStructure.ColumnDic.Add(ColumnInfo.CTableID.Name, new ColumnStructure() { ColumnName = ColumnInfo.CTableID.Name, ColumnType = ColumnInfo.CTableID.DBStructureType });
            tableStructure.ColumnDic.Add(ColumnInfo.CName.Name, new ColumnStructure() { ColumnName = ColumnInfo.CName.Name, ColumnType = ColumnInfo.CName.DBStructureType });
            tableStructure.ColumnDic.Add(ColumnInfo.CCaption.Name, new ColumnStructure() { ColumnName = ColumnInfo.CCaption.Name, ColumnType = ColumnInfo.CCaption.DBStructureType });
            tableStructure.ColumnDic.Add(ColumnInfo.CType.Name, new ColumnStructure() { ColumnName = ColumnInfo.CType.Name, ColumnType = ColumnInfo.CType.DBStructureType });
            // Optional columns are marked IsNullValue true; their readers check for DBNull and
            // leave the matching nullable field null.
            tableStructure.ColumnDic.Add(ColumnInfo.CUnit.Name, new ColumnStructure() { ColumnName = ColumnInfo.CUnit.Name, ColumnType = ColumnInfo.CUnit.DBStructureType, IsNullValue = true });
            tableStructure.ColumnDic.Add(ColumnInfo.CDecimalPlaces.Name, new ColumnStructure() { ColumnName = ColumnInfo.CDecimalPlaces.Name, ColumnType = ColumnInfo.CDecimalPlaces.DBStructureType, IsNullValue = true });
            // Flags are stored as numbers and the readers treat any value above zero as true, so
            // this "0" default reads back as false.
            tableStructure.ColumnDic.Add(ColumnInfo.CIsPrimary.Name, new ColumnStructure() { ColumnName = ColumnInfo.CIsPrimary.Name, ColumnType = ColumnInfo.CIsPrimary.DBStructureType, DefaultValue = "0" });
            tableStructure.ColumnDic.Add(ColumnInfo.CIsFeature.Name, new ColumnStructure() { ColumnName = ColumnInfo.CIsFeature.Name, ColumnType = ColumnInfo.CIsFeature.DBStructureType, DefaultValue = "0" });
            tableStructure.ColumnDic.Add(ColumnInfo.CSourceObject.Name, new ColumnStructure() { ColumnName = ColumnInfo.CSourceObject.Name, ColumnType = ColumnInfo.CSourceObject.DBStructureType, IsNullValue = true });
            tableStructure.ColumnDic.Add(ColumnInfo.CSourceImageChannel.Name, new ColumnStructure() { ColumnName = ColumnInfo.CSourceImageChannel.Name, ColumnType = ColumnInfo.CSourceImageChannel.DBStructureType, IsNullValue = true });
            tableStructure.ColumnDic.Add(ColumnInfo.CFeatureType.Name, new ColumnStructure() { ColumnName = ColumnInfo.CFeatureType.Name, ColumnType = ColumnInfo.CFeatureType.DBStructureType, IsNullValue = true });
            tableStructure.ColumnDic.Add(ColumnInfo.CTargetChannel.Name, new ColumnStructure() { ColumnName = ColumnInfo.CTargetChannel.Name, ColumnType = ColumnInfo.CTargetChannel.DBStructureType, IsNullValue = true });
            // Unlike IsPrimary and IsFeature, IsStatistics gets no default, so an omitted value
            // stays NULL and reads back as an unset field.
            tableStructure.ColumnDic.Add(ColumnInfo.CIsStatistics.Name, new ColumnStructure() { ColumnName = ColumnInfo.CIsStatistics.Name, ColumnType = ColumnInfo.CIsStatistics.DBStructureType, IsNullValue = true });
            // Stores the enum name text, or NULL for a non-statistics column.
            tableStructure.ColumnDic.Add(ColumnInfo.CGroupFunction.Name, new ColumnStructure() { ColumnName = ColumnInfo.CGroupFunction.Name, ColumnType = ColumnInfo.CGroupFunction.DBStructureType, IsNullValue = true });
            tableStructure.ColumnDic.Add(ColumnInfo.CSTATargetTableID.Name, new ColumnStructure() { ColumnName = ColumnInfo.CSTATargetTableID.Name, ColumnType = ColumnInfo.CSTATargetTableID.DBStructureType, IsNullValue = true });
            tableStructure.ColumnDic.Add(ColumnInfo.CSTATargetColumnID.Name, new ColumnStructure() { ColumnName = ColumnInfo.CSTATargetColumnID.Name, ColumnType = ColumnInfo.CSTATargetColumnID.DBStructureType, IsNullValue = true });
            // No default: GetColumnValue writes DataFlags for every entry and the readers cast it
            // without a DBNull check.
            tableStructure.ColumnDic.Add(ColumnInfo.CDataFlags.Name, new ColumnStructure() { ColumnName = ColumnInfo.CDataFlags.Name, ColumnType = ColumnInfo.CDataFlags.DBStructureType });
            // Default "0" matches the property's fallback, so an omitted SortNumber reads back as
            // 0 either way.
            tableStructure.ColumnDic.Add(ColumnInfo.CSortNumber.Name, new ColumnStructure() { ColumnName = ColumnInfo.CSortNumber.Name, ColumnType = ColumnInfo.CSortNumber.DBStructureType, DefaultValue = "0" });
            // Default "" lets Description be read with a plain string cast, since an omitted
            // description is stored as empty text.
            tableStructure.ColumnDic.Add(ColumnInfo.CDescription.Name, new ColumnStructure() { ColumnName = ColumnInfo.CDescription.Name, ColumnType = ColumnInfo.CDescription.DBStructureType, DefaultValue = "" });
            // Indexes TableID, the value used to fetch all column entries of one table.
            tableStructure.IndexList.Add(new IndexStructure("Index_ColumnInfo_TableID", ColumnInfo.CTableID.Name));
            return tableStructure;
        }

        /// <summary>
        /// ColumnsテーブルのデータとしてのTableInfo情報を返す
        /// </summary>
        /// <returns></returns>
        internal static TableInfo GetTableInfo()
        {
            // Describes this metadata table as a row of the table list, using the fixed ID 3 and
            // its own name for name, caption and source.
            TableInfo tableInfo = new TableInfo()
            {
                ID = Table_ID,
                Name = ColumnInfo.Table_Name,
                Caption = ColumnInfo.Table_Name,
                SourceName = ColumnInfo.Table_Name,
                Version = ColumnInfo.Table_Version,
                OriginalType = EOriginalTableType.ColumnInfo,
                Type = ETableType.InfoTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false
            };

            // Statistics flags are both set false, so no statistics are calculated for this table.
            return tableInfo;
        }

        /// <summary>
        /// ColumnsテーブルのデータとしてのColumnInfo情報を返す
        /// </summary>
        /// <returns></returns>
        internal static List<ColumnInfo> GetColumnsInfo()
        {
            // Returns 20 entries, one per ColumnDefine and in the same order as GetTableStructure,
            // all flagged Fixed and all with TableID 3. ID stays 0, so writing them lets the
            // database assign IDs. The readers also use this list as the set of column names to
            // look up.
            List<ColumnInfo> columnInfoList = new List<ColumnInfo>()
            {
                new ColumnInfo() { TableID=Table_ID, Name=CID.Name, Caption=CID.Caption, Type=CID.DataType, IsPrimary=true, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CTableID.Name, Caption=CTableID.Caption, Type=CTableID.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CName.Name, Caption=CName.Caption, Type=CName.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CCaption.Name, Caption=CCaption.Caption, Type=CCaption.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CType.Name, Caption=CType.Caption, Type=CType.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CUnit.Name, Caption=CUnit.Caption, Type=CUnit.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CDecimalPlaces.Name, Caption=CDecimalPlaces.Caption, Type=CDecimalPlaces.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CIsPrimary.Name, Caption=CIsPrimary.Caption, Type=CIsPrimary.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CIsFeature.Name, Caption=CIsFeature.Caption, Type=CIsFeature.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CSourceObject.Name, Caption=CSourceObject.Caption, Type=CSourceObject.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CSourceImageChannel.Name, Caption=CSourceImageChannel.Caption, Type=CSourceImageChannel.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CFeatureType.Name, Caption=CFeatureType.Caption, Type=CFeatureType.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CTargetChannel.Name, Caption=CTargetChannel.Caption, Type=CTargetChannel.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CIsStatistics.Name, Caption=CIsStatistics.Caption, Type=CIsStatistics.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CGroupFunction.Name, Caption=CGroupFunction.Caption, Type=CGroupFunction.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CSTATargetTableID.Name, Caption=CSTATargetTableID.Caption, Type=CSTATargetTableID.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CSTATargetColumnID.Name, Caption=CSTATargetColumnID.Caption, Type=CSTATargetColumnID.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CDataFlags.Name, Caption=CDataFlags.Caption, Type=CDataFlags.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CSortNumber.Name, Caption=CSortNumber.Caption, Type=CSortNumber.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
                new ColumnInfo() { TableID=Table_ID, Name=CDescription.Name, Caption=CDescription.Caption, Type=CDescription.DataType, IsPrimary=false, IsFeature=false, DataFlags=EDataFlags.Fixed },
            };
            // Only the ID entry has IsPrimary true, matching the single primary key in
            // GetTableStructure.
            return columnInfoList;
        }


        /// <summary>
        /// A null table gives an empty list rather than null, so callers can iterate the result
        /// directly.
        /// </summary>
        internal static List<ColumnInfo> GetInstance(DataTable table)
        {
            List<ColumnInfo> columnInfoList = new List<ColumnInfo>();
            if (table == null)
                return columnInfoList;
            foreach (DataRow row in table.Rows)
            {
                ColumnInfo columnInfo = ColumnInfo.GetInstance(row);
                // GetInstance(row) returns null only for a null row, so in practice every row of
                // the table is added.
                if (columnInfo != null)
                {
                    columnInfoList.Add(columnInfo);
                }
            }
            return columnInfoList;
        }

        /// <summary>
        /// Reads one row. Integer columns are unboxed as long and then narrowed, so the provider
        /// must return Int64 values for them.
        /// </summary>
        internal static ColumnInfo GetInstance(DataRow row)
        {
            if (row == null)
                return null;

            // The required columns are cast directly; a DBNull in any of them makes the cast throw
            // InvalidCastException.
            ColumnInfo columnInfo = new ColumnInfo
            {
                ID = (int)(long)row[ColumnInfo.CID.Name],
                TableID = (int)(long)row[ColumnInfo.CTableID.Name],
                Name = (String)row[ColumnInfo.CName.Name],
                Caption = (String)row[ColumnInfo.CCaption.Name],
                Type = System.Type.GetType((String)row[ColumnInfo.CType.Name]),
                IsPrimary = ((decimal)row[ColumnInfo.CIsPrimary.Name] > decimal.Zero) ? true : false,
                IsFeature = ((decimal)row[ColumnInfo.CIsFeature.Name] > decimal.Zero) ? true : false,
                DataFlags = (EDataFlags)Enum.ToObject(ColumnInfo.CDataFlags.DataType, (long)row[ColumnInfo.CDataFlags.Name]),
                SortNumber = (int)(long)row[ColumnInfo.CSortNumber.Name],
                Description = (String)row[ColumnInfo.CDescription.Name]
            };

            // The optional columns below are written to fields, not properties, so DBNull leaves
            // them null and the IsStatistics/GroupFunction coupling is not applied.
            if (!(row[ColumnInfo.CUnit.Name] is System.DBNull))
            {
                columnInfo.unit = (String)row[ColumnInfo.CUnit.Name];
            }
            if (!(row[ColumnInfo.CDecimalPlaces.Name] is System.DBNull))
            {
                // Stored as an integer, so it is read as long and narrowed to int, like the other
                // integer columns.
                columnInfo.decimalPlaces = (int)(long)row[ColumnInfo.CDecimalPlaces.Name];
            }
            if (!(row[ColumnInfo.CSourceObject.Name] is System.DBNull))
            {
                columnInfo.sourceObject = (String)row[ColumnInfo.CSourceObject.Name];
            }
            if (!(row[ColumnInfo.CSourceImageChannel.Name] is System.DBNull))
            {
                columnInfo.sourceImageChannel = (int)(long)row[ColumnInfo.CSourceImageChannel.Name];
            }
            if (!(row[ColumnInfo.CFeatureType.Name] is System.DBNull))
            {
                columnInfo.featureType = (String)row[ColumnInfo.CFeatureType.Name];
            }
            if (!(row[ColumnInfo.CTargetChannel.Name] is System.DBNull))
            {
                columnInfo.targetChannel = (int)(long)row[ColumnInfo.CTargetChannel.Name];
            }
            if (!(row[ColumnInfo.CIsStatistics.Name] is System.DBNull))
            {
                // Same decimal-above-zero rule as IsPrimary; a non-null stored value gives true or
                // false, never null.
                columnInfo.isStatistics = ((decimal)row[ColumnInfo.CIsStatistics.Name] > decimal.Zero) ? true : false;
            }
            if (!(row[ColumnInfo.CGroupFunction.Name] is System.DBNull))
            {
                // Parses the enum name written by GetColumnValue; a name that is not a
                // GroupFunctionType member makes Enum.Parse throw ArgumentException.
                columnInfo.groupFunction = (GroupFunctionType)Enum.Parse(ColumnInfo.CGroupFunction.DataType, (String)row[ColumnInfo.CGroupFunction.Name]);
            }
            if (!(row[ColumnInfo.CSTATargetTableID.Name] is System.DBNull))
            {
                // Read as long and narrowed to int; DBNull leaves the field null.
                columnInfo.staTargetTableID = (int)(long)row[ColumnInfo.CSTATargetTableID.Name];
            }
            if (!(row[ColumnInfo.CSTATargetColumnID.Name] is System.DBNull))
            {
                columnInfo.staTargetColumnID = (int)(long)row[ColumnInfo.CSTATargetColumnID.Name];
            }
            return columnInfo;
        }

        /// <summary>
        /// Streams rows from a reader. The name-to-ordinal map is built once from GetColumnsInfo
        /// and reused for every row.
        /// </summary>
        internal static List<ColumnInfo> GetInstance(System.Data.Common.DbDataReader reader)
        {
            List<ColumnInfo> columnInfoList = new List<ColumnInfo>();
            if (reader == null)
                return columnInfoList;

            // The map's entry count sets the size of each values array, and GetValues fills only
            // that many leading fields, so the 20 expected columns must occupy the first 20
            // ordinals of the result set.
            Dictionary<String, int> columnToIndexDic = ColumnInfo.GetColumnToIndexDic(reader, ColumnInfo.GetColumnsInfo());
            while (reader.Read())
            {
                // A new array for each row, because each ColumnInfo is built from its own array.
                Object[] values = new Object[columnToIndexDic.Count];
                // Reads every field of the current row in one call instead of fetching each value
                // by name.
                reader.GetValues(values);
                ColumnInfo columnInfo = ColumnInfo.GetInstance(values, columnToIndexDic);
                if (columnInfo != null)
                {
                    columnInfoList.Add(columnInfo);
                }
            }
            return columnInfoList;
        }


        /// <summary>
        /// Builds one entry from positional values. Each expected name must be a key of the map, or
        /// the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        internal static ColumnInfo GetInstance(Object[] values, Dictionary<String, int> columnToIndexDic)
        {
            if (values == null)
                return null;

            // The required fields use the same casts as the DataRow overload: integers as long,
            // flags as decimal compared with zero.
            ColumnInfo columnInfo = new ColumnInfo
            {
                ID = (int)(long)values[columnToIndexDic[ColumnInfo.CID.Name]],
                TableID = (int)(long)values[columnToIndexDic[ColumnInfo.CTableID.Name]],
                Name = (String)values[columnToIndexDic[ColumnInfo.CName.Name]],
                Caption = (String)values[columnToIndexDic[ColumnInfo.CCaption.Name]],
                Type = System.Type.GetType((String)values[columnToIndexDic[ColumnInfo.CType.Name]]),
                IsPrimary = ((decimal)values[columnToIndexDic[ColumnInfo.CIsPrimary.Name]] > decimal.Zero) ? true : false,
                IsFeature = ((decimal)values[columnToIndexDic[ColumnInfo.CIsFeature.Name]] > decimal.Zero) ? true : false,
                DataFlags = (EDataFlags)Enum.ToObject(ColumnInfo.CDataFlags.DataType, (long)values[columnToIndexDic[ColumnInfo.CDataFlags.Name]]),
                SortNumber = (int)(long)values[columnToIndexDic[ColumnInfo.CSortNumber.Name]],
                Description = (String)values[columnToIndexDic[ColumnInfo.CDescription.Name]]
            };

            // Optional values are checked for both DBNull and plain null, since the array may be
            // filled by means other than a data reader.
            var unitValue = values[columnToIndexDic[ColumnInfo.CUnit.Name]];
            if (!(unitValue is System.DBNull) && unitValue != null)
            {
                columnInfo.unit = (String)unitValue;
            }
            var decimalPlacesValue = values[columnToIndexDic[ColumnInfo.CDecimalPlaces.Name]];
            if (!(decimalPlacesValue is System.DBNull) && decimalPlacesValue != null)
            {
                // A non-null value must be a boxed long for this cast to succeed.
                columnInfo.decimalPlaces = (int)(long)decimalPlacesValue;
            }
            var sourceObjectValue = values[columnToIndexDic[ColumnInfo.CSourceObject.Name]];
            if (!(sourceObjectValue is System.DBNull) && sourceObjectValue != null)
            {
                columnInfo.sourceObject = (String)sourceObjectValue;
            }
            var sourceImageChannelValue = values[columnToIndexDic[ColumnInfo.CSourceImageChannel.Name]];
            if (!(sourceImageChannelValue is System.DBNull) && sourceImageChannelValue != null)
            {
                columnInfo.sourceImageChannel = (int)(long)sourceImageChannelValue;
            }
            var featureTypeValue = values[columnToIndexDic[ColumnInfo.CFeatureType.Name]];
            if (!(featureTypeValue is System.DBNull) && featureTypeValue != null)
            {
                columnInfo.featureType = (String)featureTypeValue;
            }
            var targetChannelValue = values[columnToIndexDic[ColumnInfo.CTargetChannel.Name]];
            if (!(targetChannelValue is System.DBNull) && targetChannelValue != null)
            {
                columnInfo.targetChannel = (int)(long)targetChannelValue;
            }
            var isStatisticsValue = values[columnToIndexDic[ColumnInfo.CIsStatistics.Name]];
            if (!(isStatisticsValue is System.DBNull) && isStatisticsValue != null)
            {
                // Same decimal-above-zero rule as the DataRow overload.
                columnInfo.isStatistics = ((decimal)isStatisticsValue > decimal.Zero) ? true : false;
            }
            var groupFunctionValue = values[columnToIndexDic[ColumnInfo.CGroupFunction.Name]];
            if (!(groupFunctionValue is System.DBNull) && groupFunctionValue != null)
            {
                // Same Enum.Parse of the stored name as the DataRow overload; an unknown name
                // throws.
                columnInfo.groupFunction = (GroupFunctionType)Enum.Parse(ColumnInfo.CGroupFunction.DataType, (String)groupFunctionValue);
            }
            var staTargetTableIDValue = values[columnToIndexDic[ColumnInfo.CSTATargetTableID.Name]];
            if (!(staTargetTableIDValue is System.DBNull) && staTargetTableIDValue != null)
            {
                // Assigns the nullable field directly, so a missing value stays null and is
                // omitted on the next write.
                columnInfo.staTargetTableID = (int)(long)staTargetTableIDValue;
            }
            var staTargetColumnIDValue = values[columnToIndexDic[ColumnInfo.CSTATargetColumnID.Name]];
            if (!(staTargetColumnIDValue is System.DBNull) && staTargetColumnIDValue != null)
            {
                columnInfo.staTargetColumnID = (int)(long)staTargetColumnIDValue;
            }
            return columnInfo;
        }

        /// <summary>
        /// カラムの値オブジェクトを返す
        /// </summary>
        /// <returns></returns>
        internal List<IColumnValue> GetColumnValue()
        {
            // Builds the column values for a write. Required columns are always included, and
            // optional ones only when their field is non-null, so an unset value is left to the
            // database default or NULL.
            List<IColumnValue> columnValueList = new List<IColumnValue>();
            // ID 0 means a new row, so ID is left out and the auto-increment column supplies it.
            if (ID > 0)
            {
                columnValueList.Add(CID.ToColumnValue(this.id));
            }
            columnValueList.Add(CTableID.ToColumnValue(this.tableID));
            columnValueList.Add(CName.ToColumnValue(this.name));
            columnValueList.Add(CCaption.ToColumnValue(this.caption));
            // Writes the type's FullName, which System.Type.GetType reads back; Type must not be
            // null here.
            columnValueList.Add(CType.ToColumnValue(this.type.FullName));
            // Flags are always written, matching the table structure where DataFlags has no
            // default.
            columnValueList.Add(CDataFlags.ToColumnValue(this.dataFlags));
            if (this.unit != null)
            {
                columnValueList.Add(CUnit.ToColumnValue(this.unit));
            }
            if (this.decimalPlaces != null)
            {
                columnValueList.Add(CDecimalPlaces.ToColumnValue(this.decimalPlaces));
            }
            // IsPrimary is included only when explicitly set; otherwise the column default "0"
            // applies on insert.
            if (this.isPrimary != null)
            {
                columnValueList.Add(CIsPrimary.ToColumnValue(this.isPrimary));
            }
            if (this.isFeature != null)
            {
                columnValueList.Add(CIsFeature.ToColumnValue(this.isFeature));
            }
            if (this.sourceObject != null)
            {
                columnValueList.Add(CSourceObject.ToColumnValue(this.sourceObject));
            }
            if (this.sourceImageChannel != null)
            {
                columnValueList.Add(CSourceImageChannel.ToColumnValue(this.sourceImageChannel));
            }
            if (this.featureType != null)
            {
                columnValueList.Add(CFeatureType.ToColumnValue(this.featureType));
            }
            if (this.targetChannel != null)
            {
                columnValueList.Add(CTargetChannel.ToColumnValue(this.targetChannel));
            }
            // After GroupFunction has been assigned through its property, isStatistics is never
            // null, so this value is written even when it is false.
            if (this.isStatistics != null)
            {
                columnValueList.Add(CIsStatistics.ToColumnValue(this.isStatistics));
            }
            if (this.groupFunction != null)
            {
                // Writes the enum member name, the form the readers pass to Enum.Parse.
                columnValueList.Add(CGroupFunction.ToColumnValue(this.groupFunction.ToString()));
            }
            if (this.staTargetTableID != null)
            {
                columnValueList.Add(CSTATargetTableID.ToColumnValue(this.staTargetTableID));
            }
            if (this.staTargetColumnID != null)
            {
                columnValueList.Add(CSTATargetColumnID.ToColumnValue(this.staTargetColumnID));
            }
            // Omitted when unset, letting the "0" default apply, which equals the property
            // fallback.
            if (this.sortNumber != null)
            {
                columnValueList.Add(CSortNumber.ToColumnValue(this.sortNumber));
            }
            // Omitted when null; the "" default then applies on insert.
            if (this.description != null)
            {
                columnValueList.Add(CDescription.ToColumnValue(this.description));
            }
            return columnValueList;
        }


        /// <summary>
        /// カラム番号⇔ColumnInfo対応表を返す．
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnInfoList"></param>
        /// <returns></returns>
        public static Dictionary<int, ColumnInfo> GetIndexToColumnDic(System.Data.Common.DbDataReader reader, List<ColumnInfo> columnInfoList)
        {
            // Maps result-set ordinal to its ColumnInfo, so callers can find the column definition
            // for each field position. Two entries with the same name map to the same ordinal, and
            // Dictionary.Add then throws ArgumentException.
            Dictionary<int, ColumnInfo> indexToColumnDic = new Dictionary<int, ColumnInfo>();
            foreach (ColumnInfo columnInfo in columnInfoList)
            {
                int index = reader.GetOrdinal(columnInfo.Name);
                // Only non-negative ordinals are added.
                if (index > -1)
                {
                    indexToColumnDic.Add(index, columnInfo);
                }
            }
            return indexToColumnDic;
        }

        /// <summary>
        /// カラム名⇔カラム番号対応表を返す．
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnInfoList"></param>
        /// <returns></returns>
        public static Dictionary<String, int> GetColumnToIndexDic(System.Data.Common.DbDataReader reader, List<ColumnInfo> columnInfoList)
        {
            // Inverse of GetIndexToColumnDic, keyed by column name. Used by GetInstance(reader)
            // with the list from GetColumnsInfo; a repeated name in the list makes Dictionary.Add
            // throw ArgumentException.
            Dictionary<String, int> columnToIndexDic = new Dictionary<String, int>();
            foreach (ColumnInfo columnInfo in columnInfoList)
            {
                int index = reader.GetOrdinal(columnInfo.Name);
                if (index > -1)
                {
                    // Keys use the backing field, which holds the same string that GetOrdinal was
                    // given through the Name property.
                    columnToIndexDic.Add(columnInfo.name, index);
                }
            }
            return columnToIndexDic;
        }

        /// <summary>
        /// 文字列を返す．
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Lists each readable public instance property as "Name=value, ", in the order
            // reflection returns them, and ends with the full type name. A null value prints as
            // nothing after "=", e.g. "Unit=, ".
            System.Type type = GetType();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (System.Reflection.PropertyInfo propertyInfo in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (propertyInfo.CanRead)
                {
                    // The null-conditional call keeps a null property value from throwing during
                    // the ToString call.
                    stringBuilder.Append(propertyInfo.Name + "=" + propertyInfo.GetValue(this)?.ToString() + ", ");
                }
            }
            stringBuilder.Append(type.FullName);
            return stringBuilder.ToString();
        }
        #endregion
    }
}
