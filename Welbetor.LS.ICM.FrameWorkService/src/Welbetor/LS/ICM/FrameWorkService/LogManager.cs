/*
 * Routes log objects into a daily system log and an optional per-session measurement log, holding
 * one lock across opening, closing, writing and pruning so records from different threads do not
 * interleave. WriteObj encodes a record outside the lock and writes it to the system log.
 * Operation logs, handled exceptions and alarms other than maintenance information also go to the
 * measurement log. I/O failures in opening and writing are reported through the two error events
 * instead of being thrown. OpenSystemLog must run first, because it records the folder that the
 * daily file name and DeleteOldLog depend on.
 */
using System;
using System.IO;
using System.Linq;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// システムログと計測ログを書き込むクラス。
    /// </summary>
    /// <remarks>
    /// システムログは日ごとのファイル(SystemLog_日付_ユーザー名.txt)、計測ログは開くたびのファイル
    /// (MeasurementLog_日時.txt)に、1レコード1要素のXMLを追記する。
    /// </remarks>
    public class LogManager
    {
        /// <summary>
        /// システムログのファイル名の接頭辞
        /// </summary>
        public const string SystemLogPrefix = "SystemLog_";

        /// <summary>
        /// 計測ログのファイル名の接頭辞
        /// </summary>
        public const string MeasurementLogPrefix = "MeasurementLog_";

        /// <summary>
        /// DeleteOldLog の容量1単位のバイト数(5MB)
        /// </summary>
        private const long LogSizeUnit = 5L * 1024 * 1024;

        /// <summary>
        /// 書き込みの排他用
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// ログのエンコーダ
        /// </summary>
        private readonly LogObjectEncorder encorder = new LogObjectEncorder();

        /// <summary>
        /// システムログの格納フォルダ
        /// </summary>
        private string systemLogFolder;

        /// <summary>
        /// システムログの書き込みに失敗した際に通知するイベント
        /// </summary>
        public event Action<Exception> OccurredWriteSystemLogError = delegate { };

        /// <summary>
        /// 計測ログの書き込みに失敗した際に通知するイベント
        /// </summary>
        public event Action<Exception> OccurredWriteMeasurementLogError = delegate { };

        /// <summary>
        /// システムログ
        /// </summary>
        public LogFile SystemLog { get; } = new LogFile();

        /// <summary>
        /// 計測ログ
        /// </summary>
        public LogFile MeasurementLog { get; } = new LogFile();

        /// <summary>
        /// トレースログの出力を抑止するかどうか
        /// </summary>
        public bool SuppressesTraceLog { get; set; }

        /// <summary>
        /// 指定したフォルダでシステムログを開く。
        /// </summary>
        /// <param name="outputFolder">システムログの格納フォルダ</param>
        public void OpenSystemLog(string outputFolder)
        {
            lock (sync)
            {
                try
                {
                    // The folder is stored before any I/O, so it stays set even if creating the
                    // folder or opening the file fails.
                    systemLogFolder = outputFolder;
                    Directory.CreateDirectory(outputFolder);
                    SystemLog.Open(GetSystemLogPath(DateTime.Now));
                }
                catch (Exception ex)
                {
                    OccurredWriteSystemLogError(ex);
                }
            }
        }

        /// <summary>
        /// 指定したフォルダに新しい計測ログを開く。
        /// </summary>
        /// <param name="outputFolder">計測ログの格納フォルダ</param>
        public void OpenMeasurementLog(string outputFolder)
        {
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(outputFolder);
                    // The name carries the time to the second, so each call starts a new file; two
                    // opens within the same second append to one file.
                    MeasurementLog.Open(Path.Combine(outputFolder, MeasurementLogPrefix + DateTime.Now.ToString(CV1000DateFormat.FileNameFormat) + ".txt"));
                }
                catch (Exception ex)
                {
                    OccurredWriteMeasurementLogError(ex);
                }
            }
        }

        /// <summary>
        /// 計測ログを閉じる。
        /// </summary>
        public void CloseMeasurementLog()
        {
            lock (sync)
            {
                MeasurementLog.Close();
            }
        }

        /// <summary>
        /// すべてのログを閉じる。
        /// </summary>
        public void Close()
        {
            lock (sync)
            {
                MeasurementLog.Close();
                SystemLog.Close();
            }
        }

        /// <summary>
        /// ログオブジェクトを書き込む。
        /// 操作ログ、処理済み例外、アラームは計測ログにも書き込む。
        /// </summary>
        /// <param name="logObj">ログオブジェクト</param>
        public void WriteObj(object logObj)
        {
            if (logObj is TraceLog && SuppressesTraceLog)
            {
                return;
            }

            string record;
            bool toMeasurementLog = false;
            // A failure in encoding is reported as a system log error, and the record is dropped
            // from both files.
            try
            {
                switch (logObj)
                {
                    case OperationLog _:
                        record = encorder.EncordOperationLog(logObj);
                        toMeasurementLog = true;
                        break;
                    case TraceLog _:
                        record = encorder.EncordTraceLog(logObj);
                        break;
                    case ComLog _:
                        record = encorder.EncordCommunicationLog(logObj);
                        break;
                    case HandledException _:
                        record = encorder.EncordHandledException(logObj);
                        toMeasurementLog = true;
                        break;
                    case AlarmBase alarm:
                        record = encorder.EncordAlarm(alarm);
                        // Caution, Error and base alarms go to both files; MaintenanceInfo goes
                        // only to the system log.
                        toMeasurementLog = alarm.GetAlarmKind != EAlarmKind.MaintenanceInfo;
                        break;
                    default:
                        // Any other object, including null, which matches no type pattern, becomes
                        // an informational operation record holding its ToString text, written
                        // only to the system log.
                        record = encorder.EncordOperationLog(new OperationLog { Information = logObj?.ToString() });
                        break;
                }
            }
            catch (Exception ex)
            {
                OccurredWriteSystemLogError(ex);
                return;
            }

            lock (sync)
            {
                if (SystemLog.IsOpen)
                {
                    try
                    {
                        // 日付が変わったら新しい日のファイルに切り替える
                        string path = GetSystemLogPath(DateTime.Now);
                        // The path contains the current date, so a changed path means the first
                        // write after midnight; Open closes the old day's file and opens the new
                        // one.
                        if (path != SystemLog.FilePath)
                        {
                            SystemLog.Open(path);
                        }
                        SystemLog.Write(record);
                    }
                    catch (Exception ex)
                    {
                        OccurredWriteSystemLogError(ex);
                    }
                }

                if (toMeasurementLog && MeasurementLog.IsOpen)
                {
                    try
                    {
                        MeasurementLog.Write(record);
                    }
                    catch (Exception ex)
                    {
                        OccurredWriteMeasurementLogError(ex);
                    }
                }
            }
        }

        /// <summary>
        /// システムログの合計容量が指定の容量以下になるまで、古いファイルから削除する。
        /// 書き込み中のファイルは削除しない。
        /// </summary>
        /// <param name="logMaxCount">保存容量(1 で 5MB)</param>
        public void DeleteOldLog(int logMaxCount)
        {
            lock (sync)
            {
                if (systemLogFolder == null || !Directory.Exists(systemLogFolder))
                {
                    return;
                }

                // The int count is widened to long before multiplying, so large counts do not
                // overflow; for example, 2 gives 10,485,760 bytes.
                long limit = logMaxCount * LogSizeUnit;
                long total = 0;
                // The full path is compared because FileInfo.FullName is absolute while FilePath
                // may be relative.
                string current = SystemLog.FilePath == null ? null : Path.GetFullPath(SystemLog.FilePath);
                // Newest files come first, with ties broken by name, so the running total keeps
                // the most recent files.
                var files = new DirectoryInfo(systemLogFolder).GetFiles(SystemLogPrefix + "*.txt")
                    .OrderByDescending(f => f.LastWriteTime).ThenByDescending(f => f.Name);
                foreach (FileInfo file in files)
                {
                    total += file.Length;
                    // The total still counts deleted files, so once the limit is passed every
                    // older file goes. For example, a 10 MB limit with newest-first sizes of 4, 4,
                    // 4 and 1 MB gives totals of 4, 8, 12 and 13 MB and deletes the last two.
                    // Deletion errors are not caught here and reach the caller.
                    if (total > limit && file.FullName != current)
                    {
                        file.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// 指定した日のシステムログのパス
        /// </summary>
        private string GetSystemLogPath(DateTime day)
        {
            // The user name in the file name gives each account its own daily file. A null
            // systemLogFolder would make Path.Combine throw, and WriteObj calls this only while
            // the system log is open.
            return Path.Combine(systemLogFolder, SystemLogPrefix + day.ToString(CV1000DateFormat.DateFormat) + "_" + Environment.UserName + ".txt");
        }
    }
}
