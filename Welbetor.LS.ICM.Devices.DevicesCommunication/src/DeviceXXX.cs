using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 機器コマンドを送受信する装置ドライバ。各装置のドライバの基底にもなる。
  /// コマンドは "名前,チャンネル,値..." の形式で、最後の値を "?" にすると問い合わせになり、
  /// 機器は "名前,OK,値..." を返す。
  /// </summary>
  public class DeviceXXX
  {
    /// <summary>
    /// 問い合わせを示す値
    /// </summary>
    protected const string QUERY = "?";

    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="remote">通信に使う機器</param>
    public DeviceXXX(RemoteDeviceSerial remote)
    {
      Remote = remote;
    }

    /// <summary>
    /// 通信に使う機器。
    /// </summary>
    public RemoteDeviceSerial Remote { get; protected set; }

    /// <summary>
    /// 1 行のコマンド(例 "TC_SSRCTRLON,1,1")をそのまま送り、結果を返す。
    /// 結果が OK でなければ RemoteDeviceBaseCommandException を送出する。
    /// </summary>
    /// <param name="command">コマンド行</param>
    /// <param name="timeout">この送受信だけのタイムアウト[ms]。null なら変えない</param>
    public RemoteDeviceBaseCommandResult SendAndReceiveCommand(string command, int? timeout)
    {
      RemoteDeviceBaseCommandResult result;
      Remote.SendBaseCommand(out result, command, timeout);
      return result;
    }

    /// <summary>
    /// command のチャンネル ch を問い合わせ、戻り値をカンマ区切りのまま返す。
    /// </summary>
    public string GetParameterString(string command, int ch)
    {
      return string.Join(",", Values(Query(command, ch)));
    }

    #region 派生クラス用

    /// <summary>
    /// 値を書き込む。値は "名前,ch,値1,値2..." の順に送られる。
    /// </summary>
    protected void Write(string command, int ch, params object[] values)
    {
      RemoteDeviceBaseCommandResult result;
      Remote.SendBaseCommand(out result, command, null, Args(ch, values));
    }

    /// <summary>
    /// 問い合わせる。args は ch と "?" の間に入る(例: ピーク番号)。
    /// </summary>
    protected RemoteDeviceBaseCommandResult Query(string command, int ch, params object[] args)
    {
      RemoteDeviceBaseCommandResult result;
      Remote.SendBaseCommand(out result, command, null, Args(ch, args.Concat(new object[] { QUERY }).ToArray()));
      return result;
    }

    /// <summary>
    /// 最初の戻り値を文字列で読む。
    /// </summary>
    protected string QueryString(string command, int ch, params object[] args)
    {
      return Query(command, ch, args).Value(0);
    }

    /// <summary>
    /// 最初の戻り値を整数で読む。
    /// </summary>
    protected int QueryInt(string command, int ch, params object[] args)
    {
      return ParseInt(QueryString(command, ch, args));
    }

    /// <summary>
    /// 最初の戻り値を実数で読む。
    /// </summary>
    protected float QueryFloat(string command, int ch, params object[] args)
    {
      return ParseFloat(QueryString(command, ch, args));
    }

    /// <summary>
    /// すべての戻り値を整数で読む。
    /// </summary>
    protected List<int> QueryInts(string command, int ch, params object[] args)
    {
      return Values(Query(command, ch, args)).Select(ParseInt).ToList();
    }

    /// <summary>
    /// すべての戻り値。
    /// </summary>
    protected static IEnumerable<string> Values(RemoteDeviceBaseCommandResult result)
    {
      return Enumerable.Range(0, result.ValueCount).Select(result.Value);
    }

    /// <summary>
    /// 整数の戻り値を読む。"0x" で始まる値は 16 進数。
    /// </summary>
    protected static int ParseInt(string value)
    {
      value = value.Trim();
      if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        return int.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
      return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 実数の戻り値を読む。
    /// </summary>
    protected static float ParseFloat(string value)
    {
      return float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 送信引数を作る。数値はカルチャによらない表記にする。
    /// </summary>
    private static object[] Args(int ch, object[] values)
    {
      var args = new List<object> { ch };
      foreach (var value in values)
      {
        args.Add(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value);
      }
      return args.ToArray();
    }
    #endregion
  }
}
