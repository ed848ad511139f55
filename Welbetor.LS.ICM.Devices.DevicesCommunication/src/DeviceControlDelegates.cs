namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 機器制御の割り込み処理。
  /// </summary>
  internal delegate void DeviceControlInterruption();

  /// <summary>
  /// 機器制御の所要時間を計算する。
  /// </summary>
  public delegate int DeviceControlTimeCompute(string description, object cookie);
}
