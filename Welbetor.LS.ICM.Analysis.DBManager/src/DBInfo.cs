/*
 * Keeps metadata about an analysis database as name/type/value rows in a key-value table called
 * "DBInfo", registered as table 1. GetTableStructure gives the schema, and GetColumnsInfo and
 * GetTableInfo give the catalog entries that describe this table. GetDBInsertValue turns the set
 * properties into parallel column arrays for writing. GetInstance reads the rows back by sending
 * each stored value through reflection to a private setter whose name matches the row's Name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    public class DBInfo
    {
        /// <summary>
        /// Column definitions shared by the schema, the catalog entries and GetDBInsertValue, so
        /// renaming one here renames the column in all three. CType is given a string type next to
        /// System.Type because GetDBInsertValue fills that column with type full names.
        /// </summary>
        internal static readonly ColumnDefine CID = new ColumnDefine("ID", typeof(int));
        internal static readonly ColumnDefine CName = new ColumnDefine("Name", typeof(string));
        internal static readonly ColumnDefine CType = new ColumnDefine(nameof(Type), typeof(Type), typeof(string));
        internal static readonly ColumnDefine CValue = new ColumnDefine("Value", typeof(string));

        public const string FeatureDBVersion = "2";

        private string dbVersion;
        private string softwareVersion;

        private DateTimeOffset beginAnalysisTime;
        private DateTimeOffset endAnalysisTime;
        private string analysisUser;
        private string protocolName;

        public string DBVersion { get => dbVersion; set => dbVersion = value; }

        /// <summary>
        /// Write-only private counterparts of the public properties. GetInstance finds them by
        /// reflection as the stored Name plus "DB", so every property that GetDBInsertValue writes
        /// with nameof needs a setter with exactly that name, or reading it back fails.
        /// </summary>
        private string DBVersionDB { set => DBVersion = value; }
        public string SoftwareVersion { get => softwareVersion; set => softwareVersion = value; }
        private string SoftwareVersionDB { set => SoftwareVersion = value; }
        public DateTimeOffset BeginAnalysisTime { get => beginAnalysisTime; set => beginAnalysisTime = value; }
        /// <summary>
        /// Dates come back as strings and are parsed with DateTimeOffset.Parse, which reads them
        /// using the current culture's formats.
        /// </summary>
        private string BeginAnalysisTimeDB { set => BeginAnalysisTime = DateTimeOffset.Parse(value); }
        public DateTimeOffset EndAnalysisTime { get => endAnalysisTime; set => endAnalysisTime = value; }
        private string EndAnalysisTimeDB { set => EndAnalysisTime = DateTimeOffset.Parse(value); }
        public string AnalysisUser { get => analysisUser; set => analysisUser = value; }
        private string AnalysisUserDB { set => AnalysisUser = value; }
        public string ProtocolName { get => protocolName; set => protocolName = value; }
        private string ProtocolNameDB { set => ProtocolName = value; }


        // info table の情報
        public const string Table_Name = "DBInfo";
        /// <summary>
        /// Table ID 1 links the catalog row from GetTableInfo to the column rows from
        /// GetColumnsInfo.
        /// </summary>
        internal const string Table_Version = "1.0";
        internal const int Table_ID = 1;

        /// <summary>
        /// Builds the schema. ID is an auto-increment, non-null primary key and is added to both
        /// PrimaryKeyList and ColumnDic. The other three columns carry only their ColumnDefine
        /// storage type.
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
            ts.ColumnDic.Add(CType.Name, new ColumnStructure()
            {
                ColumnName = CType.Name,
                ColumnType = CType.DBStructureType,
            });
            ts.ColumnDic.Add(CValue.Name, new ColumnStructure()
            {
                ColumnName = CValue.Name,
                ColumnType = CValue.DBStructureType,
            });
            return ts;
        }


        /// <summary>
        /// Returns four parallel arrays keyed by column name, where index i of every array forms
        /// one row. Each property has a fixed ID from 1 to 6, and a null string property is left
        /// out, so IDs can skip. For example, with SoftwareVersion and AnalysisUser null, the
        /// arrays hold four rows with IDs 1, 3, 4 and 6.
        /// </summary>
        internal Dictionary<string, Array> GetDBInsertValue()
        {
            List<int> idValues = new List<int>();
            List<string> nameValues = new List<string>();
            List<string> typeValues = new List<string>();
            // Typed as object rather than string because the date rows add their DateTimeOffset
            // values without converting them.
            List<object> valueValues = new List<object>();
            // Full type names such as System.String and System.DateTimeOffset go into the Type
            // column.
            var stringType = typeof(string).FullName;
            var datetimeType = typeof(DateTimeOffset).FullName;

            if (DBVersion != null)
            {
                idValues.Add(1);
                nameValues.Add(nameof(DBVersion));
                typeValues.Add(stringType);
                valueValues.Add(DBVersion);
            }
            if (SoftwareVersion != null)
            {
                idValues.Add(2);
                nameValues.Add(nameof(SoftwareVersion));
                typeValues.Add(stringType);
                valueValues.Add(SoftwareVersion);
            }
            if (BeginAnalysisTime != null)
            {
                idValues.Add(3);
                nameValues.Add(nameof(BeginAnalysisTime));
                typeValues.Add(datetimeType);
                valueValues.Add(BeginAnalysisTime);
            }
            if (EndAnalysisTime != null)
            {
                idValues.Add(4);
                nameValues.Add(nameof(EndAnalysisTime));
                typeValues.Add(datetimeType);
                valueValues.Add(EndAnalysisTime);
            }
            if (AnalysisUser != null)
            {
                idValues.Add(5);
                nameValues.Add(nameof(AnalysisUser));
                typeValues.Add(stringType);
                valueValues.Add(AnalysisUser);
            }
            if (ProtocolName != null)
            {
                idValues.Add(6);
                nameValues.Add(nameof(ProtocolName));
                typeValues.Add(stringType);
                valueValues.Add(ProtocolName);
            }

            return new Dictionary<string, Array>()
            {
                { CID.Name, idValues.ToArray() },
                { CName.Name, nameValues.ToArray() },
                { CType.Name, typeValues.ToArray() },
                { CValue.Name, valueValues.ToArray() },
            };
        }

        internal static List<ColumnInfo> GetColumnsInfo()
        {
            return new List<ColumnInfo>()
            {
                new ColumnInfo() { TableID = Table_ID, Name = CID.Name, Caption=CID.Caption, Type=CID.DataType,
                    IsPrimary=true, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CName.Name, Caption=CName.Caption, Type=CName.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CType.Name, Caption=CType.Caption, Type=CType.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
                new ColumnInfo() { TableID = Table_ID, Name = CValue.Name, Caption=CValue.Caption, Type=CValue.DataType,
                    IsPrimary=false, IsFeature=false, DataFlags = EDataFlags.Fixed},
            };
        }
        /// <summary>
        /// Catalog entry for this table, with ID 1, the InfoTable type and both statistics flags
        /// off.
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
                OriginalType = EOriginalTableType.DBInfo,
                Type = ETableType.InfoTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false,
            };
        }
        /// <summary>
        /// Rebuilds a DBInfo from the stored rows, and a null table gives null. Each row's Value
        /// string goes to the private setter named Name plus "DB": a row named BeginAnalysisTime,
        /// for example, is sent to BeginAnalysisTimeDB, which parses it into a DateTimeOffset.
        /// </summary>
        internal static DBInfo GetInstance(DataTable table)
        {
            if (table == null)
            {
                return null;
            }
            DBInfo dbInfo = new DBInfo();
            Type classType = dbInfo.GetType();
            foreach (DataRow row in table.Rows)
            {
                string name = (string)row[CName.Name];
                Type.GetType((string)row[CType.Name]);
                string value = (string)row[CValue.Name];
                PropertyInfo pi = classType.GetProperty(name + "DB", BindingFlags.NonPublic | BindingFlags.Instance);
                pi.SetValue(dbInfo, value);
            }
            return dbInfo;
        }
    }
}
