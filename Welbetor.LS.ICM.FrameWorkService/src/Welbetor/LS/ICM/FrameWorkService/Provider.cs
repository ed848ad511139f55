/*
 * Acts as the single process-wide entry point for logging and alarms. Current lazily builds one
 * Provider under a lock; that first construction fills any empty static path with a default, opens
 * the system log and loads the alarm definitions once. The static AlarmDefineFolder,
 * AlarmDefineFile and SystemLogOutputFolder must therefore be set before Current is first read.
 * Every RaiseAlarm, RaiseCaution and RaiseError overload funnels into the eight-argument
 * RaiseAlarm. That overload looks up the definition by numeric code, builds an object of the
 * requested kind, writes it to the log and then fires AlarmOccurred. Write failures reported by
 * the logger are relayed through this class's own events.
 */
using System;
using System.Collections.Generic;
namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// フレームワークのプロバイダを提供するクラス。
    /// </summary>
    public class Provider
    {
        /// <summary>
        /// Lock object that guards creation of the singleton, so concurrent first calls to Current
        /// build only one Provider.
        /// </summary>
        private static object syncObj = new object();

        /// <summary>
        /// シングルトン静的インスタンス
        /// </summary>
        private static Provider singleton;

        /// <summary>
        /// アラーム情報辞書
        /// </summary>
        AlarmInfoDictionary alarmInfoDictionary;

        /// <summary>
        /// シングルトンインスタンスを取得します。
        /// </summary>
        public static Provider Current
        {
            get
            {
                // The lock is taken on every read, not only the first, so each access pays for it
                // even after the instance exists.
                lock (syncObj)
                {
                    if (singleton == null)
                    {
                        singleton = new Provider();
                    }
                    return singleton;
                }

            }
        }

        /// <summary>
        /// アラーム定義ファイルのフォルダパス
        /// 本プロパティの生成時よりも前に値を設定する必要がある。
        /// </summary>
        public static string AlarmDefineFolder { get; set; }

        /// <summary>
        /// アラーム定義ファイルのファイル名
        /// 本プロパティの生成時よりも前に値を設定する必要がある。
        /// </summary>
        public static string AlarmDefineFile { get; set; }

        /// <summary>
        /// システムログファイルの格納フォルダパス
        /// 本プロパティの生成時よりも前に値を設定する必要がある。
        /// </summary>
        public static string SystemLogOutputFolder { get; set; }

        /// <summary>
        /// プログラム起動からのレーザーごとの照射時間[ms](光源番号ごと)。レーザー交換画面と自己診断が
        /// レーザーログの積算時間に足して読む。
        /// </summary>
        public System.Collections.Generic.Dictionary<int, long> LaserTotalEmissionTimeDic { get; } = new System.Collections.Generic.Dictionary<int, long>();

        /// <summary>
        /// アラームが発生した際に通知するイベント
        /// </summary>
        public event EventHandler<AlarmBase> AlarmOccurred = delegate { };

        /// <summary>
        /// 注意報が発生した際に通知するイベント
        /// </summary>
        [Obsolete("使われていない")]
        public event EventHandler<Caution> CautionOccurred = delegate { };

        /// <summary>
        /// 警報が発生した際に通知するイベント
        /// </summary>
        [Obsolete("使われていない")]
        public event EventHandler<Error> ErrorOccurred = delegate { };

        /// <summary>
        /// Relays system-log write failures from the logger; it has no empty default handler, so
        /// the relay method checks for null.
        /// </summary>
        public event Action<Exception> OccurredWriteSystemLogError;

        public event Action<Exception> OccurredWriteMeasurementLogError;

        /// <summary>
        /// Private, so Current is the only way to obtain an instance. The logger's error events are
        /// hooked before the system log is opened.
        /// </summary>
        Provider()
        {
            // A default is stored back into the static property, so a later parameterless
            // OpenSystemLog reuses the same folder.
            if (string.IsNullOrEmpty(SystemLogOutputFolder)) SystemLogOutputFolder = Util.FolderUtil.GetSystemLog();
            Logger = new LogManager();

            Logger.OccurredWriteSystemLogError += new Action<Exception>(Logger_OccurredWriteSystemLogError);
            Logger.OccurredWriteMeasurementLogError += new Action<Exception>(Logger_OccurredWriteMeasurementLogError);

            Logger.OpenSystemLog(SystemLogOutputFolder);

            // Folder and file name fall back to the startup folder and AlarmDefine.xml, and the
            // dictionary is loaded only here, so changing these properties after construction has
            // no effect on this instance.
            if (string.IsNullOrEmpty(AlarmDefineFolder)) AlarmDefineFolder = Util.FolderUtil.GetAppStartupFolder();
            if (string.IsNullOrEmpty(AlarmDefineFile)) AlarmDefineFile = "AlarmDefine.xml";

            alarmInfoDictionary = new AlarmInfoDictionary(AlarmDefineFolder, AlarmDefineFile);

        }

        /// <summary>
        ///　ロガー
        /// </summary>
        LogManager Logger { get; set; }



        /// <summary>
        /// システムログを書きこみ可能な状態か否かを取得する。
        /// </summary>
        public bool IsOpenSystemLog { get { return Logger.SystemLog.IsOpen; } }



        /// <summary>
        /// Exposes the same dictionary the raise methods use, so lookups made through it follow the
        /// language selected via AlarmInfoLanguage.
        /// </summary>
        public AlarmInfoDictionary AlarmInfoDictionary { get { return alarmInfoDictionary; } }

        /// <summary>
        /// システムログのファイル名の接頭辞
        /// </summary>
        public string SystemLogPrefix { get { return LogManager.SystemLogPrefix; } }


        /// <summary>
        /// Reopens using the current value of the static SystemLogOutputFolder, which may differ
        /// from the folder used at construction if it was reassigned.
        /// </summary>
        public void OpenSystemLog()
        {
            Logger.OpenSystemLog(SystemLogOutputFolder);
        }

        /// <summary>
        /// トレースログの出力を抑止するかどうかを指定する。
        /// </summary>
        public bool SuppressesTraceLog { get { return this.Logger.SuppressesTraceLog; } set { this.Logger.SuppressesTraceLog = value; } }

        /// <summary>
        /// 計測ログの取得を開始する。
        /// </summary>
        /// <param name="outputFolder">計測ログのファイルを出力するフォルダのパス。</param>
        public void OpenMeasurementLog(string outputFolder)
        {
            Logger.OpenMeasurementLog(outputFolder);
        }

        /// <summary>
        /// 計測ログの取得を終了する。
        /// 異常終了時は取得を終了しない。
        /// </summary>
        public void CloseMeasurementLog()
        {
            Logger.CloseMeasurementLog();
        }

        /// <summary>
        /// アプリケーションを終了する前にフレームワークの後始末を行う。
        /// フレームワークを利用するアプリケーションは、必ずアプリケーションの終了直前に、または装置機能を終了する直前にこのメソッドを明示的に呼び出さなければならない。
        /// アプリケーションが何らかの原因で終了処理をさせられずに終了した場合は、その対応は呼び出し側が行わなければならない。
        /// </summary>
        public void FinalizeProcess()
        {
            // Closes the logger; nothing in this class reopens logs automatically afterwards.
            Logger.Close();
        }


        /// <summary>
        /// 読み込んだアラーム定義の表示言語リストを取得する。
        /// </summary>
        public List<Lang> AlarmInfoLanguages { get { return alarmInfoDictionary.Languages; } }

        /// <summary>
        /// アラーム情報の表示言語を取得または設定する。
        /// </summary>
        public Lang AlarmInfoLanguage
        {
            get { return alarmInfoDictionary.SelectedLanguage; }
            // The selection is held in the shared dictionary, so it applies to every later lookup
            // and raise on the singleton.
            set { alarmInfoDictionary.SelectedLanguage = value; }
        }

        /// <summary>
        /// 指定したコードに対応するアラーム情報を取得する。
        /// </summary>
        /// <param name="code">アラームのコード。</param>
        /// <returns>アラーム情報。</returns>
        public AlarmInfo GetAlarmInfo(AlarmDefines code)
        {
            // The enum value is passed as its number, e.g. AlarmDefines.LaserNotFound becomes
            // 2001.
            return alarmInfoDictionary.GetAlarmInfo((int)code);
        }

        /// <summary>
        /// 指定したコードをもつアラームを通知する。
        /// </summary>
        /// <param name="code">アラームのコード。</param>
        public void RaiseAlarm(AlarmDefines code)
        {
            // The code-only overload raises an Alarm with showsOnModalDialog false and no buttons,
            // callback, arguments or causing command.
            RaiseAlarm(EAlarmKind.Alarm, code, false, null, null, null, null, null);
        }


        /// <summary>
        /// 指定したコードをもつアラームを通知する。
        /// </summary>
        /// <param name="code">アラームのコード。</param>
        public void RaiseAlarm(AlarmDefines code, bool? showsOnModalDialog)
        {
            RaiseAlarm(EAlarmKind.Alarm, code, showsOnModalDialog, null, null, null, null, null);
        }


        /// <summary>
        /// 指定したコードをもつアラームを通知する。
        /// </summary>
        /// <param name="code">アラームのコード。</param>
        public void RaiseAlarm(AlarmDefines code, bool? showsOnModalDialog, string causedCommand)
        {
            RaiseAlarm(EAlarmKind.Alarm, code, showsOnModalDialog, null, null, null, null, causedCommand);
        }

        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        /// <param name="code">警報のコード。</param>
        /// <param name="dialogButtons">ダイアログに表示するボタンの配列。</param>
        public void RaiseAlarm(AlarmDefines code, bool? showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback)
        {
            RaiseAlarm(EAlarmKind.Alarm, code, showsOnModalDialog, dialogButtons, dialogResultCallback, null, null, null);
        }


        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        public void RaiseAlarm(AlarmDefines code, bool? showsOnModalDialog, string[] msgArgs, string[] actArgs)
        {
            RaiseAlarm(EAlarmKind.Alarm, code, showsOnModalDialog, null, null, msgArgs, actArgs, null);
        }

        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        public void RaiseAlarm(AlarmDefines code, bool? showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback, string[] msgArgs, string[] actArgs)
        {
            RaiseAlarm(EAlarmKind.Alarm, code, showsOnModalDialog, dialogButtons, dialogResultCallback, msgArgs, actArgs, null);
        }

        /// <summary>
        /// 指定したコードの警報を、メッセージの {0} に information1 を入れて通知する。
        /// </summary>
        public void RaiseAlarm(EAlarmKind kind, AlarmDefines code, bool? showsOnModalDialog, string information1)
        {
            // The single string becomes a one-element msgArgs array; actArgs stays null.
            RaiseAlarm(kind, code, showsOnModalDialog, null, null, new[] { information1 }, null, null);
        }

        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        public void RaiseAlarm(EAlarmKind kind, AlarmDefines code, bool? showsOnModalDialog, EDialogButton[] dialogButtons = null, Action<EDialogButton> dialogResultCallback = null, string[] msgArgs = null, string[] actArgs = null, string causedCommand = null)
        {
            // The definition is looked up before the object is built, and info is used directly on
            // the following lines, so the code must have a definition in the loaded file.
            AlarmInfo info = alarmInfoDictionary.GetAlarmInfo((int)code);
            // The kind only chooses the concrete type; ContinueOrQuit and any unlisted value
            // produce an Alarm.
            AlarmBase alarm = GenInstance(kind);
            alarm.Info = info;
            // Local time is recorded; the encoder's zzz pattern keeps the UTC offset with it.
            alarm.Occurred = DateTime.Now;
            alarm.ShowsOnModalDialog = showsOnModalDialog;
            // The title is copied from the definition at raise time, while MsgArgs and ActArgs are
            // kept as given.
            alarm.Title = info.Title;
            alarm.MsgArgs = msgArgs;
            alarm.ActArgs = actArgs;
            alarm.DialogButtons = dialogButtons;
            alarm.DialogResultCallback = dialogResultCallback;
            alarm.CausedCommand = causedCommand;
            RaiseAlarm(alarm);
        }

        private AlarmBase GenInstance(EAlarmKind kind)
        {
            switch (kind)
            {
                case EAlarmKind.Alarm:
                    return new Alarm();
                case EAlarmKind.Caution:
                    return new Caution();
                case EAlarmKind.Error:
                    return new Error();
                case EAlarmKind.MaintenanceInfo:
                    return new MaintenanceInfo();
                default:
                    return new Alarm();
            }
        }


        /// <summary>
        /// 指定されたアラームを通知する。
        /// </summary>
        /// <param name="alarm"></param>
        public void RaiseAlarm(AlarmBase alarm)
        {
            // The record is logged before subscribers are notified, so it is written even if a
            // handler throws.
            Logger.WriteObj(alarm);
            // AlarmOccurred starts with an empty delegate, so it is never null here. A handler's
            // exception skips later handlers and propagates to the caller of RaiseAlarm.
            AlarmOccurred(this, alarm);
        }

        /// <summary>
        /// 指定したコードのアラームの回復を通知する。
        /// このメソッドを通じてイベントを発生させることはない。
        /// </summary>
        /// <param name="code">アラームのコード。</param>
        public void RemoveAlarm(AlarmDefines code)
        {
            throw new NotImplementedException("アラームの回復とライフタイム管理について仕様が未決定のため未実装。");
        }


        /// <summary>
        /// 指定したコードをもつ注意報を通知する。
        /// </summary>
        /// <param name="code">注意報のコード。</param>
        public void RaiseCaution(AlarmDefines code)
        {
            // Cautions default to no modal dialog, the same as the code-only alarm overload.
            RaiseAlarm(EAlarmKind.Caution, code, false, null, null, null, null, null);
        }

        /// <summary>
        /// 指定したコードをもつ注意報を通知する。
        /// </summary>
        /// <param name="code">注意報のコード。</param>
        public void RaiseCaution(AlarmDefines code, bool showsOnModalDialog)
        {
            RaiseAlarm(EAlarmKind.Caution, code, showsOnModalDialog, null, null, null, null, null);
        }

        /// <summary>
        /// 指定したコードの注意報を通知する。
        /// </summary>
        /// <param name="code">注意報のコード。</param>
        /// <param name="dialogButtons">ダイアログに表示するボタンの配列。</param>
        public void RaiseCaution(AlarmDefines code, bool showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback)
        {
            RaiseAlarm(EAlarmKind.Caution, code, showsOnModalDialog, dialogButtons, dialogResultCallback, null, null, null);
        }

        /// <summary>
        /// 指定したコードの注意報を通知する。
        /// </summary>
        public void RaiseCaution(AlarmDefines code, bool showsOnModalDialog, string[] msgArgs, string[] actArgs)
        {
            RaiseAlarm(EAlarmKind.Caution, code, showsOnModalDialog, null, null, msgArgs, actArgs, null);
        }

        /// <summary>
        /// 指定したコードの注意報を通知する。
        /// </summary>
        public void RaiseCaution(AlarmDefines code, bool showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback, string[] msgArgs, string[] actArgs)
        {
            RaiseAlarm(EAlarmKind.Caution, code, showsOnModalDialog, dialogButtons, dialogResultCallback, msgArgs, actArgs, null);
        }
        /// <summary>
        /// Unlike the other RaiseCaution overloads, this one takes a nullable dialog flag and a
        /// causing command.
        /// </summary>
        public void RaiseCaution(AlarmDefines code, bool? showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback, string[] msgArgs, string[] actArgs, string causedCommand)
        {
            RaiseAlarm(EAlarmKind.Caution, code, showsOnModalDialog, dialogButtons, dialogResultCallback, msgArgs, actArgs, causedCommand);
        }

        /// <summary>
        /// 指定したコードをもつ警報を通知する。
        /// </summary>
        /// <param name="code">警報のコード。</param>
        public void RaiseError(AlarmDefines code)
        {
            // Delegates to the two-argument overload with false, which then raises an Error kind.
            RaiseError(code, false);
        }

        /// <summary>
        /// 指定したコードをもつ警報を通知する。
        /// </summary>
        /// <param name="code">警報のコード。</param>
        public void RaiseError(AlarmDefines code, bool showsOnModalDialog)
        {
            RaiseAlarm(EAlarmKind.Error, code, showsOnModalDialog, null, null, null, null, null);
        }

        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        /// <param name="code">警報のコード。</param>
        /// <param name="dialogButtons">ダイアログに表示するボタンの配列。</param>
        public void RaiseError(AlarmDefines code, bool showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback)
        {
            RaiseAlarm(EAlarmKind.Error, code, showsOnModalDialog, dialogButtons, dialogResultCallback, null, null, null);
        }


        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        public void RaiseError(AlarmDefines code, bool showsOnModalDialog, string[] msgArgs, string[] actArgs)
        {
            RaiseAlarm(EAlarmKind.Error, code, showsOnModalDialog, null, null, msgArgs, actArgs, null);
        }

        /// <summary>
        /// 指定したコードの警報を通知する。
        /// </summary>
        public void RaiseError(AlarmDefines code, bool showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback, string[] msgArgs, string[] actArgs)
        {
            RaiseAlarm(EAlarmKind.Error, code, showsOnModalDialog, dialogButtons, dialogResultCallback, msgArgs, actArgs, null);
        }
        /// <summary>
        /// Unlike the other RaiseError overloads, this one takes a nullable dialog flag and a
        /// causing command.
        /// </summary>
        public void RaiseError(AlarmDefines code, bool? showsOnModalDialog, EDialogButton[] dialogButtons, Action<EDialogButton> dialogResultCallback, string[] msgArgs, string[] actArgs, string causedCommand)
        {
            RaiseAlarm(EAlarmKind.Error, code, showsOnModalDialog, dialogButtons, dialogResultCallback, msgArgs, actArgs, causedCommand);
        }


        /// <summary>
        /// 合計ログ容量が、指定したログ容量になるようにログの古いファイルを削除する
        /// </summary>
        /// <param name="LogMaxCount">システムログファイルの保存容量 1 増えると 5Mbyte</param>
        public void DeleteOldLog(int LogMaxCount)
        {
            // The count is passed to the logger unchanged; the logger decides which files to
            // delete.
            this.Logger.DeleteOldLog(LogMaxCount);
        }


        /// <summary>
        /// ログを出力する
        /// </summary>
        /// <param name="logObj">出力するログオブジェクト</param>
        public void WriteLog(object logObj)
        {
            // Any object is accepted; how it is encoded is left to the logger.
            this.Logger.WriteObj(logObj);
        }


        /// <summary>
        /// Builds an alarm of the given kind like RaiseAlarm but sets only Info and Occurred and
        /// only writes it to the log. No title or arguments are set and AlarmOccurred is not fired.
        /// </summary>
        public void WriteAlarm(EAlarmKind kind, AlarmDefines code)
        {
            AlarmInfo info = alarmInfoDictionary.GetAlarmInfo((int)code);
            AlarmBase alarm = GenInstance(kind);
            alarm.Info = info;
            alarm.Occurred = DateTime.Now;
            WriteLog(alarm);
        }

        void Logger_OccurredWriteSystemLogError(Exception ex)
        {
            // Copying the event to a local keeps a handler removed on another thread, between the
            // null check and the call, from making the call fail.
            Action<Exception> handler = OccurredWriteSystemLogError;
            if (handler != null) handler(ex);
        }


        void Logger_OccurredWriteMeasurementLogError(Exception ex)
        {
            // Same local-copy pattern as the system-log relay, applied to measurement-log write
            // failures.
            Action<Exception> handler = OccurredWriteMeasurementLogError;
            if (handler != null) handler(ex);
        }

    }
}
