/*
 * Lets callers tell a timeout apart from other device control failures, such as cancellation.
 */
using System;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 機器制御がタイムアウトしたときの機器制御例外。
  /// </summary>
  public class DeviceControlTimeoutException : DeviceControlException
  {
    /// <summary>
    /// Passes status, message and optional cause to the base exception unchanged.
    /// </summary>
    public DeviceControlTimeoutException(DeviceControlStatus status, string message, Exception innerException = null)
      : base(status, message, innerException)
    {
    }
  }
}
