/*
 * Wraps one SQLite connection and at most one transaction, and builds CREATE, INSERT, SELECT and
 * DELETE statements from table structures and column-value lists. WHERE fragments from
 * CreateSelectWhere and CastValue do not embed values. They store them in a per-instance
 * dictionary under @w names. CreateCommand binds and removes those values when it finds the names
 * in a statement, so a fragment must run through the same instance that built it, and only once.
 * Every command joins the current transaction, if any. ToDBValue turns values into forms that
 * match the column types from GetSQLiteTypeName. The static constructor registers the MEDIAN and
 * STDEV aggregates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    /// <summary>
    /// SQLiteデータベース操作の基本クラス(1つの接続と、その上の1つのトランザクションを持つ)
    /// <para/>
    /// 検索条件や値の文字列(<see cref="CreateSelectWhere(List{IColumnValue}, ColumnConnectionEnum)"/>,
    /// <see cref="CastValue"/>)は値そのものではなくパラメータ名を返す。値はこのインスタンスが保持し、
    /// その文字列を含むSQLを実行するときにパラメータとして渡す。
    /// </summary>
    internal class SQLite : IDisposable
    {
        #region Enum

        /// <summary>
        /// 条件の結合
        /// </summary>
        public enum ColumnConnectionEnum
        {
            /// <summary>
            /// CreateSelectWhere writes these names into SQL as they are, so they must stay valid
            /// SQL keywords.
            /// </summary>
            AND,
            OR,
        }

        #endregion

        #region Static

        /// <summary>
        /// 集計種別に対応するSQLの集計関数
        /// </summary>
        public static readonly Dictionary<GroupFunctionType, string> GroupFunctionToSQLFunctionDictionary = new Dictionary<GroupFunctionType, string>()
        {
            { GroupFunctionType.Average, "AVG" },
            { GroupFunctionType.Count, "COUNT" },
            { GroupFunctionType.Sum, "SUM" },
            { GroupFunctionType.Min, "MIN" },
            { GroupFunctionType.Max, "MAX" },
            { GroupFunctionType.Median, "MEDIAN" },
            { GroupFunctionType.StandardDeviation, "STDEV" },
        };

        /// <summary>
        /// SQLiteに無い集計関数(MEDIAN, STDEV)を、以後に開く接続に登録する
        /// </summary>
        static SQLite()
        {
            // MEDIAN and STDEV in the dictionary above work only because of these registrations. A
            // static constructor runs before any instance exists, and so before any connection is
            // opened by this class.
            SQLiteFunction.RegisterFunction(typeof(MedianFunction));
            SQLiteFunction.RegisterFunction(typeof(StandardDeviationFunction));
        }

        /// <summary>
        /// 保持しているパラメータの名前
        /// </summary>
        private static readonly Regex ParameterPattern = new Regex(@"@w\d+");

        #endregion

        #region Private Field

        /// <summary>
        /// Null before a successful CreateDB or CheckConnect and after Close. Every other method
        /// dereferences it without a check, so they require a live connection.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Non-null only between BeginTransaction and Commit, Rollback or Close; CreateCommand
        /// attaches it to each new command.
        /// </summary>
        private SQLiteTransaction transaction;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private long parameterCount;

        #endregion

        #region Property

        /// <summary>
        /// 接続しているデータベースのファイルパス
        /// </summary>
        public string DatabasePath { get; private set; }

        /// <summary>
        /// トランザクション中か
        /// </summary>
        public bool IsTransaction => transaction != null;

        #endregion

        #region Connection

        /// <summary>
        /// データベースファイルを作成して接続する
        /// </summary>
        public bool CreateDB(string path)
        {
            return CreateDB(path, null);
        }

        /// <summary>
        /// パスワード付きでデータベースファイルを作成して接続する
        /// </summary>
        public bool CreateDB(string path, string password)
        {
            try
            {
                // Any failure, in creating the file or in connecting, is caught; Close then resets
                // the state and false is returned.
                SQLiteConnection.CreateFile(path);
                return Connect(path, password);
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// 既存のデータベースファイルに接続できるか確認し、接続する
        /// </summary>
        public bool CheckConnect(string path)
        {
            return CheckConnect(path, null);
        }

        /// <summary>
        /// 既存のデータベースファイルにパスワードで接続できるか確認し、接続する
        /// </summary>
        public bool CheckConnect(string path, string password)
        {
            try
            {
                return Connect(path, password);
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        private bool Connect(string path, string password)
        {
            // Closing first means a reconnect drops the previous connection together with any
            // uncommitted transaction.
            Close();
            // FailIfMissing makes a missing file throw instead of quietly creating an empty
            // database, so CheckConnect returns false for it.
            var builder = new SQLiteConnectionStringBuilder() { DataSource = path, FailIfMissing = true };
            // Null and the empty string both mean no password.
            if (!string.IsNullOrEmpty(password))
            {
                builder.Password = password;
            }
            connection = new SQLiteConnection(builder.ToString());
            connection.Open();
            // A file that is not a database fails here rather than on first use.
            using (var command = CreateCommand("SELECT COUNT(*) FROM sqlite_master"))
            {
                command.ExecuteScalar();
            }
            // Set only after the probe query succeeds, so DatabasePath stays null whenever
            // connecting fails.
            DatabasePath = path;
            return true;
        }

        private void Close()
        {
            // The transaction belongs to the connection, so it is disposed first.
            transaction?.Dispose();
            transaction = null;
            connection?.Dispose();
            connection = null;
            DatabasePath = null;
        }

        /// <summary>
        /// 接続を切断する(コミットしていない変更は破棄する)
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion

        #region Transaction

        /// <summary>
        /// トランザクションを開始する(開始済みなら何もしない)
        /// </summary>
        public void BeginTransaction()
        {
            if (transaction == null)
            {
                // Needs an open connection; before a successful connect, connection is null.
                transaction = connection.BeginTransaction();
            }
        }

        /// <summary>
        /// トランザクションをコミットする
        /// </summary>
        public void Commit()
        {
            // With no transaction this does nothing. Afterwards each statement runs on its own
            // until BeginTransaction is called again.
            transaction?.Commit();
            transaction?.Dispose();
            transaction = null;
        }

        /// <summary>
        /// トランザクションをロールバックする
        /// </summary>
        public void Rollback()
        {
            transaction?.Rollback();
            transaction?.Dispose();
            transaction = null;
        }

        #endregion

        #region Table

        /// <summary>
        /// テーブルとそのIndexを作成する
        /// </summary>
        internal void CreateTable(TableStructure structure)
        {
            // A lone key column gets an inline PRIMARY KEY. For example, Id with auto-increment
            // and not null becomes "Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL". AUTOINCREMENT
            // is emitted only in this single-key case.
            bool singleKey = structure.PrimaryKeyList.Count == 1;
            var columns = new List<string>();
            foreach (var column in structure.ColumnDic.Values)
            {
                var sb = new StringBuilder(column.ColumnName + " " + GetSQLiteTypeName(column.ColumnType));
                if (singleKey && column.IsPrimaryKey)
                {
                    sb.Append(" PRIMARY KEY");
                    if (column.IsAutoIncrement)
                    {
                        sb.Append(" AUTOINCREMENT");
                    }
                }
                if (!column.IsNullValue)
                {
                    sb.Append(" NOT NULL");
                }
                if (column.IsDefaultValue)
                {
                    sb.Append(" DEFAULT " + GetDefaultLiteral(column.DefaultValue));
                }
                columns.Add(sb.ToString());
            }
            // Composite keys become a table constraint after the columns, e.g. "PRIMARY KEY (A,
            // B)". With no key columns, neither form is written.
            if (structure.PrimaryKeyList.Count > 1)
            {
                columns.Add("PRIMARY KEY (" + string.Join(", ", structure.PrimaryKeyList.Select(item => item.ColumnName)) + ")");
            }
            // Table, column and index names are concatenated as text because SQLite cannot bind
            // identifiers as parameters.
            SendSql("CREATE TABLE " + structure.TableName + " (" + string.Join(", ", columns) + ")");
            foreach (var index in structure.IndexList)
            {
                // One statement per index, e.g. index IX on columns A and B of table T gives
                // "CREATE INDEX IX ON T (A, B)".
                SendSql("CREATE INDEX " + index.Name + " ON " + structure.TableName + " (" + string.Join(", ", index.TargetColumnName) + ")");
            }
        }

        /// <summary>
        /// .NETの型式に対応するSQLiteのカラム型名(読み出し時はこの型名から値の型式が決まる)
        /// </summary>
        private static string GetSQLiteTypeName(Type type)
        {
            if (type == typeof(bool))
            {
                // Read back as decimal, as ColumnInfo describes for Boolean columns.
                return "DECIMAL(38,0)";
            }
            // Enums are stored as INTEGER to match ToDBValue, which converts them to Int64.
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type.IsEnum)
            {
                return "INTEGER";
            }
            if (type == typeof(double) || type == typeof(float))
            {
                return "REAL";
            }
            if (type == typeof(decimal))
            {
                return "DECIMAL(10,3)";
            }
            // DateTime and DateTimeOffset are stored as TEXT because ToDBValue writes them as
            // round-trip ISO 8601 strings.
            if (type == typeof(string) || type == typeof(DateTime) || type == typeof(DateTimeOffset))
            {
                return "TEXT";
            }
            // Types not listed here, such as ulong, Guid or byte[], stop table creation with this
            // exception.
            throw new NotSupportedException("Column type " + type + " is not supported.");
        }

        private static string GetDefaultLiteral(string value)
        {
            // Text that parses as a number stays bare. Anything else is quoted with its
            // apostrophes doubled: "0.5" gives 0.5, "abc" gives 'abc', and "it's" gives 'it''s'.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? value : "'" + value.Replace("'", "''") + "'";
        }

        #endregion

        #region Insert

        /// <summary>
        /// 1行挿入する
        /// </summary>
        internal void Insert(string table, List<IColumnValue> values)
        {
            // Placeholder only; the row ID is read into it and then discarded.
            long id = -1;
            Insert(table, values, ref id);
        }

        /// <summary>
        /// 1行挿入し、自動採番されたIDを返す
        /// </summary>
        internal void Insert(string table, List<IColumnValue> values, ref long id)
        {
            var sql = new StringBuilder("INSERT INTO " + table);
            var names = new List<string>();
            // A null text binds none of the held @w values; the statement is filled in afterwards.
            using (var command = CreateCommand(null))
            {
                // An empty list gives "INSERT INTO t DEFAULT VALUES", so every column takes its
                // default or NULL.
                if (values.Count == 0)
                {
                    sql.Append(" DEFAULT VALUES");
                }
                else
                {
                    for (int i = 0; i < values.Count; i++)
                    {
                        // Expression values go into the SQL text unbound, while others get
                        // positional @v names. For example, A=5 and an expression B of
                        // "CURRENT_TIMESTAMP" give "INSERT INTO t (A, B) VALUES (@v0,
                        // CURRENT_TIMESTAMP)".
                        if (values[i].IsExpression)
                        {
                            names.Add(Convert.ToString(values[i].Value, CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // @v names fall outside ParameterPattern, so they never clash with @w
                            // values held for WHERE clauses.
                            names.Add("@v" + i);
                            command.Parameters.AddWithValue("@v" + i, ToDBValue(values[i].Value));
                        }
                    }
                    sql.Append(" (" + string.Join(", ", values.Select(item => item.Column)) + ") VALUES (" + string.Join(", ", names) + ")");
                }
                command.CommandText = sql.ToString();
                command.ExecuteNonQuery();
                // This is the rowid of this insert; it equals the value of an INTEGER PRIMARY KEY
                // column when the table has one.
                id = connection.LastInsertRowId;
            }
        }

        /// <summary>
        /// 複数行挿入する。staticValueDicの値は全行に共通、valuesは各カラムの行ごとの値(全て同じ長さ)
        /// </summary>
        internal void Insert(string table, Dictionary<string, object> staticValueDic, Dictionary<string, Array> values)
        {
            var statics = staticValueDic ?? new Dictionary<string, object>();
            var arrays = values ?? new Dictionary<string, Array>();
            // With no arrays, exactly one row is written, holding only the static values.
            int rows = arrays.Count == 0 ? 1 : arrays.Values.First().Length;
            if (arrays.Values.Any(item => item.Length != rows))
            {
                throw new ArgumentException("Every value array must have the same length.", nameof(values));
            }
            // Keys and Values of an unchanged Dictionary enumerate in the same order, so names and
            // parameters line up. For example, statics {Run=3} and arrays {X=[1,2], Y=[5,6]} give
            // "INSERT INTO t (Run, X, Y) VALUES (@v0, @v1, @v2)", run twice with (@v1, @v2) set to
            // (1, 5) and then (2, 6).
            var columns = statics.Keys.Concat(arrays.Keys).ToList();
            var names = Enumerable.Range(0, columns.Count).Select(i => "@v" + i).ToList();
            using (var command = CreateCommand("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", names) + ")"))
            {
                int c = 0;
                foreach (var item in statics)
                {
                    command.Parameters.AddWithValue(names[c++], ToDBValue(item.Value));
                }
                // ToList runs the Select at once, so c keeps counting past the static names in the
                // same column order.
                var rowParameters = arrays.Values.Select(array => new SQLiteParameter(names[c++])).ToList();
                command.Parameters.AddRange(rowParameters.ToArray());
                var arrayList = arrays.Values.ToList();
                // One command is reused and only the row parameter values change. Without
                // BeginTransaction, each execution commits on its own.
                for (int row = 0; row < rows; row++)
                {
                    for (int i = 0; i < arrayList.Count; i++)
                    {
                        rowParameters[i].Value = ToDBValue(arrayList[i].GetValue(row));
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 挿入のSQLを実行し、最後に自動採番されたIDを返す
        /// </summary>
        internal bool Insert(string sql, ref long id)
        {
            using (var command = CreateCommand(sql))
            {
                int count = command.ExecuteNonQuery();
                // Read whatever count is, so when nothing was inserted, id holds the last rowid
                // inserted earlier on this connection.
                id = connection.LastInsertRowId;
                return count > 0;
            }
        }

        #endregion

        #region Update / Delete / SQL

        /// <summary>
        /// 更新のSQLを実行する
        /// </summary>
        internal bool Update(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                // Zero matching rows gives false rather than an exception.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// 条件に一致する行を削除する
        /// </summary>
        internal bool DeleteData(string table, IColumnValue where)
        {
            return DeleteData(table, new List<IColumnValue>() { where });
        }

        /// <summary>
        /// 全ての条件に一致する行を削除する
        /// </summary>
        internal bool DeleteData(string table, List<IColumnValue> where)
        {
            try
            {
                // The @w values registered by CreateSelectWhere are bound when SendSql builds the
                // command. An empty list leaves nothing after WHERE, so the statement fails and
                // false is returned; DeleteAllData is the way to clear a table. Any other SQL
                // error also returns false.
                SendSql("DELETE FROM " + table + " WHERE " + CreateSelectWhere(where, ColumnConnectionEnum.AND));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 全行を削除する
        /// </summary>
        internal void DeleteAllData(string table)
        {
            SendSql("DELETE FROM " + table);
        }

        /// <summary>
        /// 結果を返さないSQLを実行する
        /// </summary>
        internal void SendSql(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region Select

        /// <summary>
        /// テーブルの全行を取得する
        /// </summary>
        internal bool Select(string table, out DataTable dt)
        {
            return Select(table, out dt, null, null, null);
        }

        /// <summary>
        /// 行を取得する(失敗時はfalse、dtはnull)
        /// </summary>
        internal bool Select(string table, out DataTable dt, List<string> columns, string where, List<string> orderBy)
        {
            return Select_Str(CreateSelectStr(table, columns, where, orderBy), out dt);
        }

        /// <summary>
        /// 行を読み出すリーダーを返す(呼び出し側で閉じる)
        /// </summary>
        internal DbDataReader Select(string table, List<string> columns, string where, List<string> orderBy)
        {
            // The command is not disposed here. With CommandBehavior.Default, closing the reader
            // leaves the connection open, and the reader runs inside the current transaction.
            var command = CreateCommand(CreateSelectStr(table, columns, where, orderBy));
            return command.ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// 検索のSQLを実行する(失敗時はfalse、dtはnull)
        /// </summary>
        internal bool Select_Str(string sql, out DataTable dt)
        {
            try
            {
                using (var command = CreateCommand(sql))
                using (var reader = command.ExecuteReader())
                {
                    dt = new DataTable();
                    // Load reads every row before the reader and command are disposed.
                    dt.Load(reader);
                }
                return true;
            }
            catch (Exception)
            {
                dt = null;
                return false;
            }
        }

        /// <summary>
        /// 検索のSQL文字列を作成する(columnsがnullなら全カラム)
        /// </summary>
        internal string CreateSelectStr(string table, List<string> columns, string where, List<string> orderBy)
        {
            var sb = new StringBuilder("SELECT ");
            // For example, table T, columns [A, B], where "A = @w0" and orderBy [B] give "SELECT
            // A, B FROM T WHERE A = @w0 ORDER BY B"; null or empty columns give "SELECT * FROM T".
            sb.Append(columns == null || columns.Count == 0 ? "*" : string.Join(", ", columns));
            sb.Append(" FROM " + table);
            if (!string.IsNullOrEmpty(where))
            {
                sb.Append(" WHERE " + where);
            }
            if (orderBy != null && orderBy.Count > 0)
            {
                sb.Append(" ORDER BY " + string.Join(", ", orderBy));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 検索条件の文字列を作成する
        /// </summary>
        internal string CreateSelectWhere(IColumnValue value, ColumnConnectionEnum connection)
        {
            return CreateSelectWhere(new List<IColumnValue>() { value }, connection);
        }

        /// <summary>
        /// 検索条件の文字列を作成する(条件がなければ空文字)
        /// </summary>
        internal string CreateSelectWhere(List<IColumnValue> values, ColumnConnectionEnum connection)
        {
            if (values == null || values.Count == 0)
            {
                // CreateSelectStr skips WHERE for this empty result, but DeleteData does not.
                return "";
            }
            // Each condition is wrapped in parentheses so AND and OR cannot bind into it. For
            // example, A=1 and B=null joined with AND give "(A = @w0) AND (B IS NULL)".
            return string.Join(" " + connection + " ", values.Select(item => "(" + CreateCondition(item) + ")"));
        }

        private string CreateCondition(IColumnValue value)
        {
            // A value that is not a SelectColumnValue is always an equality test.
            var condition = value is SelectColumnValue select ? select.Condition : SelectColumnValue.ConditionEnum.Equal;
            // The subquery's conditions register in this instance's dictionary, so their @w names
            // are bound when the outer statement runs. For example, column Id under IN, with
            // relation table T2 and column RefId, gives "Id IN (SELECT RefId FROM T2 WHERE
            // (...))".
            if (value.Value is RelationCondition relation)
            {
                string sub = CreateSelectStr(relation.TableName, new List<string>() { relation.RelationColumn },
                    CreateSelectWhere(relation.Conditions, relation.Connection), null);
                return value.Column + " " + (condition == SelectColumnValue.ConditionEnum.IN ? "IN" : GetOperator(condition)) + " (" + sub + ")";
            }
            // Value must be enumerable, and each element becomes its own @w parameter: [1, 2]
            // gives "A IN (@w0, @w1)".
            if (condition == SelectColumnValue.ConditionEnum.IN)
            {
                var items = new List<string>();
                foreach (var item in (IEnumerable)value.Value)
                {
                    items.Add(AddParameter(item));
                }
                return value.Column + " IN (" + string.Join(", ", items) + ")";
            }
            // Null is checked before the operator switch. NotEqual gives IS NOT NULL; every other
            // remaining condition, Over included, gives IS NULL, because "= NULL" never matches in
            // SQL.
            if (value.Value == null && !value.IsExpression)
            {
                return value.Column + (condition == SelectColumnValue.ConditionEnum.NotEqual ? " IS NOT NULL" : " IS NULL");
            }
            switch (condition)
            {
                // The value's text form is wrapped before binding: "ab" becomes "%ab%" here, "ab%"
                // for StartWith and "%ab" for EndWith.
                case SelectColumnValue.ConditionEnum.Like:
                    return value.Column + " LIKE " + AddParameter("%" + value.Value + "%");
                case SelectColumnValue.ConditionEnum.StartWith:
                    return value.Column + " LIKE " + AddParameter(value.Value + "%");
                case SelectColumnValue.ConditionEnum.EndWith:
                    return value.Column + " LIKE " + AddParameter("%" + value.Value);
                default:
                    // With asParameter set, CastValue yields either the expression text or a new
                    // @w name.
                    return value.Column + " " + GetOperator(condition) + " " + CastValue(value, true);
            }
        }

        private static string GetOperator(SelectColumnValue.ConditionEnum condition)
        {
            switch (condition)
            {
                case SelectColumnValue.ConditionEnum.Over: return ">";
                case SelectColumnValue.ConditionEnum.OverOrEqual: return ">=";
                case SelectColumnValue.ConditionEnum.Less: return "<";
                case SelectColumnValue.ConditionEnum.LessOrEqual: return "<=";
                case SelectColumnValue.ConditionEnum.NotEqual: return "<>";
                // Equal and any condition not listed fall through to "=".
                default: return "=";
            }
        }

        #endregion

        #region Value

        /// <summary>
        /// 値をSQL中に置く文字列にする。式ならそのまま、asParameterならパラメータ名、
        /// そうでなければリテラル。
        /// </summary>
        internal string CastValue(IColumnValue value, bool asParameter)
        {
            if (value.IsExpression)
            {
                return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
            if (asParameter)
            {
                return AddParameter(value.Value);
            }
            var dbValue = ToDBValue(value.Value);
            if (dbValue is DBNull)
            {
                return "NULL";
            }
            // Literal examples: "O'Neil" gives 'O''Neil', true gives 1, null gives NULL, and 2.5
            // gives 2.5 written with the invariant culture's decimal point.
            return dbValue is string text ? "'" + text.Replace("'", "''") + "'" : Convert.ToString(dbValue, CultureInfo.InvariantCulture);
        }

        private string AddParameter(object value)
        {
            // For example, the third parameter ever created by this instance is named "@w2".
            string name = "@w" + parameterCount++;
            parameters[name] = ToDBValue(value);
            return name;
        }

        /// <summary>
        /// 値を格納する形式にする(列挙は名前でなく数値、日時はISO 8601の文字列、型式は完全名)
        /// </summary>
        internal static object ToDBValue(object value)
        {
            // bool becomes 1 or 0 and enums become integers, matching the DECIMAL and INTEGER
            // columns that GetSQLiteTypeName chooses.
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case bool flag:
                    return flag ? 1 : 0;
                case Enum item:
                    // Stores the enum's underlying number, so a member whose value is 2 is stored
                    // as 2.
                    return Convert.ToInt64(item, CultureInfo.InvariantCulture);
                case Type type:
                    return type.FullName;
                case DateTimeOffset dateTimeOffset:
                    // The "o" format keeps the offset and full precision, so the text can be
                    // parsed back exactly.
                    return dateTimeOffset.ToString("o", CultureInfo.InvariantCulture);
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>
        /// コマンドを作成し、SQL中のパラメータ名に保持している値を渡す
        /// </summary>
        private SQLiteCommand CreateCommand(string sql)
        {
            // Needs an open connection.
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            if (sql != null)
            {
                command.CommandText = sql;
                // Only held names that appear in the statement are bound. Each value is removed
                // once bound, so a second command with the same text finds no value for that name.
                foreach (Match match in ParameterPattern.Matches(sql))
                {
                    if (parameters.TryGetValue(match.Value, out var value))
                    {
                        command.Parameters.AddWithValue(match.Value, value);
                        parameters.Remove(match.Value);
                    }
                }
            }
            return command;
        }

        #endregion

        #region Aggregate Function

        /// <summary>
        /// NULLでない値を集めて最後に1つの値にする集計関数(値が無ければNULL)
        /// </summary>
        private abstract class ValuesFunction : SQLiteFunction
        {
            public override void Step(object[] args, int stepNumber, ref object contextData)
            {
                // contextData starts out null for each group; the list made on the first step is
                // stored back so later steps add to it.
                var values = contextData as List<double> ?? new List<double>();
                // NULL inputs are skipped and do not count toward the number of values.
                if (args[0] != null && !(args[0] is DBNull))
                {
                    values.Add(Convert.ToDouble(args[0], CultureInfo.InvariantCulture));
                }
                contextData = values;
            }

            public override object Final(object contextData)
            {
                var values = contextData as List<double>;
                // Returning null gives SQL NULL for a group that is empty or all NULL.
                return values == null || values.Count == 0 ? null : (object)Calculate(values);
            }

            protected abstract double Calculate(List<double> values);
        }

        /// <summary>中央値(偶数個なら中央の2つの平均)</summary>
        [SQLiteFunction(Name = "MEDIAN", Arguments = 1, FuncType = FunctionType.Aggregate)]
        private class MedianFunction : ValuesFunction
        {
            protected override double Calculate(List<double> values)
            {
                values.Sort();
                int half = values.Count / 2;
                // [3, 1, 2] sorts to [1, 2, 3], half is 1 and the count is odd, giving 2; [4, 1,
                // 3, 2] sorts to [1, 2, 3, 4], half is 2, giving (2 + 3) / 2 = 2.5.
                return values.Count % 2 == 1 ? values[half] : (values[half - 1] + values[half]) / 2;
            }
        }

        /// <summary>標本標準偏差(n-1で割る。値が1つなら0)</summary>
        [SQLiteFunction(Name = "STDEV", Arguments = 1, FuncType = FunctionType.Aggregate)]
        private class StandardDeviationFunction : ValuesFunction
        {
            protected override double Calculate(List<double> values)
            {
                double average = values.Average();
                // [2, 4, 4, 4, 5, 5, 7, 9] has mean 5 and squared deviations summing to 32; 32 / 7
                // ≈ 4.571, and its square root ≈ 2.138.
                return values.Count < 2 ? 0 : Math.Sqrt(values.Sum(value => (value - average) * (value - average)) / (values.Count - 1));
            }
        }

        #endregion
    }
}
