/*
 * Wraps one serial port whose line settings are fixed at construction, and opens the port named in
 * the camera parameter only if that name is in the port list the port object reports. Open maps
 * the numeric result of OpenPort to exceptions. Write, Read, BytesToRead and the trace flag pass
 * straight through to the port, and Close closes it.
 */
using System;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Item
{
    public class CameraLinkCommunication
    {
        SerialCommunication _port;
        CameraParameter _param;

        /// <summary>
        /// The constructor only stores the port settings and never opens anything, so Open must be
        /// called before any Read or Write.
        /// </summary>
        public CameraLinkCommunication(CameraParameter param, int baudRate, string newLine, string parityStr, int dataBits, string stopBitsStr, int readTimeout, int writeTimeout)
        {
            _param = param;
            _port = new SerialCommunication();

            _port.propBaudRate = baudRate;
            _port.propNewLine = newLine;
            _port.propParityStr = parityStr;
            _port.propDataBits = dataBits;
            _port.propStopBitsStr = stopBitsStr;

            _port.PropReadTimeout = readTimeout;
            _port.PropWriteTimeout = writeTimeout;
        }

        /// <summary>
        /// シリアルポートを開く 開けない場合には例外を投げる
        /// </summary>
        public void Open()
        {
            // The port list comes back as one string joined with "\n" and is split on the same
            // character; names are compared with ordinal, case-sensitive string equality.
            foreach (string serialPortName in _port.GetPortNameListStr("\n").Split('\n'))
            {
                if (_param.Grabber.CameraLink.SerialPortName == serialPortName)
                {
                    // ポートのオープン
                    int ret =  _port.OpenPort(_param.Grabber.CameraLink.SerialPortName);

                    // Only 0 counts as success; -10 and -11 get their own messages, and any other
                    // return value gets the generic one.
                    if (ret == -10)
                    {
                        throw new InvalidOperationException("InitializeSerialPort: PORT_OPEN_SETTING_ERROR");
                    }
                    else if (ret == -11)
                    {
                        throw new InvalidOperationException("InitializeSerialPort: PORT_OPEN_ERROR");
                    }
                    else if (ret == 0)
                    {
                        // 正常終了
                        return;
                    }
                    else
                    {
                        throw new InvalidOperationException("InitializeSerialPort: Other error");
                    }
                }
            }

            // This is reached only when no listed name matched, so a configured name that is not
            // in the list never reaches OpenPort.
            throw new ArgumentOutOfRangeException("InitializeSerialPort serialPortName: " + _param.Grabber.CameraLink.SerialPortName + "が見つかりません");
        }

        /// <summary>
        /// ポート切断
        /// </summary>
        public void Close()
        {
            _port.ClosePort();
        }

        public void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            _port.Write(buffer, offset, count);
        }

        public Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            return _port.Read(buffer, offset, count);
        }

        public Int32 BytesToRead
        {
            get { return _port.BytesToRead; }
        }

        /// <summary>
        /// The trace flag is stored only on the port, so setting it here before or after Open has
        /// the same effect.
        /// </summary>
        public Boolean propIsTraceable
        {
            get { return _port.propIsTraceable; }
            set { _port.propIsTraceable = value; }
        }
    }
}
