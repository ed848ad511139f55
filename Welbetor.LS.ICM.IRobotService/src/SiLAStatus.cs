/*
 * Defines data contracts, in the SiLA namespace, for the results of GetDeviceIdentification and
 * GetStatus. CommandDescription has no members, so each subStates entry serializes as an empty
 * element.
 */
using System.Runtime.Serialization;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// GetDeviceIdentification で返す装置の識別情報
    /// </summary>
    [DataContract(Namespace = "http://sila.coop")]
    public class SiLA_DeviceIdentification
    {
        [DataMember]
        public string DeviceManufacturer { get; set; }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string DeviceSerialNumber { get; set; }

        [DataMember]
        public string DeviceFirmwareVersion { get; set; }
    }

    /// <summary>
    /// GetStatus で返す SiLA 装置の状態
    /// </summary>
    [DataContract(Namespace = "http://sila.coop")]
    public enum State
    {
        /// <summary>
        /// EnumMember without a Value serializes the member name as written, so these lowercase
        /// names are the exact strings on the wire.
        /// </summary>
        [EnumMember] startup,
        [EnumMember] resetting,
        [EnumMember] standby,
        [EnumMember] initializing,
        [EnumMember] idle,
        [EnumMember] busy,
        [EnumMember] paused,
        [EnumMember] errorHandling,
        [EnumMember] inError,
    }

    /// <summary>
    /// GetStatus で返す実行中コマンド (サブ状態) の記述
    /// </summary>
    [DataContract(Namespace = "http://sila.coop")]
    public class CommandDescription
    {
    }
}
