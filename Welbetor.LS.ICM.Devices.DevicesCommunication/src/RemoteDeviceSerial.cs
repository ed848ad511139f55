/*
 * Drives a device over a serial line through a SerialCommunication client, whose port is opened by
 * the constructors. Send, Receive, ReceiveCommand and the base-command methods each clear the last
 * sent and received text, check for cancellation, arm the status timeout, exchange text, and clear
 * the timeout in finally. A base command is sent as the command plus comma-separated arguments,
 * and the reply is parsed into a RemoteDeviceBaseCommandResult; its command name and OK field
 * decide success. When IsTimePredictable is set, these operations return at once. Send and receive
 * failures other than DeviceControlException close the port and surface as RemoteDeviceException.
 */
using System;
using System.Text;
using Welbetor.LS.ICM.FrameWorkService;
using System.Threading;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 通信対象機器。
  /// </summary>
  public class RemoteDeviceSerial : DeviceControlBase
  {
    #region Constructors

    // 正常終了を示す戻り値
    private const string OK = "OK";

    // シリアルポート名
    private string portName;
    
    // 送信データ
    private string sentData;

    // 受信データ
    private string receivedData;

    // シリアルクライアント
    private SerialCommunication sclient;

    /// <summary>
    /// コンストラクタ。
    /// シリアルポートをポート名とボーレートで指定して初期化する。
    /// </summary>
    /// <param name="portName">シリアルポート名</param>
    /// <param name="baudRate">ボーレート</param>
    public RemoteDeviceSerial(string portName, int baudRate)
      : this(null, portName, baudRate)
    { }

    /// <summary>
    /// コンストラクタ。機器制御状態管理用コンテクストを指定して初期化する。
    /// </summary>
    /// <param name="status">状態管理用コンテクスト</param>
    public RemoteDeviceSerial(DeviceControlStatus status)
      : base(status)
    { }

    /// <summary>
    /// コンストラクタ。
    /// シリアルポートをポート名とボーレートで指定して初期化する。
    /// </summary>
    /// <param name="status">状態管理用コンテクスト</param>
    /// <param name="portName">シリアルポート名</param>
    /// <param name="baudRate">ボーレート</param>
    public RemoteDeviceSerial(DeviceControlStatus status, string portName, int baudRate)
      : base(status)
    {
      // Time predictable
      if (IsTimePredictable)
        return;

      // Cancellation is checked before the port is opened, so a cancelled operation does not open
      // it.
      Status.CheckCanceling();

      // クライアント生成
      sclient = new SerialCommunication();
      if (sclient != null)
      {
        // ボーレート設定
        sclient.propBaudRate = baudRate;

        // オープンポート
        sclient.OpenPort(portName);
        // The name is kept for PortName and as the trace label in SendTextInternal and
        // ReceiveTextInternal.
        this.portName = portName;
      }
    }

    /// <summary>
    /// コンストラクタ。
    /// ポート名のみを指定してポートをオープンする。
    /// </summary>
    /// <param name="portName">シリアルポート名</param>
    public RemoteDeviceSerial(String portName) : base(null)
    {
      // 通信クライアントを構築する。
      sclient = new SerialCommunication();

      // Unlike the status-based constructor, this one passes a null status and checks neither
      // IsTimePredictable nor cancellation before opening.
      if (sclient != null)
      {
        // port open
        sclient.OpenPort(portName);
        this.portName = portName;
      }
    }

    // デストラクタ
    ~RemoteDeviceSerial()
    {
      // ポートClose
      Close();
    }
    #endregion

    #region Public Properties

    /// <summary>
    /// 機器等との通信実行時のタイムアウト時間。
    /// </summary>
    /// <returns>タイムアウト時間</returns>
    public int Timeout
    {
      // Value handed to Status.SetTimeout before each exchange; it starts at -1.
      get { return this.timeOut; }
      set { this.timeOut = value; }
    }

    /// <summary>
    /// SerialCommunication クラス定義を取得する。
    /// </summary>
    public SerialCommunication SerialClient
    {
      get { return this.sclient; }
    }

    /// <summary>
    /// 送信したデータを取得する。
    /// </summary>
    /// <returns>送信データ</returns>
    public string SentData
    {
      get { return sentData; }
    }

    /// <summary>
    /// 受信したデータを取得する。
    /// </summary>
    /// <returns>受信データ</returns>
    public string ReceivedData
    {
      get { return this.receivedData; }
    }

    /// <summary>
    /// シリアルポートがオープンしているかどうかを判定する。
    /// </summary>
    public bool IsOpened
    {
      get { return sclient != null && sclient.IsOpened; }
    }

    /// <summary>
    /// シリアルポートのログをトレースするかどうか。
    /// true： トレースする（初期値）、false: トレースしない。
    /// </summary>
    public bool IsLoggingTrace
    {
      get { return this.isLoggingTrace; }
      set { this.isLoggingTrace = value; }
    }

    /// <summary>
    /// シリアルポート名の取得をする。
    /// </summary>
    public string PortName
    {
      get { return portName; }
    }

    /// <summary>
    /// ベースコマンド名が受信データの何番目のフィールドにあるか。
    /// </summary>
    public int CommandNameIndex { get; set; }

    /// <summary>
    /// ベースコマンドの戻り値が返って来るフィールド位置。初期値は 1。
    /// </summary>
    public int ResultIndex { get; set; } = 1;

    /// <summary>
    /// ベースコマンド結果の判定ハンドラ。
    /// 初期値は判定結果をそのまま返す。
    /// </summary>
    public Func<RemoteDeviceBaseCommandResult, bool, bool> CommandResultHandler { get; set; } =
      (RemoteDeviceBaseCommandResult result, bool success) => { return success; };
    #endregion

    #region Public Method

    /// <summary>
    /// シリアルポートが閉じていれば再オープンする。
    /// </summary>
    public void ReOpen()
    {
      // Reopens with the port name the client already holds, and leaves an already open port as it
      // is.
      if (sclient != null)
      {
        if (!IsOpened)
        sclient.OpenPort();
      }
     else
     {
       // No client exists when the status-only constructor was used or the time-predictable path
       // returned early.
       throw new Exception("Serial port object has not initialized. ReOpen()");
     }
    }

    /// <summary>
    /// シリアルポートを閉じる。
    /// </summary>
    public void Close()
    {
      // Time predictable
      if (IsTimePredictable)
        return;

      // Takes the same per-instance lock as the Client property, so closing cannot overlap its
      // null check.
      lock (this)
      {
        if (sclient != null) sclient.ClosePort();
      }
    }

    /// <summary>
    /// 機器にデータを送信する。
    /// </summary>
    /// <param name="text">送信データ</param>
    public void Send(string text)
    {
      // Time predictable
      if (IsTimePredictable)
      {
        return;
      }

      Status.CheckCanceling();
      // Clearing first means SentData and ReceivedData never show text from an earlier exchange if
      // this one fails.
      this.ClearData();

      try
      {
        // Check interrupt.
        Status.CheckCanceling();

        // Set timeout.
        Status.ResetTimedout();
        // The timeout is re-armed on each call and cleared in finally, even when sending throws.
        Status.SetTimeout(Timeout);

        SendTextInternal(text);
      }
      finally
      {
        // クリア
        Status.ClearTimeout();
      }
    }

    /// <summary>
    /// 機器データを受信する。
    /// </summary>
    /// <returns>受信テキスト</returns>
    public string Receive()
    {
      // Time predictable
      if (IsTimePredictable)
      {
        // Callers must expect null here in time-predictable mode.
        return null;
      }

      Status.CheckCanceling();

      // クリア受信データ（文字列）
      this.ClearData();

      try
      {
        Status.CheckCanceling();

        // Set timeout.
        Status.ResetTimedout();
        Status.SetTimeout(Timeout);

        // 受信テキスト（文字列）を返す
        return ReceiveTextInternal(false);

      }
      finally
      {
        Status.ClearTimeout();
      }
    }

    /// <summary>
    /// 機器に送ったコマンドの返答を受信し、配列にして返す。
    /// </summary>
    /// <returns>string[]：返答配列</returns>
    public string[] ReceiveCommand()
    {
      // Time predictable
      if (IsTimePredictable)
      {
        return null;
      }

      Status.CheckCanceling();

      this.ClearData();

      try
      {
        Status.CheckCanceling();

        // Set timeout.
        Status.ResetTimedout();
        Status.SetTimeout(Timeout);

        // Receives with ignoreCancel false, then splits on commas; "A,OK,1" becomes three fields.
        return ReceiveTextInternal(false).Split(DELIMITERS);

      }
      finally
      {
        Status.ClearTimeout();
      }
    }

    /// <summary>
    /// ベースコマンドを機器に送信して戻り値を受信し、結果が OK でなければ例外を送出する。
    /// timeout を指定した場合は、その間だけ読み書きのタイムアウトを変更する。
    /// </summary>
    public void SendBaseCommand(out RemoteDeviceBaseCommandResult result, string command,
      int? timeout = null, params object[] args)
    {
      // Time predictable
      if (IsTimePredictable)
      {
        result = null;
        return;
      }

      // syncRoot is static, so base commands from all RemoteDeviceSerial instances run one at a
      // time, and one call's swapped timeouts cannot leak into another.
      lock (syncRoot)
      {
        // The client's timeouts are saved so that the per-call override can be undone in finally.
        int readTimeoutBackup = SerialClient.PropReadTimeout;
        int writeTimeoutBackup = SerialClient.PropWriteTimeout;
        try
        {
          if (timeout != null)
          {
            // With an override, a read or write that still times out after its retries returns
            // empty or gives up instead of throwing. The retries come from whole seconds: 3000
            // gives three attempts of the port's one-second timeout, and anything under 1000 gives
            // a single attempt.
            SerialClient.propIngoreThrowingTimeoutException = true;
            SerialClient.PropReadTimeout = timeout.Value;
            SerialClient.PropWriteTimeout = timeout.Value;
          }

          // A well-formed reply that is not OK becomes RemoteDeviceBaseCommandException carrying
          // the parsed result. A malformed reply has already thrown RemoteDeviceException inside
          // TrySendBaseCommand.
          if (!TrySendBaseCommand(out result, command, args))
            throw new RemoteDeviceBaseCommandException(
              this, result, "Remote device error: " + result.ReceivedData);
        }
        finally
        {
          if (timeout != null)
          {
            SerialClient.propIngoreThrowingTimeoutException = false;
            SerialClient.PropReadTimeout = readTimeoutBackup;
            SerialClient.PropWriteTimeout = writeTimeoutBackup;
          }
        }
      }
    }

    /// <summary>
    /// ベースコマンドを機器に送信して戻り値を受信し、
    /// 戻り値の結果が OK であれば true、それ以外であれば false を返す。
    /// </summary>
    /// <param name="result">受信コマンド結果</param>
    /// <param name="command">送信コマンド（文字列）</param>
    /// <param name="args">送信引数配列</param>
    /// <returns>結果が OK の場合 true</returns>
    public bool TrySendBaseCommand(out RemoteDeviceBaseCommandResult result, string command,
      params object[] args)
    {
      // result stays null on the time-predictable path, even though true is returned.
      result = null;
      // Time predictable
      if (IsTimePredictable)
        return true;

      Status.CheckCanceling();

      // クリア受信データ（文字列）
      ClearData();

      try
      {

        // Check interrupt.
        Status.CheckCanceling();

        // Set timeout.
        Status.ResetTimedout();
        Status.SetTimeout(Timeout);

        // 送信コマンド文字列を組み立てる
        StringBuilder cmdstr = new StringBuilder(command);
        // args: ICMベースコマンド引数に対して
        if (args != null)
        {
          //null以外の場合は、オブジェクトの文字列表記を、送信データ（文字列）の後に連結する。
          // デリミタ：',' を間に挟んで
          foreach (object arg in args)
          {
            // Each argument is appended after a comma via ToString, so ("MOVE", 10, 20) is sent as
            // "MOVE,10,20". A null element throws NullReferenceException.
            cmdstr.Append(',');
            cmdstr.Append(arg.ToString());
          }
        }

        // 送信して応答を受信する。
        SendTextInternal(cmdstr.ToString());
        // Passing true makes the receive check cancellation after the reply arrives.
        string resstr = ReceiveTextInternal(true);
        // The index settings are copied so the result reads the command name and OK field from the
        // positions this device uses.
        result = new RemoteDeviceBaseCommandResult(resstr) {
          CommandNameIndex=CommandNameIndex,
          ResultIndex=ResultIndex
        };
      }finally
      {
        Status.ClearTimeout();
      }

      try
      {
        // Only the part of command before its first comma is compared with the reply's
        // command-name field. A mismatch, or a reply too short to hold the name or result field,
        // is turned into RemoteDeviceException by the catch below.
        string[] fields = command.Split(DELIMITERS);
        if (result.CommandName != fields[0]) throw new Exception();
        // The comparison with "OK" is exact and case-sensitive; any other text in the result field
        // returns false.
        return result.Result == OK;
      }
      catch (Exception ex)
      {
        throw new RemoteDeviceException(this, "Invalid remote command result", ex);
      }
    }

    /// <summary>
    /// シリアル通信ツール用のベースコマンド送信。応答文字列をそのまま返す。
    /// </summary>
    /// <param name="command">送信コマンド</param>
    /// <returns>受信テキスト</returns>
    public string TrySendBaseCommandFromSerialComTool(string command)
    {
      // Takes the same static lock as SendBaseCommand. Unlike TrySendBaseCommand, it does not skip
      // in time-predictable mode, and it returns the raw reply without parsing or checking it.
      lock (syncRoot)
      {
        Status.CheckCanceling();

        // クリア
        ClearData();

        // 送受信
        try
        {
          // Check interrupt.
          Status.CheckCanceling();
          
          // Set timeout.
          Status.ResetTimedout();
          Status.SetTimeout(Timeout);

          // Send.
          StringBuilder cmdstr = new StringBuilder(command);
          SendTextInternal(cmdstr.ToString());
          string resstr = this.ReceiveTextInternal(true);
          return resstr;
        }
        finally
        {
          Status.ClearTimeout();
        }
      }
    }
    #endregion

    #region DeviceControlBase

    // 割り込み処理は未実装。
    protected override void InterruptDeviceControl()
    {
    }

    // Dispose resources.
    protected override void Dispose()
    {
      // Close port.
      Close();

      // Stop the finalizer from being run.
      GC.SuppressFinalize(this);
    }
    #endregion
    #region Implementation Method

    /// <summary>
    /// 自身のシリアルポートのインスタンスを確認する。
    /// </summary>
    private SerialCommunication Client
    {
      get 
      {
        // Throws RemoteDeviceException when no client exists, as after the status-only constructor
        // or a time-predictable construction.
        lock (this)
        {
          if (sclient == null)
            throw new RemoteDeviceException(this, "SerialPort is not opened.");
          return sclient;
        }
      }
    }

    /// <summary>
    /// 送受信トレース（現在は何も出力しない）。
    /// </summary>
    /// <param name="procName">ルーチン名</param>
    /// <param name="fields">トレース項目</param>
    private void Trace(string procName, params string[] fields)
    {
    }

    /// <summary>
    /// シリアル通信でテキストを送信し、送信データに格納する。
    /// </summary>
    /// <param name="text">送信テキスト</param>
    private void SendTextInternal(string text)
    {
      Trace(portName, "<---", text);

      try
      {
        encoding.GetBytes(text);
        // For an empty string or a closed port, SendOnlyMessage writes nothing and returns a code,
        // and sentData is still recorded afterwards.
        Client.SendOnlyMessage(text);
        sentData = text;
      }
      catch (DeviceControlException ex)
      {
        // Device-control exceptions, including the RemoteDeviceException from Client, pass through
        // without closing the port.
        throw ex;
      }
      catch (Exception ex)
      {
        // Any other failure closes the port and is rethrown as RemoteDeviceException, so ReOpen is
        // needed before the next exchange.
        HandleException("Failed to send: " + text, ex);
      }
    }

    /// <summary>
    /// Receive the response of the device as text message.
    /// </summary>
    /// <param name="ignoreCancel">true の場合、受信後にキャンセルを確認する</param>
    /// <returns>受信テキスト</returns>
    private string ReceiveTextInternal(bool ignoreCancel)
    {
      try
      {
        var rot = new ReceiveState();

        // The client leaves the reply line in propReplyMessage, which is empty if the port was
        // closed. The line is then round-tripped through ASCII bytes, so non-ASCII characters come
        // back as '?'.
        Client.ReceiveOnlyMessage();
        rot.Bytes = encoding.GetBytes(Client.propReplyMessage);

        if (ignoreCancel == true)
        {
          var stateProp = Status;
        }

        if (rot.Exception != null)
          throw rot.Exception;

        receivedData = encoding.GetString(rot.Bytes);
      }
      catch (DeviceControlException ex)
      {
        throw ex;
      }
      catch (Exception ex)
      {
        // Same close-and-wrap handling as sending. HandleException always throws, so the lines
        // below run only on success.
        HandleException("Failed to receive text", ex);
      }

      Trace(portName, "--->", receivedData);

      // キャンセルを確認する。
      if (ignoreCancel)
        Status.CheckCanceling();

      // 受信データ（文字列）を返す。
      return receivedData;
    }

    /// <summary>
    /// 通信エラー時にポートを閉じ、機器例外を送出する。
    /// </summary>
    /// <param name="message">エラーメッセージ</param>
    /// <param name="excep">発生した例外</param>
    private void HandleException(string message, Exception excep)
    {
      // ポートを閉じる。
      Close();

      // 割込み処理
      CheckInterrupt();

      // 駆動通信例外を送出
      throw new RemoteDeviceException(this, message, excep);
    }
    
    /// <summary>
    /// 送受信データをクリアする。
    /// </summary>
    private void ClearData()
    {
      sentData = null;
      receivedData = null;
    }

    /// <summary>
    /// 受信の状態を管理するクラス。
    /// </summary>
    private class ReceiveState
    {
      // 受信完了をスレッド間通信で伝えるためにブロッキングするイベント
      private AutoResetEvent are;

      // 受信データ
      internal byte[] Bytes { get; set; }

      // 受信時に発生した例外
      internal Exception Exception { get; set; }

      // 受信完了通知イベント
      internal AutoResetEvent Event
      {
        get { return are; }
      }

      // コンストラクタ
      internal ReceiveState()
      {
        are = new AutoResetEvent(false);
      }
    }
    #endregion

    // 機器コマンドをデリミタ、','単位で配列に分けている。
    internal static readonly char[] DELIMITERS = new char[] { ',' };

    // 送受信の排他制御用
    private static object syncRoot = new object();
    /// <summary>
    /// ASCII is used both to turn the reply into bytes and back, which fixes the character set of
    /// every received reply.
    /// </summary>
    private readonly System.Text.Encoding encoding = System.Text.Encoding.ASCII;

    private int timeOut = -1;

    // 送受信トレースを行うかどうか
    private bool isLoggingTrace = true;
  }
}
