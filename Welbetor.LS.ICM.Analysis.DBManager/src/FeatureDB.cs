/*
 * Exposes a file-based feature database through one wrapper class that forwards its operations to
 * a single FeatureDataBase instance. Create and Open are the entry points: they check whether the
 * file is absent or present, create or connect through that instance, and throw a plain Exception
 * on failure. Most operations first check whether Dispose has released the instance and, if so,
 * return an empty list, null, -1 or ResultObj.NothingFeatureDB. Otherwise they call the instance
 * while holding one private lock, so calls from several threads run one at a time. Write
 * operations open and finish their own transaction only when none is already open. This lets a
 * caller group several writes between BeginTransactionFeatureDB and EndTransactionFeatureDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using BasicSQLite = Welbetor.LS.ICM.Analysis.DBManager.Basic.SQLite;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    ///     ImageCytometerのDBを操作するAPIです。
    ///     FeatureDBおよびGateDB両方を操作するAPIです。
    ///     <para />
    ///     指定できるデータベースパスはファイルパスのみとなります。<br />
    ///     SQLiteの｢:memory:｣指定、空文字指定, nullはできません。
    /// </summary>
    public class FeatureDB : IDisposable
    {
        #region Private Field

        /// <summary>
        /// Created with the object, so a new FeatureDB holds an unconnected instance until Create
        /// or Open sets it up. Dispose sets this field to null, which is the state the null checks
        /// below test for.
        /// </summary>
        private FeatureDataBase featureDataBase = new FeatureDataBase();
        private string gateDBPath;
        /// <summary>
        /// Serializes the calls into featureDataBase, including the transaction calls. The lock is
        /// held only for the length of each call, not across a BeginTransactionFeatureDB to
        /// EndTransactionFeatureDB span.
        /// </summary>
        private readonly object lockObjeFDB = new object();

        #endregion Private Field

        #region Public Property

        /// <summary>
        ///     設定されているFeatureDBのファイルパスを取得します。
        /// </summary>
        public string FeatureDBPath => featureDataBase?.DatabasePath;
        
        /// <summary>
        ///     設定されているGateDBのファイルパスを取得します。
        /// </summary>
        public string GateDBPath => gateDBPath;
        
        /// <summary>
        /// Gives code in the same assembly direct access to the wrapped instance without taking
        /// lockObjeFDB.
        /// </summary>
        internal FeatureDataBase FeatureDataBase => featureDataBase;

        #endregion Public Property

        #region Constructor

        /// <summary>
        /// Leaves the instance unconnected; obtain a usable object through Create or Open.
        /// </summary>
        public FeatureDB()
        {
        }

        #endregion Constructor

        #region Create DB / Open DB
        
        /// <summary>
        ///     FeatureDB(SQLite3形式)を作成し、FeatureDB操作オブジェクトを返します。<br />
        ///     ファイルが既に存在する場合は例外がスローされます。<br />
        ///     FeatureDBパスはファイルパスのみとなります。SQLiteの｢:memory:｣指定、空文字指定, nullはできません。
        /// </summary>
        /// <param name="path">FeatureDBパス</param>
        /// <returns>生成したFeatureDBを操作するクラスインスタンス</returns>
        /// <exception cref="Exception">
        ///     指定パスにファイルが存在する場合、データベースの作成に失敗した場合に発生
        /// </exception>
        public static FeatureDB Create(string path)
        {
            // An existing file at the path is refused up front with "File already exists." instead
            // of being opened.
            if (System.IO.File.Exists(path))
            {
                throw new Exception("File already exists.");
            }
            var fdb = new FeatureDB();
            // CreateDB reports failure by returning false, which is turned into an exception, so a
            // FeatureDB is only returned after a successful create.
            if (!fdb.featureDataBase.CreateDB(path))
            {
                throw new Exception("Create database error.");
            }
            return fdb;
        }

        /// <summary>
        ///     FeatureDB(SQLite3形式)を作成し、FeatureDB操作オブジェクトを返します。<br />
        ///     ファイルが既に存在する場合は例外がスローされます。<br />
        ///     パスワードを指定した場合、平文でFeatureDBを操作できません。<br />
        ///     FeatureDBパスはファイルパスのみとなります。SQLiteの｢:memory:｣指定、空文字指定, nullはできません。
        /// </summary>
        /// <param name="path">FeatureDBパス</param>
        /// <param name="password">FeatureDBのパスワード</param>
        /// <returns>生成したFeatureDBを操作するクラスインスタンス</returns>
        /// <exception cref="Exception">
        ///     指定パスにファイルが存在する場合、データベースの作成に失敗した場合に発生
        /// </exception>
        public static FeatureDB Create(string path, string password)
        {
            if (System.IO.File.Exists(path))
            {
                throw new Exception("File already exists.");
            }
            var fdb = new FeatureDB();
            // Follows the same flow as Create(path), except that the password is passed to
            // CreateDB.
            if (!fdb.featureDataBase.CreateDB(path, password))
            {
                throw new Exception("Create database error.");
            }
            return fdb;
        }

        /// <summary>
        ///     FeatureDB(SQLite3形式)を開き、FeatureDB操作オブジェクトを返します。<br />
        ///     FeatureDBパスはファイルパスのみとなります。SQLiteの｢:memory:｣指定、空文字指定, nullはできません。
        /// </summary>
        /// <param name="path">FeatureDBパス</param>
        /// <returns>操作対象のFeatureDBを操作するクラスインスタンス</returns>
        /// <exception cref="Exception">
        ///     指定ファイルが存在しない場合、データベースに接続できない場合に発生
        /// </exception>
        public static FeatureDB Open(string path)
        {
            // A missing file is reported as "File not found." before CheckConnect is reached, so
            // this failure and a failed connection carry different messages.
            if (!System.IO.File.Exists(path))
            {
                throw new Exception("File not found.");
            }
            var fdb = new FeatureDB();
            // CheckConnect returning false becomes an exception, so the returned object has always
            // passed the connection check.
            if (!fdb.featureDataBase.CheckConnect(path))
            {
                throw new Exception("Open database error.");
            }
            return fdb;
        }

        /// <summary>
        ///     FeatureDB(SQLite3形式)を開き、FeatureDB操作オブジェクトを返します。<br />
        ///     指定したパスのFeatureDBが暗号化されていた時でも指定したパスワードによりFeatureDBを開くことが出来ます。<br />
        ///     FeatureDBパスはファイルパスのみとなります。SQLiteの｢:memory:｣指定、空文字指定, nullはできません。
        /// </summary>
        /// <param name="path">FeatureDBパス</param>
        /// <param name="password">FeatureDBのパスワード</param>
        /// <returns>操作対象のFeatureDBを操作するクラスインスタンス</returns>
        /// <exception cref="Exception">
        ///     指定ファイルが存在しない場合、データベースに接続できない場合に発生
        /// </exception>
        public static FeatureDB Open(string path, string password)
        {
            if (!System.IO.File.Exists(path))
            {
                throw new Exception("File not found.");
            }
            var fdb = new FeatureDB();
            // Differs from Open(path) only in passing the password on to CheckConnect.
            if (!fdb.featureDataBase.CheckConnect(path, password))
            {
                throw new Exception("Open database error.");
            }
            return fdb;
        }

        #endregion Create DB / Open DB

        #region Initialize feature database.

        /// <summary>
        ///     設定したプロトコルからデータベースを初期化します(FeatureDB)。
        /// </summary>
        /// <param name="protocol">設定するプロトコル</param>
        /// <returns>処理結果</returns>
        public ResultObj Initialize(AnalysisProtocol protocol)
        {
            // Always initializes with the same four group function types, so callers cannot choose
            // which kinds are set up. featureDataBase is used here without a null check, so call
            // this only before Dispose.
            lock (lockObjeFDB)
            {
                return featureDataBase.Initialize(protocol,
                    new List<GroupFunctionType>
                    {
                        GroupFunctionType.AutoFocus,
                        GroupFunctionType.Classfication,
                        GroupFunctionType.SingleCell,
                        GroupFunctionType.Tracking
                    });
            }
        }

        #endregion Initialize feature database.

        #region FeatureDB Operation

        /// <summary>
        /// FeatureDBとしての情報を取得します。
        /// </summary>
        /// <returns>取得情報</returns>
        public DBInfo GetFeatureDBInfo()
        {
            // Like Initialize, this uses featureDataBase without a null check, so it is only meant
            // for use before Dispose.
            lock (lockObjeFDB)
            {
                return featureDataBase.GetDBInfo();
            }
        }

        /// <summary>
        /// FeatureDBとしての情報を設定します。
        /// </summary>
        /// <param name="info">設定情報</param>
        /// <returns>処理結果</returns>
        public ResultObj SetFeatureDBInfo(DBInfo info)
        {
            // After Dispose the field is null, and the call reports NothingFeatureDB instead of
            // throwing; the other ResultObj operations below follow the same rule.
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.SetDBInfo(info);
            }
        }
        
        /// <summary>
        /// FeatureDBのデータベース構造情報を取得します。
        /// </summary>
        /// <returns>テーブル情報リスト</returns>
        public List<TableInfo> GetTableInfo()
        {
            // After Dispose this query answers with an empty list rather than null.
            if (featureDataBase == null)
            {
                return new List<TableInfo>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetTableInfo();
            }
        }

        /// <summary>
        /// FeatureDBのカラム情報を取得します。
        /// </summary>
        /// <param name="tableName">テーブル名(指定しない場合は全テーブル)</param>
        /// <param name="isFeature">FeatureDBのカラム要素として設定しているものを対象とするか</param>
        /// <returns>カラム情報</returns>
        public List<ColumnInfo> GetColumnInfo(string tableName, bool isFeature)
        {
            if (featureDataBase == null)
            {
                return new List<ColumnInfo>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetColumnInfo(tableName, isFeature);
            }
        }

        /// <summary>
        /// FeatureDBのカラム情報を取得します。フィルタを指定することが出来ます。複数のフィルタ処理結果はAND条件で検索します。
        /// </summary>
        /// <param name="tableName">テーブル名(指定しない場合は全テーブル)</param>
        /// <param name="isFeature">FeatureDBのカラム要素として設定しているものを対象とするか</param>
        /// <param name="fileterActionList">取得フィルタ条件のリスト</param>
        /// <returns>カラム情報</returns>
        public List<ColumnInfo> GetColumnInfo(string tableName, bool isFeature,
            List<Func<ColumnInfo, bool>> fileterActionList)
        {
            // Reuses the unfiltered overload, so the disposed check and the lock happen there. The
            // filters then run on the returned list outside the lock.
            var list = GetColumnInfo(tableName, isFeature);
            // A null or empty column list, or a null or empty filter list, returns the list
            // unchanged without running any filter.
            if (list == null || list.Count == 0 || fileterActionList == null || fileterActionList.Count == 0)
            {
                return list;
            }
            // An item is kept only if every filter returns true, and evaluation stops at the first
            // false. With filters [f1, f2], an item for which f1 is false never reaches f2.
            return list.Where(item =>
            {
                foreach (var fileterProc in fileterActionList)
                {
                    if (!fileterProc(item))
                    {
                        return false;
                    }
                }
                return true;
            }).ToList();
        }

        /// <summary>
        /// FeatureDBのトランザクション開始し、開始状態にします。
        /// </summary>
        public void BeginTransactionFeatureDB()
        {
            // Does nothing after Dispose rather than throwing.
            if (featureDataBase == null)
            {
                return;
            }
            lock (lockObjeFDB)
            {
                // While IsTransaction reports an open transaction, the write methods below neither
                // commit nor roll back, so their changes are settled by EndTransactionFeatureDB.
                featureDataBase.BeginTransaction();
            }
        }
        
        /// <summary>
        /// FeatureDBのトランザクション完了し、終了状態にします。コミット処理となる。
        /// </summary>
        public void EndTransactionFeatureDB()
        {
            if (featureDataBase == null)
            {
                return;
            }
            lock (lockObjeFDB)
            {
                // Commits whatever the open transaction holds, including writes from any wrapper
                // method called since BeginTransactionFeatureDB.
                featureDataBase.Commit();
            }
        }

        /// <summary>
        ///     設定されているFeatureDBに登録されたコンテナ一覧を取得します。<br />
        ///     プレートとしてのコンテナは含まれません。
        /// </summary>
        /// <returns>コンテナ情報</returns>
        public List<ContainerInfo> GetContainer()
        {
            // Returns an empty list after Dispose. Per the summary, the plate itself is not among
            // the returned containers.
            if (featureDataBase == null)
            {
                return new List<ContainerInfo>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetContainer();
            }
        }

        /// <summary>
        ///     設定されているFeatureDBに登録されたコンテナ情報を取得します。<br />
        ///     プレートとしてのコンテナは含まれません。
        /// </summary>
        /// <param name="id">取得したいコンテナの識別ID</param>
        /// <returns>コンテナ情報</returns>
        public ContainerInfo GetContainer(int id)
        {
            if (featureDataBase == null)
            {
                // Returns null after Dispose, so callers must check the result before using it.
                return null;
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetContainer(id);
            }
        }

        /// <summary>
        ///     設定されているFeatureDBに対してプレート(コンテナ)情報を設定します。
        /// </summary>
        /// <param name="info">設定情報</param>
        /// <returns>設定結果</returns>
        public ResultObj SetContainer(ContainerInfo info)
        {
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                // Writes directly without opening a transaction of its own, unlike SetReagent.
                return featureDataBase.SetContainer(info);
            }
        }
        
        /// <summary>
        ///     設定されているFeatureDBに登録されている試薬情報一覧を取得します。
        /// </summary>
        /// <param name="measurementID">計測番号</param>
        /// <returns>試薬情報一覧</returns>
        public List<ReagentInfo> GetReagent(int measurementID)
        {
            if (featureDataBase == null)
            {
                // Unlike the other list queries here, this one answers null after Dispose instead
                // of an empty list.
                return null;
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetReagent(measurementID);
            }
        }

        /// <summary>
        ///     設定されているFeatureDBに試薬情報を登録します。
        /// </summary>
        /// <param name="reagents">試薬情報一覧</param>
        /// <returns>処理結果</returns>
        public ResultObj SetReagent(List<ReagentInfo> reagents)
        {
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                // Records whether this call opened the transaction itself, so it only finishes a
                // transaction it started.
                bool isTranceaction = false;
                if (!this.featureDataBase.IsTransaction)
                {
                    this.featureDataBase.BeginTransaction();
                    isTranceaction = true;
                }
                var result = featureDataBase.SetReagent(reagents);
                if (isTranceaction)
                {
                    // The Result flag of the returned ResultObj decides the outcome: true commits
                    // and false rolls back the whole call. If the caller had already opened a
                    // transaction, neither happens and the result is just returned.
                    if (result.Result)
                    {
                        this.featureDataBase.Commit();
                    }
                    else
                    {
                        this.featureDataBase.Rollback();
                    }
                }
                return result;
            }
        }
        
        /// <summary>
        ///     設定されているFeatureDBに登録されているリンク情報一覧を取得します。
        /// </summary>
        /// <returns>リンク情報一覧</returns>
        public List<LinkInfo> GetLinkInfo()
        {
            if (featureDataBase == null)
            {
                return new List<LinkInfo>();
            }
            lock (lockObjeFDB)
            {
                // Returns an empty list after Dispose.
                return featureDataBase.GetLinkInfo();
            }
        }

        /// <summary>
        ///     設定されているFeatureDBにウェル情報を設定します。
        /// </summary>
        /// <param name="measurementID">計測番号</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <param name="caption">ウェルキャプション</param>
        /// <param name="containerID">コンテナID</param>
        /// <param name="cell">細胞情報</param>
        /// <param name="description">説明情報</param>
        /// <returns></returns>
        public ResultObj InsertWellInfo(int measurementID, int column, int row, string caption, int containerID,
            string cell, string description)
        {
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                // Opens no transaction of its own, so outside BeginTransactionFeatureDB this write
                // is settled entirely by FeatureDataBase.
                return featureDataBase.InsertWellInfo(measurementID, column, row, caption, containerID, cell,
                    description);
            }
        }

        /// <summary>
        ///     設定されているFeatureDBからウェル情報を取得します。
        /// </summary>
        /// <param name="measurementID">計測番号</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <returns>ウェル情報</returns>
        public WellInfo GetWellInfo(int measurementID, int column, int row)
        {
            if (featureDataBase == null)
            {
                return null;
            }
            lock (lockObjeFDB)
            {
                // Returns null after Dispose.
                return featureDataBase.GetWellInfo(measurementID, column, row);
            }
        }

        /// <summary>
        ///     設定されているFeatureDBからウェル情報を取得します。
        /// </summary>
        /// <param name="id">ウェルID</param>
        /// <returns>ウェル情報</returns>
        public WellInfo GetWellInfo(int id)
        {
            if (featureDataBase == null)
            {
                return null;
            }
            lock (lockObjeFDB)
            {
                // Looks the well up by its ID instead of by measurement, column and row; returns
                // null after Dispose.
                return featureDataBase.GetWellInfo(id);
            }
        }
        
        /// <summary>
        ///     設定されているFeatureDBからウェルIDを取得します。
        /// </summary>
        /// <param name="measurementID">計測番号</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <returns>ウェルID</returns>
        public int GetWellID(int measurementID, int column, int row)
        {
            if (featureDataBase == null)
            {
                // -1 is the answer after Dispose.
                return -1;
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetWellID(measurementID, column, row);
            }
        }

        /// <summary>
        ///     設定されているFeatureDBからウェル情報リストを取得します。
        /// </summary>
        /// <param name="measurementID">計測ID</param>
        /// <returns>ウェル情報のリスト</returns>
        public List<WellInfo> GetWellInfoList(int measurementID)
        {
            if (featureDataBase == null)
            {
                return new List<WellInfo>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.GetWellInfoList(measurementID);
            }
        }

        /// <summary>
        ///     FeatureDBからデータを取得します。
        /// </summary>
        /// <param name="objName">カラムオブジェクト名</param>
        /// <param name="id">対象のID</param>
        /// <param name="getLink">リンク情報を取得するか</param>
        /// <returns>取得したオブジェクトデータ</returns>
        public ObjectData SelectObject(string objName, long id, bool getLink = false)
        {
            if (featureDataBase == null)
            {
                // Returns ObjectData.NullObjectData after Dispose instead of null.
                return ObjectData.NullObjectData;
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.SelectObject(objName, id, getLink);
            }
        }

        /// <summary>
        ///     オブジェクト情報をウェル情報より取得します。
        /// </summary>
        /// <param name="objName">カラムオブジェクト名</param>
        /// <param name="measurementID">計測ID</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <param name="timepoint">タイムポイント</param>
        /// <param name="z">Z(null指定の場合は取得しない)</param>
        /// <param name="getLink">リンク情報を取得するか</param>
        /// <returns></returns>
        public List<ObjectData> SelectObjectInWell(string objName, int measurementID, int column, int row,
            int timepoint, int? z = null, bool getLink = false)
        {
            if (featureDataBase == null)
            {
                return new List<ObjectData>();
            }
            lock (lockObjeFDB)
            {
                // Unlike SelectObjectInArea and SelectObjectInField, z has a default of null here,
                // so callers may omit it.
                return featureDataBase.SelectObjectInWell(objName, measurementID, column, row, timepoint, z, getLink);
            }
        }

        /// <summary>
        ///     オブジェクト情報をエリア情報より取得します。
        /// </summary>
        /// <param name="objName">カラムオブジェクト名</param>
        /// <param name="measurementID">計測ID</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <param name="area">エリア</param>
        /// <param name="timepoint">タイムポイント</param>
        /// <param name="z">Z(null指定の場合は取得しない)</param>
        /// <param name="getLink">リンク情報を取得するか</param>
        /// <returns></returns>
        public List<ObjectData> SelectObjectInArea(string objName, int measurementID, int column, int row, int area,
            int timepoint, int? z, bool getLink = false)
        {
            if (featureDataBase == null)
            {
                return new List<ObjectData>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.SelectObjectInArea(objName, measurementID, column, row, area, timepoint, z,
                    getLink);
            }
        }

        /// <summary>
        ///     オブジェクト情報をフィールド情報より取得します。
        /// </summary>
        /// <param name="objName">カラムオブジェクト名</param>
        /// <param name="measurementID">計測ID</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <param name="field">フィールド</param>
        /// <param name="timepoint">タイムポイント</param>
        /// <param name="z">Z(null指定の場合は取得しない)</param>
        /// <param name="getLink">リンク情報を取得するか</param>
        /// <returns></returns>
        public List<ObjectData> SelectObjectInField(string objName, int measurementID, int column, int row, int field,
            int timepoint, int? z, bool getLink = false)
        {
            if (featureDataBase == null)
            {
                return new List<ObjectData>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.SelectObjectInField(objName, measurementID, column, row, field, timepoint, z,
                    getLink);
            }
        }

        /// <summary>
        ///     指定した計測番号のタイムラプス解析結果を取得します。
        /// </summary>
        /// <param name="measurementID">計測番号</param>
        /// <returns>タイムラプス解析結果情報</returns>
        public List<TimeSTAData> SelectTimeSTAData(int measurementID, int column, int row)
        {
            if (featureDataBase == null)
            {
                return new List<TimeSTAData>();
            }
            lock (lockObjeFDB)
            {
                // The three SelectTimeSTAData overloads all take int parameters, so only the
                // argument count picks one. (1, 2, 3) means measurement 1, column 2, row 3, while
                // (1, 2) means measurement 1 at timepoint 2.
                return featureDataBase.SelectTimeSTAData(measurementID, column, row);
            }
        }
        
        /// <summary>
        ///     指定した計測ID、タイムポイントより、集計タイムラプス解析テーブルの情報を取得します。
        /// </summary>
        /// <param name="measurementID">計測ID</param>
        /// <param name="timepoint">タイムポイント</param>
        /// <returns>タイムラプス解析結果</returns>
        public List<TimeSTAData> SelectTimeSTAData(int measurementID, int timepoint)
        {
            if (featureDataBase == null)
            {
                return new List<TimeSTAData>();
            }
            lock (lockObjeFDB)
            {
                return featureDataBase.SelectTimeSTAData(measurementID, timepoint);
            }
        }

        /// <summary>
        ///     指定した計測ID・カラム・ロウ、タイムポイントより、集計タイムラプス解析テーブルの情報を取得します。
        /// </summary>
        /// <param name="measurementID">計測ID</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <param name="timepoint">タイムポイント</param>
        /// <returns>タイムラプス解析結果</returns>
        public List<TimeSTAData> SelectTimeSTAData(int measurementID, int column, int row, int timepoint)
        {
            if (featureDataBase == null)
            {
                return new List<TimeSTAData>();
            }
            lock (lockObjeFDB)
            {
                // With four arguments the call is read as measurement, column, row and timepoint;
                // the result is an empty list after Dispose.
                return featureDataBase.SelectTimeSTAData(measurementID, column, row, timepoint);
            }
        }

        /// <summary>
        ///     指定した計測ID・カラム・ロウについて集計タイムラプス解析テーブルの情報を計算し、既存情報を削除し結果を設定します。
        /// </summary>
        /// <param name="measurementID">計測ID</param>
        /// <param name="column">カラム</param>
        /// <param name="row">ロウ</param>
        /// <param name="timePoint">タイムポイント</param>
        /// <param name="dateTime">測定日時</param>
        /// <param name="elapsdTime">経過時間(秒)</param>
        /// <returns>処理結果</returns>
        public ResultObj CalcTimeSTAData(int measurementID, int column, int row, int timePoint, DateTimeOffset dateTime,
            int elapsdTime)
        {
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                // Uses the same own-transaction pattern as SetReagent. When this call opened the
                // transaction, the removal of existing rows and the writing of new results
                // described in the summary are committed or rolled back together.
                bool isTranceaction = false;
                if (!this.featureDataBase.IsTransaction)
                {
                    this.featureDataBase.BeginTransaction();
                    isTranceaction = true;
                }
                var result = featureDataBase.CalcTimeSTAData(measurementID, column, row, timePoint, dateTime,
                    elapsdTime);
                if (isTranceaction)
                {
                    if (result.Result)
                    {
                        this.featureDataBase.Commit();
                    }
                    else
                    {
                        this.featureDataBase.Rollback();
                    }
                }
                return result;
            }
        }

        /// <summary>
        ///     指定したテーブルにデータを挿入します。<br />
        ///     各値とキー名が一致するように設定してください。
        /// </summary>
        /// <param name="table">対象テーブル</param>
        /// <param name="staticValueDic">静的な値<see cref="FeatureDBField" /></param>
        /// <param name="values">各値</param>
        /// <returns>結果</returns>
        public ResultObj InsertData(string table, Dictionary<string, object> staticValueDic, Dictionary<string, Array> values)
        {
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                bool isTranceaction = false;
                if (!this.featureDataBase.IsTransaction)
                {
                    this.featureDataBase.BeginTransaction();
                    isTranceaction = true;
                }
                // Uses the same own-transaction pattern. Inside a caller's
                // BeginTransactionFeatureDB, a failed insert is not rolled back here, and a
                // successful one is committed only at EndTransactionFeatureDB.
                var result = featureDataBase.InsertData(table, staticValueDic, values);
                if (isTranceaction)
                {
                    if (result.Result)
                    {
                        this.featureDataBase.Commit();
                    }
                    else
                    {
                        this.featureDataBase.Rollback();
                    }
                }
                return result;
            }
        }
        
        /// <summary>
        ///     指定したパラメータと一致するデータにリンクされていないオブジェクトに関するデータをFeatureDBから削除します。
        /// </summary>
        /// <param name="wellID">ウェルID</param>
        /// <param name="field">フィールド</param>
        /// <param name="timepoint">タイムポイント</param>
        /// <returns>正常に終了したか</returns>
        public ResultObj RemoveNoLinkObjectOfFeatureDB(int wellID, int field, int timepoint)
        {
            if (featureDataBase == null)
            {
                return ResultObj.NothingFeatureDB;
            }
            lock (lockObjeFDB)
            {
                bool isTranceaction = false;
                if (!this.featureDataBase.IsTransaction)
                {
                    this.featureDataBase.BeginTransaction();
                    isTranceaction = true;
                }
                // Forwards to RemoveNoLinkObject on the wrapped instance. A failed removal is
                // rolled back only when this call began the transaction.
                var result = featureDataBase.RemoveNoLinkObject(wellID, field, timepoint);
                if (isTranceaction)
                {
                    if (result.Result)
                    {
                        this.featureDataBase.Commit();
                    }
                    else
                    {
                        this.featureDataBase.Rollback();
                    }
                }
                return result;
            }
        }

        #endregion FeatureDB Operation
        #region IDisposable

        /// <summary>
        ///     使用しているDBコネクションを切断し、Writeのトランザクションも終了します。<br />
        /// </summary>
        public void Dispose()
        {
            // Later Dispose calls do nothing, because the field is already null and this block is
            // skipped.
            if (featureDataBase != null)
            {
                lock (lockObjeFDB)
                {
                    // Disposes and clears the instance while holding the lock, so this cannot
                    // happen in the middle of another locked call. Most later calls then take
                    // their disposed-state return.
                    featureDataBase.Dispose();
                    featureDataBase = null;
                }
            }
        }

        #endregion IDisposable
    }
}
