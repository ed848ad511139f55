using System;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// エミュレーターのコマンドと疑似レスポンスの対応。
  /// 動作を指定しない場合、ReturnsError でなければ OK を返す。
  /// </summary>
  [Serializable]
  public class CmdResAct : ICmdResAct, ICloneable
  {
    /// <summary>
    /// 問い合わせ（"?"）を受けたときの動作。
    /// </summary>
    [XmlIgnore]
    public Func<string[], ICmdResAct, bool> ActQuery { get; set; } = (prms, it) => !it.ReturnsError;

    /// <summary>
    /// 書き込みを受けたときの動作。
    /// </summary>
    [XmlIgnore]
    public Func<string[], ICmdResAct, bool> ActWrite { get; set; } = (prms, it) => !it.ReturnsError;

    /// <summary>
    /// 対応するコマンド（"コマンド名,チャンネル"）。
    /// </summary>
    public string MatchStr { get; set; }

    /// <summary>
    /// 疑似レスポンス。
    /// </summary>
    public string ResStr { get; set; }

    /// <summary>
    /// エラー時に返すエラーコード。
    /// </summary>
    public string ErrCode { get; set; }

    /// <summary>
    /// エラーを返すかどうか。
    /// </summary>
    public bool ReturnsError { get; set; }

    /// <summary>
    /// 複製を作る。
    /// </summary>
    public object Clone()
    {
      return MemberwiseClone();
    }
  }
}
