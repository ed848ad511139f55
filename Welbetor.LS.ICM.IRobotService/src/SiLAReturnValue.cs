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
    }
}
