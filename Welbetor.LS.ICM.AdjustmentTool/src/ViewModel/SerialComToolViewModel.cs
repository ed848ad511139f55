/*
 * Holds up to two serial ports and hands CommandText to a CommandSender that calls Send for each
 * line. Send routes SNAP lines to CameraSnapSave and sends the others to the port chosen by
 * PortNumber. It echoes both the sent and the received text into the view through delegates run on
 * the dispatcher thread. When the text has SNAP lines, StartCameraOccypy runs before sending, and
 * ReleaseCameraOccypy runs when the sender reports JobDone. Completion candidates come from the
 * command list. The IComPortChangable members act only on port 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.View;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// シリアル通信ツールの ViewModel。入力したコマンド(1行1コマンド)をポート1か2へ送り、送信と受信を
    /// 表示する。"SNAP,番号,ファイル名" の行は送らずに、カメラツールで撮影して保存する。
    /// </summary>
    public class SerialComToolViewModel : ViewModelBase, IComPortChangable
    {
        /// <summary>カメラで撮影する行の先頭</summary>
        public const string SnapCommandName = "SNAP";

        private readonly Dispatcher dispatcher;
        /// <summary>
        /// Created with Send as its per-line callback; its JobDone event resets IsSending.
        /// </summary>
        private readonly CommandSender sender;
        private string commandText = string.Empty;
        private bool isContinuous;
        private int maxCount = 1;
        /// <summary>
        /// Any value other than 2 sends to port 1.
        /// </summary>
        private int portNumber = 1;
        private bool isSending;
        private CommandList intelliSenseCommands = new CommandList();
        private List<ICMCommandDetail> details = new List<ICMCommandDetail>();

        /// <summary>
        /// 装置のポート(1)と、もう一つのポート(2)を開く。開けないポートは null のまま。
        /// </summary>
        public SerialComToolViewModel(string port1, string port1Name, int baudRate1, string port2, int baudRate2,
            bool isTraceable, bool isICM, bool isGasMixer, Dispatcher dispatcher, Lang lang, bool isYMGMode)
            : this(dispatcher, isTraceable)
        {
            this.Lang = lang;
            this.Port1Name = port1Name;
            this.IsICM = isICM;
            this.IsGasMixer = isGasMixer;
            this.IsYMGMode = isYMGMode;
            // 既定のコマンドファイル(フォルダが無い時だけ作る)
            if (isICM)
            {
                MakeCombinationCommandManager.GetDefalutICM(FolderUtil.GetTool());
            }
            else
            {
                MakeCombinationCommandManager.GetDefalutCV1000(FolderUtil.GetTool());
            }
            // Open returns null when the port cannot be opened, so Remoto1 may be null.
            this.Remoto1 = Open(port1, baudRate1);
            // When both names match, port 2 stays null so the same port is not opened twice; sends
            // to port 2 then report it is not open.
            this.Remoto2 = port2 == port1 ? null : Open(port2, baudRate2);
            if (this.Remoto2 != null)
            {
                // Only the second port's client gets the Peer value.
                this.Remoto2.SerialClient.Peer = "PEER";
            }
        }

        /// <summary>
        /// 開いているポート(ガス濃度測定器)で使う
        /// </summary>
        public SerialComToolViewModel(RemoteDeviceSerial remote, bool isTraceable, Dispatcher dispatcher)
            : this(dispatcher, isTraceable)
        {
            this.Lang = Lang.OFF;
            this.IsGasMixer = true;
            // The given port is used as it is and is not opened here.
            this.Remoto1 = remote;
        }

        /// <summary>
        /// Both public constructors chain here first, so the dispatcher, IsTraceable, the sender
        /// and CommandList are set before their bodies run.
        /// </summary>
        private SerialComToolViewModel(Dispatcher dispatcher, bool isTraceable)
        {
            this.dispatcher = dispatcher;
            this.IsTraceable = isTraceable;
            this.sender = new CommandSender(Send);
            this.sender.JobDone += (s, e) =>
            {
                // The camera is released after every job, including jobs without SNAP lines.
                this.ReleaseCameraOccypy?.Invoke();
                this.IsSending = false;
            };
            this.CommandList = LoadCommandList();
        }

        /// <summary>
        /// Any exception while the port is constructed gives null instead of failing the
        /// constructor.
        /// </summary>
        private RemoteDeviceSerial Open(string port, int baudRate)
        {
            try
            {
                var remote = new RemoteDeviceSerial(port, baudRate);
                // IsTraceable is already set by the chained private constructor when this runs.
                remote.SerialClient.propIsTraceable = this.IsTraceable;
                return remote;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region プロパティ

        /// <summary>ポート1(装置)</summary>
        public RemoteDeviceSerial Remoto1 { get; set; }

        /// <summary>ポート2</summary>
        public RemoteDeviceSerial Remoto2 { get; set; }

        /// <summary>ポート1の名前</summary>
        public string Port1Name { get; }

        /// <summary>通信をログに残す</summary>
        public bool IsTraceable { get; set; }

        /// <summary>ICM の装置</summary>
        public bool IsICM { get; }

        /// <summary>ガス濃度測定器につないでいる</summary>
        public bool IsGasMixer { get; }

        /// <summary>YMG モード</summary>
        public bool IsYMGMode { get; }

        /// <summary>入力補完の言語(OFF なら補完しない)</summary>
        public Lang Lang { get; set; }

        /// <summary>入力中の単語</summary>
        public string CurrentCommand { get; set; } = string.Empty;

        /// <summary>入力補完のコマンド一覧(ツールフォルダの CommandList.xml、無ければ空)</summary>
        public CommandList CommandList { get; }

        /// <summary>入力中の単語で始まるコマンド</summary>
        public CommandList IntelliSenseCommands
        {
            get { return intelliSenseCommands; }
            private set
            {
                intelliSenseCommands = value;
                RaisePropertyChanged("IntelliSenseCommands");
            }
        }

        /// <summary>選んだコマンドのパラメータの候補</summary>
        public List<ICMCommandDetail> Details
        {
            get { return details; }
            private set
            {
                details = value;
                RaisePropertyChanged("Details");
            }
        }

        /// <summary>送るコマンド(1行1コマンド)</summary>
        public string CommandText
        {
            get { return commandText; }
            set
            {
                commandText = value;
                RaisePropertyChanged("CommandText");
            }
        }

        /// <summary>送る先(1 か 2)</summary>
        public int PortNumber
        {
            get { return portNumber; }
            set
            {
                portNumber = value;
                RaisePropertyChanged("PortNumber");
            }
        }

        /// <summary>MaxCount 回まで繰り返す</summary>
        public bool IsContinuous
        {
            get { return isContinuous; }
            set
            {
                isContinuous = value;
                RaisePropertyChanged("IsContinuous");
            }
        }

        /// <summary>繰り返す回数</summary>
        public int MaxCount
        {
            get { return maxCount; }
            set
            {
                maxCount = value;
                RaisePropertyChanged("MaxCount");
            }
        }

        /// <summary>送信中</summary>
        public bool IsSending
        {
            get { return isSending; }
            private set
            {
                isSending = value;
                RaisePropertyChanged("IsSending");
            }
        }

        /// <summary>ツールフォルダの AdjustCommand にあるコマンドファイル</summary>
        public List<string> CombinationCommandFiles
        {
            get
            {
                string folder = MakeCombinationCommandManager.GetFolder(FolderUtil.GetTool());
                // The folder is read again each time the property is read. Only file names are
                // returned, and a missing folder gives an empty list.
                return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt").Select(Path.GetFileName).ToList() : new List<string>();
            }
        }

        #endregion

        #region View と カメラツールへの出口

        /// <summary>
        /// The default no-op delegates let Send and Show call these without null checks when no
        /// view is attached.
        /// </summary>
        public Action SendTextBoxScrollToEnd { get; set; } = () => { };
        public Action RecieveTextBoxScrollToEnd { get; set; } = () => { };
        public Action<string> AppendStrToSendTB { get; set; } = text => { };
        public Action<string> AppendStrToRecvTB { get; set; } = text => { };
        public Action ClosePopup { get; set; } = () => { };

        /// <summary>撮影の前にカメラを使い始める(ライブを止める)</summary>
        public Action StartCameraOccypy { get; set; }

        /// <summary>撮影の後にカメラを返す</summary>
        public Action ReleaseCameraOccypy { get; set; }

        /// <summary>撮影して保存する(番号、ファイル名)</summary>
        public Func<int, string, bool> CameraSnapSave { get; set; }

        #endregion

        #region 入力補完

        private static CommandList LoadCommandList()
        {
            try
            {
                // Sets the static default path before Load, so every load of the command list uses
                // the tool folder.
                Serializer<CommandList>.DefaultPath = FolderUtil.GetTool();
                return Serializer<CommandList>.Load() ?? new CommandList();
            }
            catch (Exception)
            {
                // Any load failure, like a null result, gives an empty list so that completion
                // still works.
                return new CommandList();
            }
        }

        /// <summary>入力中の単語で始まるコマンドを補完候補にする</summary>
        public void SetIntelliSenseCommnad()
        {
            var list = new CommandList();
            // An empty word gives an empty candidate list.
            if (!string.IsNullOrEmpty(this.CurrentCommand))
            {
                // Prefix match that ignores case, so "ab" matches "ABC".
                list.AddRange(this.CommandList.Where(c => c.Name.StartsWith(this.CurrentCommand, StringComparison.OrdinalIgnoreCase)));
            }
            this.IntelliSenseCommands = list;
        }

        /// <summary>入力した単語と同じ名前のコマンド(無ければ null)</summary>
        public ICMCommand IsIncludeCommand(string word)
        {
            // Returns the first command whose name matches the word exactly, ignoring case.
            return this.CommandList.FirstOrDefault(c => string.Equals(c.Name, word, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>コマンドのパラメータの候補を出す</summary>
        public void SetDetails(ICMCommand command)
        {
            // A null command or null Details gives an empty list.
            this.Details = command?.Details ?? new List<ICMCommandDetail>();
        }

        #endregion

        #region 送信

        /// <summary>
        /// 1行を送って応答を返す(SNAP の行はカメラで撮影して保存し、その結果を返す)
        /// </summary>
        public string Send(string line)
        {
            // The line is echoed before it is sent, so the view shows it even when sending fails.
            Show(this.AppendStrToSendTB, this.SendTextBoxScrollToEnd, line);
            string reply;
            var items = line.Split(',');
            // A SNAP line needs a first field that equals SNAP exactly after trimming
            // (case-sensitive), a set CameraSnapSave and at least three fields. Any other line
            // goes to a port.
            if (items[0].Trim() == SnapCommandName && this.CameraSnapSave != null && items.Length >= 3)
            {
                // The second field must parse as an integer, and the third is trimmed. For
                // example, "SNAP,3,sample" calls CameraSnapSave(3, "sample").
                reply = this.CameraSnapSave(int.Parse(items[1]), items[2].Trim()) ? "SNAP,OK" : "SNAP,NG";
            }
            else
            {
                var remote = this.PortNumber == 2 ? this.Remoto2 : this.Remoto1;
                if (remote == null)
                {
                    reply = "Port " + this.PortNumber + " is not open.";
                }
                else
                {
                    try
                    {
                        reply = remote.TrySendBaseCommandFromSerialComTool(line);
                    }
                    catch (Exception ex)
                    {
                        // The exception message becomes the reply, so it is echoed and returned
                        // like a normal answer.
                        reply = ex.Message;
                    }
                }
            }
            Show(this.AppendStrToRecvTB, this.RecieveTextBoxScrollToEnd, reply);
            return reply;
        }

        private void Show(Action<string> append, Action scroll, string text)
        {
            Action show = () =>
            {
                append(text + Environment.NewLine);
                scroll();
            };
            // With no dispatcher, or when already on its thread, the text is shown at once;
            // otherwise it is queued with BeginInvoke without waiting.
            if (this.dispatcher == null || this.dispatcher.CheckAccess())
            {
                show();
            }
            else
            {
                this.dispatcher.BeginInvoke(show);
            }
        }

        private RelayCommand startCommand;

        /// <summary>コマンドを送り始める</summary>
        public ICommand StartCommand
        {
            get
            {
                return startCommand ?? (startCommand = new RelayCommand(() =>
                {
                    this.ClosePopup();
                    this.IsSending = true;
                    // Contains checks anywhere in the text and is case-sensitive, so the camera is
                    // occupied before any line is sent.
                    if (this.CommandText.Contains(SnapCommandName))
                    {
                        this.StartCameraOccypy?.Invoke();
                    }
                    // "\r\n" is first turned into "\n" and then every "\n" into "\r\n", so mixed
                    // endings become CRLF without doubling; "A\r\nB\nC" becomes "A\r\nB\r\nC". The
                    // text is sent MaxCount times when continuous and once otherwise.
                    this.sender.Start(this.CommandText.Replace("\r\n", "\n").Replace("\n", "\r\n"), this.IsContinuous, this.IsContinuous ? this.MaxCount : 1, 0);
                }, () => !this.IsSending));
            }
        }

        private RelayCommand stopCommand;

        /// <summary>送るのを止める(送信中のコマンドは終わるまで待つ)</summary>
        public ICommand StopCommand
        {
            get { return stopCommand ?? (stopCommand = new RelayCommand(this.sender.Stop)); }
        }

        private RelayCommand<string> loadCombinationCommand;

        /// <summary>コマンドファイルを読み込んで送るコマンドにする</summary>
        public ICommand LoadCombinationCommand
        {
            get
            {
                // The chosen file replaces CommandText entirely.
                return loadCombinationCommand ?? (loadCombinationCommand = new RelayCommand<string>(fileName =>
                    this.CommandText = File.ReadAllText(Path.Combine(MakeCombinationCommandManager.GetFolder(FolderUtil.GetTool()), fileName))));
            }
        }

        private RelayCommand<int> portSettingCommand;

        /// <summary>ポート1か2の設定画面を開く</summary>
        public ICommand PortSettingCommand
        {
            get
            {
                return portSettingCommand ?? (portSettingCommand = new RelayCommand<int>(number =>
                {
                    var remote = number == 2 ? this.Remoto2 : this.Remoto1;
                    // The dialog gets the port number, the port name, the baud rate (115200 when
                    // there is no port) and the port itself, with this view model as its
                    // DataContext.
                    new PortSettingView(number, remote?.PortName, remote?.SerialClient.PortObj.BaudRate ?? 115200, remote) { DataContext = this }.ShowDialog();
                }));
            }
        }

        #endregion

        #region IComPortChangable

        public void Open()
        {
            // Only port 1 is reopened, and only when it exists and is closed.
            if (this.Remoto1 != null && !this.Remoto1.IsOpened)
            {
                this.Remoto1.ReOpen();
            }
        }

        public void Close()
        {
            // Sending is stopped before port 1 is closed.
            this.sender.Stop();
            if (this.Remoto1 != null && this.Remoto1.IsOpened)
            {
                this.Remoto1.Close();
            }
        }

        public bool CheckConnection()
        {
            // Connected here means only that port 1 exists and is open; no trial communication is
            // made.
            return this.Remoto1 != null && this.Remoto1.IsOpened;
        }

        #endregion
    }
}
