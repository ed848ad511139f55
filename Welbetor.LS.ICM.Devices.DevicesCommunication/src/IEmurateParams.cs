/*
 * Defines the contracts of the serial-port emulator. Each ICmdResAct pairs a command key with its
 * stored pseudo response, its error code and its query and write callbacks.
 * IEmurateParamsViewModelAccessable exposes the dictionary of those entries, a disconnect flag
 * with its release event, and the dispatcher of the editor window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices;

using System.Windows;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// エミュレーターのコマンドと疑似レスポンスの対応定義。
  /// </summary>
  public interface ICmdResAct
  {
    /// <summary>
    /// Returning true yields an OK reply and false an ERROR reply in
    /// TestSiteEmulatedSerialPort.EmuRead.
    /// </summary>
    Func<string[], ICmdResAct,bool> ActQuery { get; set; }
    Func<string[], ICmdResAct, bool> ActWrite { get; set; }
    string MatchStr { get; set; }
    string ResStr { get; set; }
    string ErrCode { get; set; }
    bool ReturnsError { get; set; }
  }

  /// <summary>
  /// 通信エミュレーターのパラメータへのアクセス定義。
  /// </summary>
  public interface IEmurateParamsViewModelAccessable
  {
    Dispatcher BindingWindowsDispatcher { get; set; }

    /// <summary>
    /// While true, each emulated reply blocks on DisConnectionClearEvent until the event is set.
    /// </summary>
    bool IsDisConnected { get; set; }
    /// <summary>
    /// 切断状態の解除を通知するイベント。
    /// </summary>
    AutoResetEvent DisConnectionClearEvent { get; set; }

    /// <summary>
    /// コマンドと疑似レスポンスの辞書。
    /// </summary>
    Dictionary<string, ICmdResAct> CommandDictionary { get; }
    // AF ピーク位置を取得する関数
    Func<int,int> GetAFPeakPosition { get; set; }
    // AF ピーク強度を取得する関数
    Func<int, int> GetAFPeakIntensity { get; set; }
  }
}
