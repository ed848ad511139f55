using System.IO.Ports;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// シリアルポート。送受信と開閉を派生クラス（エミュレーター）で置き換えられるようにしたもの。
  /// </summary>
  public class ISerialPort : SerialPort
  {
    /// <summary>
    /// ポートがオープンしているかどうか。
    /// </summary>
    public new virtual bool IsOpen
    {
      get { return base.IsOpen; }
    }

    /// <summary>
    /// ポートをオープンする。
    /// </summary>
    public new virtual void Open()
    {
      base.Open();
    }

    /// <summary>
    /// ポートを閉じる。
    /// </summary>
    public new virtual void Close()
    {
      base.Close();
    }

    /// <summary>
    /// 受信バッファを破棄する。
    /// </summary>
    public new virtual void DiscardInBuffer()
    {
      base.DiscardInBuffer();
    }

    /// <summary>
    /// 送信バッファを破棄する。
    /// </summary>
    public new virtual void DiscardOutBuffer()
    {
      base.DiscardOutBuffer();
    }

    /// <summary>
    /// NewLine までの 1 行を受信する。
    /// </summary>
    public new virtual string ReadLine()
    {
      return base.ReadLine();
    }

    /// <summary>
    /// 1 行を NewLine を付けて送信する。
    /// </summary>
    public new virtual void WriteLine(string text)
    {
      base.WriteLine(text);
    }
  }
}
