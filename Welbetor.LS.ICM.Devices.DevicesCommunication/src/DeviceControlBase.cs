using System;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 機器制御の基底クラス。
  /// </summary>
  public abstract class DeviceControlBase : IDisposable
  {
    /// <summary>
    /// コンストラクタ。状態管理用コンテクストが null の場合は新たに作る。
    /// </summary>
    /// <param name="status">状態管理用コンテクスト</param>
    protected DeviceControlBase(DeviceControlStatus status)
    {
      Status = status ?? new DeviceControlStatus();
      Status.Interruption += InterruptDeviceControl;
    }

    /// <summary>
    /// 状態管理用コンテクスト。
    /// </summary>
    public DeviceControlStatus Status { get; }

    /// <summary>
    /// 機器と通信せずに所要時間だけを見積もるモードかどうか。
    /// </summary>
    public bool IsTimePredictable
    {
      get { return Status.IsTimePredictable; }
    }

    /// <summary>
    /// キャンセルまたはタイムアウト時の割り込み処理。
    /// </summary>
    protected abstract void InterruptDeviceControl();

    /// <summary>
    /// キャンセルまたはタイムアウトしていれば機器制御例外を送出する。
    /// 通信の失敗が割り込みによるものかを判定するために使う。
    /// </summary>
    protected void CheckInterrupt()
    {
      Status.CheckCanceling();
      if (Status.IsTimedout)
        throw new DeviceControlTimeoutException(Status, "Device control timed out.");
    }

    /// <summary>
    /// リソースを解放する。
    /// </summary>
    protected virtual void Dispose()
    {
    }

    void IDisposable.Dispose()
    {
      Status.Interruption -= InterruptDeviceControl;
      Dispose();
    }
  }
}
