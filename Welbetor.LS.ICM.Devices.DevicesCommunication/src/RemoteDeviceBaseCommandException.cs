/*
 * Raised when a base command gets a reply but that reply's result field is not OK. It carries the
 * parsed reply, so handlers can read its fields.
 */
using System;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// ベースコマンドをリモート機器に送信した結果NGだった場合に送出する例外。
  /// </summary>
  public class RemoteDeviceBaseCommandException : RemoteDeviceException
  {   
    /// <summary>
    /// 結果。
    /// </summary>
    public RemoteDeviceBaseCommandResult Result {
      get { return result; }
      set { result = value; }
    }

    private RemoteDeviceBaseCommandResult result;

    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="device"></param>
    /// <param name="result"></param>
    /// <param name="message"></param>
    public RemoteDeviceBaseCommandException(RemoteDeviceSerial device, RemoteDeviceBaseCommandResult result, string message)
      : base(device, message)
    {
      // Keeps the reply so handlers can read Result, ErrorCode and ErrorMessage from it.
      this.result = result;
    }

    internal RemoteDeviceBaseCommandException(RemoteDeviceSerial device, RemoteDeviceBaseCommandResult result, string message, Exception innerException)
      : base(device, message, innerException)
    {
      this.result = result;
    }
  }
}
