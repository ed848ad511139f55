/*
 * Defines the data contract that every SiLA operation returns, and ReturnValueMaker, which builds
 * one with a fixed device class so callers only pass a code, a message and a duration. ReturnCodes
 * names the values placed in returnCode.
 */
using System;
using System.Runtime.Serialization;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// SiLA コマンドの戻り値。returnCode 1 が成功を表す。
    /// </summary>
    [DataContract(Namespace = "http://sila.coop")]
    public class SiLAReturnValue
    {
        [DataMember]
        public int returnCode { get; set; }

        [DataMember]
        public string message { get; set; }

        /// <summary>
        /// 実行時間 (xs:duration 形式)
        /// </summary>
        [DataMember]
        public string duration { get; set; }

        [DataMember]
        public int deviceClass { get; set; }
    }

    /// <summary>
    /// デバイスクラスを添えて SiLA の戻り値を作る。
    /// </summary>
    public class ReturnValueMaker
    {
        public int DeviceClassID { get; set; }

        /// <summary>
        /// Casts the enum to its number, so ReturnCodes.InvalidData becomes 1001; omitting duration
        /// passes TimeSpan.Zero.
        /// </summary>
        public SiLAReturnValue MakeReturnValue(ReturnCodes code, string message, TimeSpan duration = default(TimeSpan))
        {
            return MakeReturnValue((int)code, message, duration);
        }

        public SiLAReturnValue MakeReturnValue(int code, string message, TimeSpan duration)
        {
            // DeviceClassID is read at each call, so a value set once after construction applies
            // to every later result.
            return new SiLAReturnValue { returnCode = code, message = message, duration = Util.ConvertToDuraionString(duration), deviceClass = DeviceClassID };
        }
    }

    /// <summary>
    /// SiLA の戻り値コード
    /// </summary>
    public enum ReturnCodes
    {
        /// <summary>成功</summary>
        Ok = 1,
        /// <summary>受け付けた (結果は後で ResponseEvent で返す)</summary>
        AsynchronousCommandAccepted = 2,
        /// <summary>装置固有のエラー (1000 以降) のうち、その他のエラー</summary>
        Other = 1000,
        /// <summary>パラメーターやメソッド名が正しくない</summary>
        InvalidData = 1001,
        /// <summary>決められた時間の内に終わらなかった</summary>
        Timeout = 1002,
        /// <summary>状態が分からない</summary>
        Unknown = 1003,
    }
}
