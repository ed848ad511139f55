/*
 * Wraps an ISerialPort with line-based sending and receiving, and optional logging through
 * Provider.Current. A retry loop stretches the port's one-second timeouts to the longer
 * PropReadTimeout and PropWriteTimeout. The constructor copies the port's default framing into
 * string and number fields, and OpenPort writes them back to the port and opens it. OpenPort first
 * switches to a TestSiteEmulatedSerialPort when the port name is an emulator name. The message
 * methods leave each reply in propReplyMessage for the caller, and most failures are rethrown as
 * plain Exception with a short prefix.
 */
using System;
using System.IO.Ports;

using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
    /// <summary>
    /// シリアル通信ドライバクラス。
    /// </summary>
    public class SerialCommunication
    {
        // ポートオープン設定エラー
        private const int PORT_OPEN_SETTING_ERROR = -10;
        // ポートオープンエラー
        private const int PORT_OPEN_ERROR = -11;
        // 送信メッセージエラー
        private const int SEND_MESSAGE_ERROR = -20;
        // 送信エラー
        private const int SEND_ERROR = -21;
        // 受信エラー
        private const int RECEIVE_ERROR = -25;
        // ポートクローズエラー
        private const int PORT_CLOSE_ERROR = -30;

        // ポートの読み込みタイムアウト（ミリ秒）
        private const int READ_TIMEOUT = 1000;
        // ポートの書き込みタイムアウト（ミリ秒）
        private const int WRITE_TIMEOUT = 1000;

        // 読み込み試行回数
        private int propReadTryCount;
        // 書き込み試行回数
        private int propWriteTryCount;
        // 読み込みタイムアウト
        private int propReadTimeOut;
        // 書き込みタイムアウト
        private int propWriteTimeOut;

        /// <summary>
        /// Framing settings are kept as text or numbers and parsed into the port's enums only in
        /// OpenPort. An invalid string therefore surfaces there as "Port Open Setting Error".
        /// </summary>
        public int propDataBits;
        public string propStopBitsStr;
        public string propHandshakeStr;
        public string propNewLine;
        /// <summary>
        /// Holds the last line read by SendMessage, ReciveMessage or ReceiveOnlyMessage; each
        /// resets it to empty on failure.
        /// </summary>
        public string propReplyMessage;
        public byte[] propReplyByteArray;
        /// <summary>
        /// When true, a read that times out on every retry returns an empty string, and a write
        /// that does so gives up silently, instead of throwing TimeoutException.
        /// </summary>
        public bool propIngoreThrowingTimeoutException;

        // シリアルポート
        private ISerialPort _portObj;

        /// <summary>
        /// 読み込みタイムアウト。1秒単位の試行回数も設定する。
        /// </summary>
        public int PropReadTimeout
        {
            get { return propReadTimeOut; }
            set
            {
                // Integer division sets the retry count. 120000 gives 120 one-second attempts and
                // 2500 gives 2. Anything under 1000 gives 0, which still allows the single first
                // attempt.
                propReadTryCount = value / 1000;
                propReadTimeOut = value;
            }
        }

        /// <summary>
        /// 書き込みタイムアウト。1秒単位の試行回数も設定する。
        /// </summary>
        public int PropWriteTimeout
        {
            get { return propWriteTimeOut; }
            set
            {
                // Same division as for reads; the port's own write timeout stays at WRITE_TIMEOUT.
                propWriteTryCount = value / 1000;
                propWriteTimeOut = value;
            }
        }

        /// <summary>
        /// シリアルポートオブジェクト。
        /// </summary>
        public ISerialPort PortObj
        {
            get { return _portObj; }
        }

        /// <summary>
        /// ポートがオープンしているかどうか。
        /// </summary>
        public bool IsOpened
        {
            get { return _portObj != null && _portObj.IsOpen; }
        }

        /// <summary>
        /// The constructor repeats these initializers, and it also replaces the parity default with
        /// the port's own.
        /// </summary>
        public string propPortName = "COM1";
        public int propBaudRate = 57600;
        public string propParityStr = "None";
        public bool propIsTraceable = true;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public SerialCommunication()
        {
            // A fresh ISerialPort is created here, and its defaults for parity, data bits, stop
            // bits and handshake seed the settings fields.
            _portObj = new ISerialPort();
            propPortName = "COM1";
            propBaudRate = 57600;
            propParityStr = _portObj.Parity.ToString();
            propDataBits = _portObj.DataBits;
            propStopBitsStr = _portObj.StopBits.ToString();
            propHandshakeStr = _portObj.Handshake.ToString();
            // Lines end with a carriage return, which OpenPort gives to the port as NewLine.
            propNewLine = "\r";
            // Both timeouts start at 120000, which is 120 retries of the port's one-second
            // timeout.
            PropReadTimeout = 120000;
            PropWriteTimeout = 120000;
            propReplyMessage = "";
            propReplyByteArray = null;
        }

        /// <summary>
        /// ポート名を指定してポートをオープンする。
        /// </summary>
        public int OpenPort(string portName)
        {
            // The name is stored first, so a later OpenPort() with no argument reopens the same
            // port.
            propPortName = portName;
            return OpenPort();
        }

        /// <summary>
        /// ポートをオープンする。エミュレーター用のポート名の場合は疑似ポートを使う。
        /// </summary>
        public int OpenPort()
        {
            // An emulator name swaps in a TestSiteEmulatedSerialPort. The current object is reused
            // if it already has that name, so reopening does not rebuild the emulator and its
            // window.
            if (TestSiteEmulatedSerialPort.PortNameList.Contains(propPortName))
            {
                if (_portObj == null || _portObj.PortName != propPortName)
                {
                    _portObj = new TestSiteEmulatedSerialPort(propPortName);
                }
            }

            try
            {
                // Settings are applied on every open, so changes to the public fields take effect
                // at the next OpenPort.
                _portObj.PortName = propPortName;
                _portObj.BaudRate = propBaudRate;
                _portObj.Parity = (Parity)Enum.Parse(typeof(Parity), propParityStr);
                _portObj.DataBits = propDataBits;
                _portObj.StopBits = (StopBits)Enum.Parse(typeof(StopBits), propStopBitsStr);
                _portObj.Handshake = (Handshake)Enum.Parse(typeof(Handshake), propHandshakeStr);
                _portObj.NewLine = propNewLine;
                // The port always gets the one-second constants; the longer overall timeout comes
                // from ReadLine and WriteLine retrying.
                _portObj.ReadTimeout = READ_TIMEOUT;
                _portObj.WriteTimeout = WRITE_TIMEOUT;
            }
            catch (Exception ex)
            {
                throw new Exception("Port Open Setting Error. " + ex.Message, ex);
            }

            try
            {
                _portObj.Open();
            }
            catch (Exception ex)
            {
                throw new Exception("Port Open Error. " + ex.Message, ex);
            }
            // Returns 0 on success; failures throw instead of returning the negative codes.
            return 0;
        }

        /// <summary>
        /// メッセージを送信し、応答を受信する。
        /// </summary>
        public int SendMessage(string sndMsg)
        {
            // An empty message returns SEND_MESSAGE_ERROR without touching the port.
            if (sndMsg == "")
            {
                return SEND_MESSAGE_ERROR;
            }

            // Pending input and output are discarded, so the reply read afterwards belongs to this
            // message.
            _portObj.DiscardInBuffer();
            _portObj.DiscardOutBuffer();

            try
            {
                // This write goes to the port directly, without the retry loop, and a failure
                // returns SEND_ERROR instead of throwing.
                _portObj.WriteLine(sndMsg);
            }
            catch (Exception)
            {
                propReplyMessage = "";
                return SEND_ERROR;
            }

            try
            {
                propReplyMessage = ReadLine();
                if (propIsTraceable)
                {
                    // The send is logged only after the reply has been read.
                    Provider.Current.WriteLog(new ComLog() { Direction = ComLog.EDirection.Send, Message = sndMsg, Peer = Peer });
                }
            }
            catch (Exception ex)
            {
                propReplyMessage = "";
                throw new Exception("Send Error. " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// メッセージを送信する（応答は受信しない）。
        /// </summary>
        public int SendOnlyMessage(string sndMsg)
        {
            if (sndMsg == "")
            {
                return SEND_MESSAGE_ERROR;
            }

            // A closed port is skipped without error and still returns 0.
            if (_portObj.IsOpen)
            {
                _portObj.DiscardInBuffer();
                _portObj.DiscardOutBuffer();

                try
                {
                    // Goes through the retrying WriteLine, unlike SendMessage.
                    WriteLine(sndMsg);
                    if (propIsTraceable)
                    {
                        Provider.Current.WriteLog(new ComLog() { Direction = ComLog.EDirection.Send, Message = sndMsg, Peer = Peer });
                    }
                }
                catch (Exception ex)
                {
                    propReplyMessage = "";
                    throw new Exception("Send Error. " + ex.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// 通信相手（ログ用）。
        /// </summary>
        public string Peer { get; set; }

        // タイムアウト時は試行回数まで書き込みを繰り返す。
        private void WriteLine(string sndMes)
        {
            // tryCount rises before each attempt, so with propWriteTryCount 3 the write is tried
            // three times. After the last timeout it rethrows, or breaks out when timeouts are
            // ignored.
            int tryCount = 0;
            while (true)
            {
                try
                {
                    tryCount++;
                    _portObj.WriteLine(sndMes);
                }
                catch (TimeoutException)
                {
                    if (tryCount < propWriteTryCount)
                    {
                        continue;
                    }
                    if (!propIngoreThrowingTimeoutException)
                    {
                        throw;
                    }
                }
                break;
            }
        }

        /// <summary>
        /// バッファを破棄してからメッセージを受信する。
        /// </summary>
        public int ReciveMessage()
        {
            // Unlike ReceiveOnlyMessage, this clears both buffers first and does not check IsOpen.
            _portObj.DiscardInBuffer();
            _portObj.DiscardOutBuffer();
            propReplyMessage = "";

            try
            {
                propReplyMessage = ReadLine();
                if (propIsTraceable)
                {
                    Provider.Current.WriteLog(new ComLog() { Direction = ComLog.EDirection.Receive, Message = propReplyMessage, Peer = Peer });
                }
            }
            catch (Exception ex)
            {
                propReplyMessage = "";
                throw new Exception("Receive Error. " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// メッセージを受信する。
        /// </summary>
        public int ReceiveOnlyMessage()
        {
            // Reset first, so a closed port leaves an empty reply rather than the previous one.
            propReplyMessage = "";
            if (_portObj.IsOpen)
            {
                try
                {
                    propReplyMessage = ReadLine();
                    if (propIsTraceable)
                    {
                        Provider.Current.WriteLog(new ComLog() { Direction = ComLog.EDirection.Receive, Message = propReplyMessage, Peer = Peer });
                    }
                }
                catch (Exception ex)
                {
                    propReplyMessage = "";
                    throw new Exception("Receive Error. " + ex.Message);
                }
            }
            return 0;
        }

        // タイムアウト時は試行回数まで読み込みを繰り返す。
        private string ReadLine()
        {
            // Same retry rule as WriteLine. When timeouts are ignored, the final timeout yields
            // string.Empty, which callers see as an empty reply.
            int tryCount = 0;
            while (true)
            {
                try
                {
                    tryCount++;
                    return _portObj.ReadLine();
                }
                catch (TimeoutException)
                {
                    if (tryCount < propReadTryCount)
                    {
                        continue;
                    }
                    if (!propIngoreThrowingTimeoutException)
                    {
                        throw;
                    }
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// バイト列を書き込む。
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            // Buffers are discarded before raw bytes are written. Read discards nothing and
            // returns whatever has arrived.
            _portObj.DiscardInBuffer();
            _portObj.DiscardOutBuffer();

            try
            {
                _portObj.Write(buffer, offset, count);
            }
            catch (Exception ex)
            {
                throw new Exception("Write Error. " + ex.Message);
            }
        }

        /// <summary>
        /// バイト列を読み込む。
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _portObj.Read(buffer, offset, count);
            }
            catch (Exception ex)
            {
                throw new Exception("Read Error. " + ex.Message);
            }
        }

        /// <summary>
        /// 受信バッファ内のバイト数。
        /// </summary>
        public int BytesToRead
        {
            get { return _portObj.BytesToRead; }
        }

        /// <summary>
        /// ポートを閉じる。
        /// </summary>
        public int ClosePort()
        {
            try
            {
                _portObj.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Port Close Error. " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// ポート名の一覧を区切り文字付きで返す。
        /// </summary>
        public string GetPortNameListStr(string delimiterStr)
        {
            // Every name is followed by the delimiter, including the last: COM1 and COM3 with ";"
            // give "COM1;COM3;", and no ports give an empty string.
            string list = "";
            foreach (string name in SerialPort.GetPortNames())
            {
                list = list + name + delimiterStr;
            }
            return list;
        }

        /// <summary>
        /// パリティの一覧を区切り文字付きで返す。
        /// </summary>
        public string GetParityListStr(string delimiterStr)
        {
            // Same trailing-delimiter format, over the Parity enum names.
            string list = "";
            foreach (string name in Enum.GetNames(typeof(Parity)))
            {
                list = list + name + delimiterStr;
            }
            return list;
        }

        /// <summary>
        /// ストップビットの一覧を区切り文字付きで返す。
        /// </summary>
        public string GetStopBitsListStr(string delimiterStr)
        {
            string list = "";
            foreach (string name in Enum.GetNames(typeof(StopBits)))
            {
                list = list + name + delimiterStr;
            }
            return list;
        }

        /// <summary>
        /// ハンドシェイクの一覧を区切り文字付きで返す。
        /// </summary>
        public string GetHandshakeListStr(string delimiterStr)
        {
            string list = "";
            foreach (string name in Enum.GetNames(typeof(Handshake)))
            {
                list = list + name + delimiterStr;
            }
            return list;
        }

        /// <summary>
        /// エラーコードに対応するエラー名を返す。
        /// </summary>
        public string GetErrorMessage(int ercd)
        {
            // Maps the negative codes to their names; 0 or any other value gives UNDEFINED_ERROR.
            switch (ercd)
            {
                case PORT_OPEN_SETTING_ERROR:
                    return "PORT_OPEN_SETTING_ERROR";
                case PORT_OPEN_ERROR:
                    return "PORT_OPEN_ERROR";
                case SEND_MESSAGE_ERROR:
                    return "SEND_MESSAGE_ERROR";
                case SEND_ERROR:
                    return "SEND_ERROR";
                case RECEIVE_ERROR:
                    return "RECEIVE_ERROR";
                case PORT_CLOSE_ERROR:
                    return "PORT_CLOSE_ERROR";
                default:
                    return "UNDEFINED_ERROR";
            }
        }
    }
}
