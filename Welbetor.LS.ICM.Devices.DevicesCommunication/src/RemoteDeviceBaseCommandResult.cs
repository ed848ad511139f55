/*
 * Wraps one reply line from a remote device and splits it on commas once, at construction. Fields
 * are then read by position: the command name at CommandNameIndex (default 0) and the result at
 * ResultIndex (default 1). The error code and error message sit at the fixed positions 2 and 3,
 * and return values start at position 2. RemoteDeviceSerial copies both index settings from itself
 * when it builds a result.
 */
using System;

using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// ベースコマンドの結果。
  /// </summary>
  public class RemoteDeviceBaseCommandResult
  {
    #region Fields
    // 受信データ
    protected string receivedData;

    // 受信データをデリミタ「','」で分解して配列にしたもの。
    protected string[] receivedFields;
    #endregion

    #region Constructors
    public RemoteDeviceBaseCommandResult(string receivedData)
    {
      this.receivedData = receivedData;
      // A null reply throws NullReferenceException here. A reply without commas yields a single
      // field.
      this.receivedFields = receivedData.Split(RemoteDeviceSerial.DELIMITERS);
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// ベースコマンドの戻りの文字列を取得する
    /// </summary>
    public string ReceivedData
    {
      get { return receivedData; }
    }

    /// <summary>
    /// 受信フィールド配列の数を取得する
    /// </summary>
    public int Count
    {
      get { return receivedFields.Length; }
    }

    /// <summary>
    /// 受信フィールド配列の index 番目を取得する。
    /// </summary>
    public string this[int index]
    {
      get { return receivedFields[index]; }
    }

    /// <summary>
    /// コマンド名のフィールドを取得する。
    /// </summary>
    public virtual string CommandName
    {
      get { return receivedFields[CommandNameIndex]; }
    }

    /// <summary>
    /// コマンド名のフィールド位置。
    /// </summary>
    public int CommandNameIndex { get; set; }

    /// <summary>
    /// 結果のフィールドを取得する。
    /// </summary>
    public virtual string Result
    {
      get { return receivedFields[ResultIndex]; }
    }

    /// <summary>
    /// 結果のフィールド位置。初期値は 1。
    /// </summary>
    public int ResultIndex { get; set; } = 1;

    /// <summary>
    /// エラーコード（3番目のフィールド）を取得する。
    /// </summary>
    public virtual int ErrorCode
    {
      get 
      {
          // Throws FormatException if the third field is not an integer, and
          // IndexOutOfRangeException if the reply has fewer than three fields.
          return int.Parse(receivedFields[2]);
      }
    }

    /// <summary>
    /// エラーコードに対応するアラーム情報を取得する。
    /// </summary>
    public virtual AlarmInfo ErrorInfo
    {
      get { return Provider.Current.AlarmInfoDictionary.GetAlarmInfo(this.ErrorCode); }
    }

    /// <summary>
    /// エラーメッセージ（4番目のフィールド）を取得する。
    /// </summary>
    public virtual string ErrorMessage
    {
      get { return receivedFields[3]; }
    }

    /// <summary>
    /// ベースコマンドの戻り値の数。
    /// </summary>
    public virtual int ValueCount
    {
      get 
      {
          // Values start after the first two fields, so for "MOVE,OK,10,20" ValueCount is 2 and
          // Value(0) is "10".
          if (receivedFields.Length >= 2)
              return receivedFields.Length - 2;
          else
              return 0;
      }
    }

    /// <summary>
    /// index 番目の戻り値を取得する。
    /// </summary>
    public virtual string Value(int index) 
    {
      return receivedFields[index + 2];
    }
    #endregion
  }
}
