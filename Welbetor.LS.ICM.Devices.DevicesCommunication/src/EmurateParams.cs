using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 通信エミュレーターの保存するパラメータ（コマンド表と選択肢）。
  /// </summary>
  [Serializable]
  public class EmurateParams
  {
    /// <summary>
    /// コマンドと疑似レスポンスの一覧。
    /// </summary>
    public List<CmdResAct> Commands { get; set; } = new List<CmdResAct>();

    /// <summary>
    /// 選択できるステージインキュベーター種別。
    /// </summary>
    public List<int> SiTypes { get; set; }

    /// <summary>
    /// 既定のステージインキュベーター種別を作る。
    /// </summary>
    public static List<int> GenDefSiTypes()
    {
      return new List<int> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
    }
  }

  /// <summary>
  /// ICM 通信エミュレーターの保存するパラメータ。
  /// </summary>
  [Serializable]
  public class ICMEmurateParams : EmurateParams
  {
    /// <summary>
    /// 選択できるアタッチメント種別。
    /// </summary>
    public List<int> AttachmentTypes { get; set; }

    /// <summary>
    /// 選択できる付加アタッチメント ID。
    /// </summary>
    public List<string> AdditionalAttachmentTypes { get; set; }

    /// <summary>
    /// レーザーの各チャンネルの状態。
    /// </summary>
    public List<LaserState> LaserState { get; set; }

    /// <summary>
    /// 既定のアタッチメント種別を作る。
    /// </summary>
    public static List<int> GenDefAttachmentTypes()
    {
      return new List<int> { 3000, 3001 };
    }

    /// <summary>
    /// 既定の付加アタッチメント ID（付加アタッチメント無し）を作る。
    /// </summary>
    public static List<string> GenDefAdditionalAttachmentTypes()
    {
      return new List<string> { "000000" };
    }

    /// <summary>
    /// 既定のレーザー状態（4 チャンネル）を作る。
    /// </summary>
    public static List<LaserState> GenDefLaserStates()
    {
      var states = new List<LaserState>();
      for (int ch = 1; ch <= 4; ch++)
      {
        var state = new LaserState { ChannelNumber = ch, ThreshLo = 0, ThreshHi = 4000 };
        for (int dac = 0; dac <= 4000; dac += 500)
        {
          // 出力は DAC 値に比例し、最大 20 mW とする。
          state.TestSamplingData.Add(new LaserState.DacMonitor { Dac_adu = dac, Power_mw = dac * 20.0 / 4000 });
        }
        states.Add(state);
      }
      return states;
    }
  }

  /// <summary>
  /// エミュレーターのレーザー 1 チャンネルの状態。
  /// </summary>
  [Serializable]
  public class LaserState
  {
    /// <summary>
    /// DAC 値と出力の対応（試験サンプリングデータ）。
    /// </summary>
    [Serializable]
    public class DacMonitor
    {
      /// <summary>DAC 値</summary>
      public int Dac_adu { get; set; }

      /// <summary>出力 [mW]</summary>
      public double Power_mw { get; set; }
    }

    /// <summary>チャンネル番号</summary>
    public int ChannelNumber { get; set; }

    /// <summary>強度 [%]</summary>
    public float Intensity_percent { get; set; }

    /// <summary>強度 100% の DAC 値</summary>
    public int ThreshHi { get; set; }

    /// <summary>強度 0% の DAC 値</summary>
    public int ThreshLo { get; set; }

    /// <summary>試験サンプリングデータ</summary>
    public List<DacMonitor> TestSamplingData { get; set; } = new List<DacMonitor>();

    /// <summary>
    /// 強度から DAC 値を計算する。強度 0% が ThreshLo、100% が ThreshHi になる。
    /// </summary>
    public double CalcDacVal()
    {
      return ThreshLo + (ThreshHi - ThreshLo) * Intensity_percent / 100.0;
    }
  }
}
