/*
 * Describes each table of the analysis database as one row of a catalog table called "TableInfo",
 * which is registered as table 2 and lists itself. GetTableStructure and GetColumnsInfo define
 * that catalog's schema and column entries, and GetColumnValue turns an instance into column
 * values for writing. The GetInstance overloads read entries back from a DataTable, a single
 * DataRow, or a DbDataReader through a column-to-index map. Equality and hashing use only ID and
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    public class TableInfo : IEquatable<TableInfo>
    {
        /// <summary>
        /// Column names come from the properties through nameof, so renaming a property renames its
        /// database column. The third type argument gives the stored form: OriginalType is written
        /// as its enum name string and Type as its integer value, matching GetColumnValue.
        /// </summary>
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ID), typeof(int));
        internal static readonly ColumnDefine CName = new ColumnDefine(nameof(Name), typeof(string));
        internal static readonly ColumnDefine CSourceName = new ColumnDefine(nameof(SourceName), typeof(string));
        internal static readonly ColumnDefine CCaption = new ColumnDefine(nameof(Caption), typeof(string));
        internal static readonly ColumnDefine COriginalType = new ColumnDefine(nameof(OriginalType), typeof(EOriginalTableType), typeof(string));
        internal static readonly ColumnDefine CVersion = new ColumnDefine(nameof(Version), typeof(string));
        internal static readonly ColumnDefine CType = new ColumnDefine(nameof(Type), typeof(ETableType), typeof(int));
        internal static readonly ColumnDefine CCalcStatisticsWT = new ColumnDefine(nameof(CalcStatisticsWT), typeof(bool));
        internal static readonly ColumnDefine CCalcStatisticsW = new ColumnDefine(nameof(CalcStatisticsW), typeof(bool));
        internal static readonly ColumnDefine CDescription = new ColumnDefine(nameof(Description), typeof(string));

        private int id;
        private string name;
        private string sourceName;
        private string caption;
        private EOriginalTableType originalType;
        private string version;
        private ETableType type;
        /// <summary>
        /// Nullable so that GetColumnValue can leave an unset flag out of the written values.
        /// GetTableStructure gives both flag columns a default of "0".
        /// </summary>
        private bool? calcStatisticsWT;
        private bool? calcStatisticsW;
        private string description;

        public int ID { get => id; set => id = value; }
        public string Name { get => name; set => name = value; }
        public string SourceName { get => sourceName; set => sourceName = value; }
        public string Caption { get => caption; set => caption = value; }
        public EOriginalTableType OriginalType { get => originalType; set => originalType = value; }
        public string Version { get => version; set => version = value; }
        public ETableType Type { get => type; set => type = value; }
        public bool? CalcStatisticsWT { get => calcStatisticsWT; set => calcStatisticsWT = value; }
        public bool? CalcStatisticsW { get => calcStatisticsW; set => calcStatisticsW = value; }
        public string Description { get => description; set => description = value; }


        // info table の情報
        public const string Table_Name = "TableInfo";
        internal const string Table_Version = "1.0";
        /// <summary>
        /// Table ID 2 for this catalog table; DBInfo uses 1.
        /// </summary>
        internal const int Table_ID = 2;

        /// <summary>
        /// Schema of the catalog table. ID is an auto-increment primary key and is added to both
        /// PrimaryKeyList and ColumnDic. The two statistics flags default to "0" and Description
        /// defaults to an empty string, which covers the values GetColumnValue may leave out.
        /// </summary>
        internal static TableStructure GetTableStructure()
        {
            TableStructure ts = new TableStructure()
            {
                TableName = Table_Name,
            };
            ColumnStructure csID = new ColumnStructure()
            {
                ColumnName = CID.Name,
                ColumnType = CID.DBStructureType,
                IsAutoIncrement = true,
                IsIdentity = true,
                IsNullValue = false,
                IsPrimaryKey = true,
            };
            ts.PrimaryKeyList.Add(csID);
            ts.ColumnDic.Add(CID.Name, csID);
            ts.ColumnDic.Add(CName.Name, new ColumnStructure()
            {
                ColumnName = CName.Name,
                ColumnType = CName.DBStructureType,
            });
            ts.ColumnDic.Add(CSourceName.Name, new ColumnStructure()
            {
                ColumnName = CSourceName.Name,
                ColumnType = CSourceName.DBStructureType,
            });
            ts.ColumnDic.Add(CCaption.Name, new ColumnStructure()
            {
                ColumnName = CCaption.Name,
                ColumnType = CCaption.DBStructureType,
            });
            ts.ColumnDic.Add(COriginalType.Name, new ColumnStructure()
            {
                ColumnName = COriginalType.Name,
                ColumnType = COriginalType.DBStructureType,
            });
            ts.ColumnDic.Add(CVersion.Name, new ColumnStructure()
            {
                ColumnName = CVersion.Name,
                ColumnType = CVersion.DBStructureType,
            });
            ts.ColumnDic.Add(CType.Name, new ColumnStructure()
            {
                ColumnName = CType.Name,
                ColumnType = CType.DBStructureType,
            });
            ts.ColumnDic.Add(CCalcStatisticsWT.Name, new ColumnStructure()
            {
                ColumnName = CCalcStatisticsWT.Name,
                ColumnType = CCalcStatisticsWT.DBStructureType,
                DefaultValue = "0"
            });
            ts.ColumnDic.Add(CCalcStatisticsW.Name, new ColumnStructure()
            {
                ColumnName = CCalcStatisticsW.Name,
                ColumnType = CCalcStatisticsW.DBStructureType,
                DefaultValue = "0"
            });
            ts.ColumnDic.Add(CDescription.Name, new ColumnStructure()
            {
                ColumnName = CDescription.Name,
                ColumnType = CDescription.DBStructureType,
                DefaultValue = ""
            });
            return ts;
        }
        /// <summary>
        /// Builds the values to write for this entry. The name, caption, version and both type
        /// columns are always included, while ID, the two flags and Description are included only
        /// when set.
        /// </summary>
        internal List<IColumnValue> GetColumnValue()
        {
            List<IColumnValue> values = new List<IColumnValue>();
            // An ID of 0 or less is left out so that the auto-increment ID column can supply one;
            // a positive ID is written as given.
            if (ID>0)
            {

                values.Add(CID.ToColumnValue(id));
            }
            values.Add(CName.ToColumnValue(name));
            values.Add(CSourceName.ToColumnValue(sourceName));
            values.Add(CCaption.ToColumnValue(caption));
            // Stored by enum name, so EOriginalTableType.TableInfo becomes "TableInfo". The
            // readers parse it back with Enum.Parse, so renaming an enum member makes rows already
            // stored unreadable.
            values.Add(COriginalType.ToColumnValue(originalType.ToString()));
            values.Add(CVersion.ToColumnValue(version));
            // Stored as the underlying integer and rebuilt with Enum.ToObject, so renumbering
            // ETableType members changes what stored rows mean.
            values.Add(CType.ToColumnValue((int)type));
            if (calcStatisticsWT != null)
            {
                values.Add(CCalcStatisticsWT.ToColumnValue(calcStatisticsWT));
            }
            if (calcStatisticsW != null)
            {
                values.Add(CCalcStatisticsW.ToColumnValue(calcStatisticsW));
            }
            // A null Description is left out, so the column falls back to its empty-string
            // default.
            if (Description != null)
            {
                values.Add(CDescription.ToColumnValue(description));
            }
            return values;
        }

        /// <summary>
        /// Column catalog entries, all under table ID 2 and marked Fixed; only ID is flagged as
        /// primary. GetInstance(DbDataReader) also passes this list to
        /// ColumnInfo.GetColumnToIndexDic to find the columns in a result set.
        /// </summary>
        internal static List<ColumnInfo> GetColumnsInfo()
        {
            return new List<ColumnInfo>()
            {
                new ColumnInfo() { TableID = Table_ID, Name = CID.Name, Caption=CID.Caption, Type=CID.DataType,
                    IsPrimary=true, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CName.Name, Caption=CName.Caption, Type=CName.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CSourceName.Name, Caption=CSourceName.Caption, Type=CSourceName.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CCaption.Name, Caption=CCaption.Caption, Type=CCaption.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = COriginalType.Name, Caption=COriginalType.Caption, Type=COriginalType.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CVersion.Name, Caption=CVersion.Caption, Type=CVersion.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CType.Name, Caption=CType.Caption, Type=CType.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CCalcStatisticsWT.Name, Caption=CCalcStatisticsWT.Caption,
                    Type=CCalcStatisticsWT.DataType, IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CCalcStatisticsW.Name, Caption=CCalcStatisticsW.Caption,
                    Type=CCalcStatisticsW.DataType, IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CDescription.Name, Caption=CDescription.Caption,
                    Type=CDescription.DataType, IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
            };
        }
        /// <summary>
        /// The catalog's own entry, with ID 2, the InfoTable type and both statistics flags off.
        /// </summary>
        internal static TableInfo GetTableInfo()
        {
            return new TableInfo()
            {
                ID = Table_ID,
                Name = Table_Name,
                SourceName = Table_Name,
                Caption = Table_Name,
                Version = Table_Version,
                OriginalType = EOriginalTableType.TableInfo,
                Type = ETableType.InfoTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false,
            };
        }
        /// <summary>
        /// Converts every row of a DataTable. A null table gives an empty list, not null.
        /// </summary>
        internal static List<TableInfo> GetInstance(DataTable table)
        {
            List<TableInfo> list = new List<TableInfo>();
            if (table == null)
            {
                return list;
            }
            foreach (DataRow row in table.Rows)
            {
                var wc = GetInstance(row);
                if (wc != null)
                {
                    list.Add(wc);
                }
            }
            return list;
        }
        /// <summary>
        /// Maps one DataRow to a TableInfo. The casts expect the provider's boxed types: integer
        /// columns arrive as long (ID is then narrowed to int) and the two flags arrive as decimal,
        /// where any value above 0 reads as true. A cell of any other boxed type throws
        /// InvalidCastException.
        /// </summary>
        internal static TableInfo GetInstance(DataRow row)
        {
            if (row == null)
            {
                return null;
            }
            TableInfo info = new TableInfo();
            info.ID = (int)(long)row[CID.Name];
            info.Name = (string)row[CName.Name];
            info.SourceName = (string)row[CSourceName.Name];
            info.Caption = (string)row[CCaption.Name];
            info.OriginalType = (EOriginalTableType)Enum.Parse(COriginalType.DataType, (string)row[COriginalType.Name]);
            info.Version = (string)row[CVersion.Name];
            info.Type = (ETableType)Enum.ToObject(CType.DataType, (long)row[CType.Name]);
            info.CalcStatisticsWT = ((decimal)row[CCalcStatisticsWT.Name]) > 0 ? true : false;
            info.CalcStatisticsW = ((decimal)row[CCalcStatisticsW.Name]) > 0 ? true : false;
            info.Description = (string)row[CDescription.Name];

            return info;
        }

        /// <summary>
        /// Reads rows from an open reader, and a null reader gives an empty list. Column positions
        /// are worked out once, before the loop, from the reader and GetColumnsInfo.
        /// </summary>
        internal static List<TableInfo> GetInstance(DbDataReader reader)
        {
            List<TableInfo> list = new List<TableInfo>();
            if (reader == null)
            {
                return list;
            }
            Dictionary<string, int> columnToIndexDic = ColumnInfo.GetColumnToIndexDic(reader, GetColumnsInfo());
            while (reader.Read())
            {
                // Each row gets a new array sized by the number of mapped columns, and GetValues
                // copies at most that many leading columns into it.
                object[] values = new object[columnToIndexDic.Count];
                reader.GetValues(values);
                var wc = GetInstance(values, columnToIndexDic);
                if (wc != null)
                {
                    list.Add(wc);
                }
            }
            return list;
        }
        /// <summary>
        /// Does the same conversion and uses the same boxed-type expectations as the DataRow
        /// overload, but finds each column through columnToIndexDic. A column name missing from the
        /// dictionary throws KeyNotFoundException.
        /// </summary>
        internal static TableInfo GetInstance(object[] values, Dictionary<string, int> columnToIndexDic)
        {
            if (values == null)
            {
                return null;
            }
            TableInfo info = new TableInfo();
            info.ID = (int)(long)values[columnToIndexDic[CID.Name]];
            info.Name = (string)values[columnToIndexDic[CName.Name]];
            info.SourceName = (string)values[columnToIndexDic[CSourceName.Name]];
            info.Caption = (string)values[columnToIndexDic[CCaption.Name]];
            info.OriginalType = (EOriginalTableType)Enum.Parse(COriginalType.DataType, (string)values[columnToIndexDic[COriginalType.Name]]);
            info.Version = (string)values[columnToIndexDic[CVersion.Name]];
            info.Type = (ETableType)Enum.ToObject(CType.DataType, (long)values[columnToIndexDic[CType.Name]]);
            info.CalcStatisticsWT = ((decimal)values[columnToIndexDic[CCalcStatisticsWT.Name]]) > 0 ? true : false;
            info.CalcStatisticsW = ((decimal)values[columnToIndexDic[CCalcStatisticsW.Name]]) > 0 ? true : false;
            info.Description = (string)values[columnToIndexDic[CDescription.Name]];

            return info;
        }

        /// <summary>
        /// Hashes ID and name XOR-ed together, matching Equals, with a null name hashed as the
        /// empty string. Two entries with ID 2 and name "TableInfo" therefore hash alike, whatever
        /// their other fields hold.
        /// </summary>
        public override int GetHashCode()
        {
            // ID と Nameが等しければ、オブジェクトは等しい。
            var h1 = ID.GetHashCode();
            var h2 = (name != null) ? name.GetHashCode() : "".GetHashCode();
            return h1 ^ h2; // Exclusive-ORを返す    
        }
        public override bool Equals(object obj)
        {
            return obj is TableInfo && Equals((TableInfo)obj);
        }
        /// <summary>
        /// Compares only id and name, so entries that differ only in caption, version, flags or
        /// description count as equal, for example in a HashSet or in Distinct.
        /// </summary>
        public bool Equals(TableInfo other)
        {
            return (id == other.id) && (name == other.name);
        }

        /// <summary>
        /// Writes each public readable instance property as Name=value followed by a comma, then
        /// the full type name, giving for example "ID=2, Name=TableInfo, ...,
        /// Welbetor.LS.ICM.Analysis.DBManager.TableInfo". A null value prints as nothing after the
        /// equals sign. The property order comes from reflection, which does not guarantee
        /// declaration order.
        /// </summary>
        public override string ToString()
        {
            var type = GetType();
            var sb = new StringBuilder();
            foreach (var pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (pi.CanRead)
                {
                    sb.Append(pi.Name + "=" + pi.GetValue(this)?.ToString() + ", ");
                }
            }
            sb.Append(type.FullName);
            return sb.ToString();
        }
    }

}
