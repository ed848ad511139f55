/*
 * Probes serial ports to see whether a main unit and a gas mixer answer a version query.
 * GetCheckPort builds one CheckPortItem per target, each carrying its port, baud rate and a check
 * delegate. Calling a delegate sends a fixed query through SendCommand and returns true only when
 * the reply starts with one of the accepted prefixes. SendCommand creates a fresh
 * RemoteDeviceSerial for every call via CreateDevice, treats any exception as a null reply, and in
 * a finally block clears the port buffers and closes the device. A negative command timeout falls
 * back to the shared timeout_ms field.
 */
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// yk.drivers-群の含む yk.configure_sio (recursive = False)による
    /// COM ポート存在チェックをvisaなしで行う関数群
    /// </summary>
    public class COMPortChecker
    {
        /// <summary>
        /// 切断状態を示す文字列
        /// </summary>
        private const string no_connected_srt = "----";

        /// <summary>
        /// COMポートチェック対象[COM-1, COM-3]
        /// </summary>
        /// <param name="mainUnitCOM">本体ユニットに割り当てられたCOMポート</param>
        /// <param name="mainUnitBaudRate">本体ユニットに設定されているBaudRate</param>
        /// <param name="gaxUnitCOM">ガスミキサーに割り当てられたCOMポート</param>
        /// <param name="gasBaudRate"></param>
        /// <returns></returns>
        public List<CheckPortItem> GetCheckPort(string mainUnitCOM, int mainUnitBaudRate, string gaxUnitCOM, int gasBaudRate
            )
        {            
            // Items come back in the order main unit, gas mixer, each marked not connected;
            // ConnectedCOMPort keeps its initial "----" until a caller sets it. The delegates take
            // (port, caption, baud rate), and both shown here ignore the caption.
            return new List<CheckPortItem>()
            {
                new CheckPortItem()
                {
                    TargetCaption  ="Main Unit",
                    TargetComPort = mainUnitCOM,
                    BaudRate = mainUnitBaudRate,
                    CheckConnectionFunc = CheckCheckConnectionMainUnit,
                    IsSerialComConnected= false
                },
                new CheckPortItem()
                {
                    TargetCaption  ="Gas Mixer",
                    TargetComPort = gaxUnitCOM,
                    BaudRate = gasBaudRate,
                    CheckConnectionFunc = CheckCheckConnectionGasMixer,
                    IsSerialComConnected= false
                },
            };
            
        }       

        /// <summary>
        /// 本体ユニットに対して、SerialComToolの指定設定にてポートチェック対象を送信し、レスポンスを確認する
        /// </summary>
        /// <param name="port">接続対象ポート</param>
        /// <param name="checkTarget">チェック対象のユニット名</param>
        /// <returns>本体部の確認結果 true:接続可能</returns>
        private bool CheckCheckConnectionMainUnit(string port, string caption, int baudRate)
        {
            //実際に動作しているコマンドで接続確認を行う
            var correctRPs = new List<string>() { "SYS_VER,OK" };
            // Sends "SYS_VER,1,?" with command name index 0 and result index 2, which CreateDevice
            // copies onto the device; -1 selects the default timeout_ms of 100 ms.
            return CheckCheckConnectionWelbetorUnit(port, baudRate, 0, 2, "SYS_VER,1,?", correctRPs, -1);
        }

        /// <summary>
        /// ガスミキサーに対して、SerialComToolの指定設定にてポートチェック対象を送信し、レスポンスを確認する
        /// </summary>
        /// <param name="checkTarget"></param>
        /// <returns>オプション部の確認結果 true:接続可能</returns>
        private bool CheckCheckConnectionGasMixer(string port, string caption, int baudRate)
        {
            //実際に動作しているコマンドで接続確認を行う
            var correctRPs = new List<string>() { "GM_VER,OK", "GM_VER,1,OK" };
            // The gas mixer accepts either of two reply prefixes; the timeout argument is left at
            // its default of -1, so it also uses timeout_ms.
            return CheckCheckConnectionWelbetorUnit(port, baudRate, 0, 2, "GM_VER,1,?", correctRPs);
        }
        
        /// <summary>
        /// Welbetor社製品に対して、SerialComToolの指定設定にてポートチェック対象を送信し、レスポンスを確認する
        /// </summary>
        /// <param name="port">シリアルポート名</param>
        /// <param name="commandNameIndex">シリアルポートに対して送出するコマンド文字列から機能名称を取得する位置</param>
        /// <param name="resultIndex">シリアルポートに対して送出するコマンド文字列から応答値を取得する位置</param>
        /// <param name="command">シリアルポートに対して送出するコマンド文字列</param>
        /// <param name="testReceivePrefixList">正常応答とするアスキーコードの文字列</param>
        /// <param name="command_timeout_ms">コマンド応答タイムアウト(reset() & read()間)[ms]</param>
        /// <returns></returns>
        private bool CheckCheckConnectionWelbetorUnit(string port, int baudRate, int commandNameIndex, int resultIndex, string command, List<string> testReceivePrefixList, int command_timeout_ms = -1)
        {
            // Stays false for a null reply, for an empty prefix list, or when no prefix matches.
            bool ret = false;
            string RP = SendCommand(port, baudRate, command, command_timeout_ms, commandNameIndex, resultIndex);

            //nullの場合読み込めなかった
            if (RP != null)
            {
                // The loop stops at the first matching prefix, so the order of the list does not
                // change the result.
                foreach (var testReceivePrefix in testReceivePrefixList)
                {
                    //先頭がテスト受信プレフィックスのものになっているかを確認
                    if (RP.StartsWith(testReceivePrefix))
                    {
                        ret = true;
                        break;
                    }
                }              
            }

            return ret;
        }

        /// <summary>
        /// シリアルポートに対し、コマンドを送信する
        /// </summary>
        /// <param name="port">シリアルポート名</param>
        /// <param name="timeout">シリアルポートタイムアウト</param>
        /// <param name="commandNameIndex">シリアルポートに対して送出するコマンド文字列から機能名称を取得する位置</param>
        /// <param name="resultIndex">シリアルポートに対して送出するコマンド文字列から応答値を取得する位置</param>
        /// <param name="command">シリアルポートに対して送出するコマンド文字列</param>
        /// <param name="command_timeout_ms">コマンドタイムアウト</param>
        /// <returns>シリアルポートからの応答値</returns>
        internal string SendCommand(CheckPortItem port, string command,
            int command_timeout_ms = -1, int? commandNameIndex = null, int? resultIndex = null)
        {
            // This overload dials ConnectedCOMPort, not TargetComPort, so the item's connected
            // port must be set before it is used.
            return SendCommand(port.ConnectedCOMPort, port.BaudRate, command, command_timeout_ms, commandNameIndex, resultIndex);
        }

        /// <summary>
        /// SerialComTool経由で本体/鏡筒部に対してコマンドを送信し結果を取得する
        /// </summary>
        /// <param name="port">シリアルポート名</param>
        /// <param name="baudRate">通信速度</param>
        /// <param name="command">シリアルポート経由でSerialComToolに送出するコマンド文字列</param>
        /// <param name="command_timeout_ms">コマンド応答タイムアウト(reset() & read()間)[ms]</param>
        /// <param name="commandNameIndex">シリアルポートに対して送出するコマンド文字列から機能名称を取得する値</param>
        /// <param name="resultIndex">シリアルポートに対して送出するコマンド文字列から応答値を取得する値</param>
        /// <returns></returns>
        internal string SendCommand(string port, int baudRate, string command,
            int command_timeout_ms = -1, int? commandNameIndex = null, int? resultIndex = null)
        {
            // Stays null unless the send returns normally; callers read null as "no answer".
            string ret = null;
            RemoteDeviceSerial serialCom = null;

            // Exceptions from either device creation or the send are caught, so this method never
            // throws and a failure only shows as a null result.
            try
            {
                serialCom = CreateDevice(port, baudRate, command_timeout_ms, commandNameIndex, resultIndex);
                ret = serialCom.TrySendBaseCommandFromSerialComTool(command); 
            }
            catch
            {
                //無視
            }
            finally
            {
                // serialCom is still null if CreateDevice threw, and the null-conditional
                // operators then skip both cleanup steps. Buffers are discarded before Close so
                // that unread bytes from this exchange are dropped.
                ResetBuffer(serialCom?.SerialClient.PortObj);
                serialCom?.Close();
            }

            return ret;
        } 

        /// <summary>
        /// SerialComとしてアクセスできる RemoteDeviceを生成する
        /// </summary>
        /// <param name="port">接続対象ポート</param>
        /// <param name="commandTimeout_ms">コマンド応答タイムアウト[ms]</param>
        /// <param name="commandNameIndex">比較に用いるコマンド名称利用を取得するインデックス</param>
        /// <param name="resultIndex">比較に用いるコマンド応答値を取得するインデックス</param>
        /// <returns></returns>
        private RemoteDeviceSerial CreateDevice(string port, int baudRate, int commandTimeout_ms, int? commandNameIndex = null, int? resultIndex = null)
        {
            //シリアルポートタイムアウトをコマンドタイムアウトで書き換え             5[ms]が最小値  SerialPortのタイムアウト設定をしないと次のコマンドに応答がまじる
            var timeout = commandTimeout_ms < 0 ? timeout_ms : commandTimeout_ms;
            //RemoteDeviceSerial生成
            var ret = new RemoteDeviceSerial(port, baudRate);
            // Turns tracing off for these short probe exchanges.
            ret.SerialClient.propIsTraceable = false;
            // Example: command_timeout_ms = -1 gives timeout = 100, so Timeout = 100 * 2 + 1 = 201
            // while the read and write timeouts are each 100.
            ret.Timeout = (timeout * 2) + 1;//1. Send()とRead()とで２重待てるように  処理COST+1[ms]を考慮
            ret.SerialClient.PropReadTimeout = timeout;
            ret.SerialClient.PropWriteTimeout = timeout;
            ret.SerialClient.Peer = "PEER";//念の為設定
            // SerialPort uses NewLine as the terminator for WriteLine and ReadLine, so lines on
            // this port are delimited by a carriage return.
            ret.SerialClient.PortObj.NewLine = "\r";//これ重要
            // The indices are overwritten only when supplied; otherwise the device keeps its own
            // values.
            if (commandNameIndex != null) ret.CommandNameIndex = commandNameIndex.Value;
            if (resultIndex != null) ret.ResultIndex = resultIndex.Value;
            return ret;
        }

        /// <summary>
        /// シリアルポートのバッファをクリアする
        /// </summary>
        /// <param name="serialPort">バッファをクリアするシリアルポート</param>
        private void ResetBuffer(SerialPort serialPort)
        {
            // SerialPort.DiscardInBuffer and DiscardOutBuffer throw InvalidOperationException on a
            // closed port, so closed or missing ports are skipped.
            if (serialPort == null || !serialPort.IsOpen) return;

            // Any remaining error is swallowed so that cleanup in SendCommand cannot replace its
            // result with an exception.
            try
            {
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch { }
        }

        #region チェックポート検出用変数・メソッド

        /// <summary>
        /// ポートに接続からのタイムアウト秒[ms]
        /// </summary>
        private int timeout_ms = 100;

        /// <summary>
        /// チェックを行うポート
        /// </summary>
        public class CheckPortItem
        {
            /// <summary>
            /// Plain holder for one probe target; the properties below only read and write these
            /// fields.
            /// </summary>
            private string targetCaption;
            private string targetComPort;
            /// <summary>
            /// Used only when a caller does not set BaudRate; GetCheckPort sets it for both items.
            /// </summary>
            private int baudRate = 115600;
            private bool isSerialComConnected;
            /// <summary>
            /// SendCommand(CheckPortItem, ...) opens this port, so it must be replaced with a real
            /// port name before that overload is called.
            /// </summary>
            private string connectedCOMPort = "----";//切断状態を示す
            /// <summary>
            /// Called as (port, caption, baud rate) and expected to return true when the device
            /// answered correctly.
            /// </summary>
            private Func<string, string, int, bool> checkConnectionFunc;//正しければTrueが返ってくるものに操作

            /// <summary>
            /// チェック名
            /// </summary>
            public string TargetCaption { get => targetCaption; set => targetCaption = value; }

            /// <summary>
            /// チェック対象のCOMポート
            /// </summary>
            public string TargetComPort { get => targetComPort; set => targetComPort = value; }

            /// <summary>
            /// 確認に使用するボーレート
            /// </summary>
            public int BaudRate { get => baudRate; set => baudRate = value; }

            /// <summary>
            /// ポートの接続に成功したCOMポート
            /// </summary>
            public string ConnectedCOMPort { get => connectedCOMPort; set => connectedCOMPort = value; }

            /// <summary>
            /// SerialComToolに接続できているかどうか?
            /// </summary>
            internal bool IsSerialComConnected { get => isSerialComConnected; set => isSerialComConnected = value; }

            /// <summary>
            /// 指定のポート上に接続している機器の確認を行うメソッド XX(COM_PORT, CAPTION) => return TRUE or FALSE
            /// </summary>
            public Func<string, string, int, bool> CheckConnectionFunc { get => checkConnectionFunc; set => checkConnectionFunc = value; }
        }

        #endregion チェックポート検出用変数・メソッド
    }
}
