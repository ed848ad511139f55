using System.Threading;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 機器制御状態管理用コンテクスト。キャンセルとタイムアウトを管理し、
  /// 発生時には登録された機器の割り込み処理を呼ぶ。
  /// </summary>
  public class DeviceControlStatus
  {
    // タイムアウト監視用タイマー
    private Timer timer;

    /// <summary>
    /// キャンセルまたはタイムアウト時に呼ぶ割り込み処理。
    /// </summary>
    internal event DeviceControlInterruption Interruption;

    /// <summary>
    /// 機器と通信せずに所要時間だけを見積もるモードかどうか。
    /// </summary>
    public bool IsTimePredictable { get; set; }

    /// <summary>
    /// キャンセルされたかどうか。
    /// </summary>
    public bool IsCanceled { get; private set; }

    /// <summary>
    /// タイムアウトしたかどうか。
    /// </summary>
    public bool IsTimedout { get; private set; }

    /// <summary>
    /// 機器制御をキャンセルする。
    /// </summary>
    public void Cancel()
    {
      IsCanceled = true;
      Interruption?.Invoke();
    }

    /// <summary>
    /// キャンセルされていれば機器制御例外を送出する。
    /// </summary>
    public void CheckCanceling()
    {
      if (IsCanceled)
        throw new DeviceControlException(this, "Device control was canceled.");
    }

    /// <summary>
    /// タイムアウト状態を解除する。
    /// </summary>
    public void ResetTimedout()
    {
      IsTimedout = false;
    }

    /// <summary>
    /// タイムアウトを設定する。負の値はタイムアウトなし。
    /// </summary>
    /// <param name="timeout">タイムアウト時間（ミリ秒）</param>
    public void SetTimeout(int timeout)
    {
      ClearTimeout();
      if (timeout >= 0)
      {
        timer = new Timer(state =>
        {
          IsTimedout = true;
          Interruption?.Invoke();
        }, null, timeout, Timeout.Infinite);
      }
    }

    /// <summary>
    /// タイムアウトの監視を止める。
    /// </summary>
    public void ClearTimeout()
    {
      timer?.Dispose();
      timer = null;
    }
  }
}
