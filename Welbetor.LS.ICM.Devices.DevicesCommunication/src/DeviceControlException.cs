using System;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 機器制御例外。機器制御の失敗、キャンセル、タイムアウト時に送出する。
  /// </summary>
  public class DeviceControlException : Exception
  {
    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="status">機器制御状態管理用コンテクスト</param>
    /// <param name="message">メッセージ</param>
    /// <param name="innerException">原因となった例外</param>
    public DeviceControlException(DeviceControlStatus status, string message, Exception innerException = null)
      : base(message, innerException)
    {
      Status = status;
    }

    /// <summary>
    /// 例外が発生した機器制御の状態管理用コンテクスト。
    /// </summary>
    public DeviceControlStatus Status { get; }
  }
}
