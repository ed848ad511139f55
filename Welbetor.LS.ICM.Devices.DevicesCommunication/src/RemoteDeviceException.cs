/*
 * Exception for communication failures with a RemoteDeviceSerial. It hands the device's control
 * status to the base exception and keeps the device.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 通信対象機器操作例外。 機器との通信エラー時は、この例外クラスのインスタンスを送出します。
  /// </summary>
  public class RemoteDeviceException : DeviceControlException
  {

    // 通信対象機器
    private RemoteDeviceSerial device;

    internal RemoteDeviceException(RemoteDeviceSerial device, String message)
      : this(device, message, null)
    { }

    /// <summary>
    /// device must not be null, because device.Status is read in the base call.
    /// </summary>
    internal RemoteDeviceException(RemoteDeviceSerial device, String message, Exception innerException)
      : base(device.Status, message, innerException)
    {
      this.device = device;
    }
  }
}
