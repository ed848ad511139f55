/*
 * Connection states of the equipment, with an extension method that checks whether the equipment
 * is connected.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 装置の接続状態
    /// </summary>
    public enum EEcquipmentStatus
    {
        NotConnected,
        Connected,
        /// <summary>接続中(接続が終わるのを待っている)</summary>
        Connecting,
        /// <summary>接続が切れた、または再接続に失敗した</summary>
        Error,
    }

    public static class EEcquipmentStatusExtensions
    {
        /// <summary>接続しているか</summary>
        public static bool IsConnected(this EEcquipmentStatus status)
        {
            // Connecting and Error both count as not connected. Only a finished connection returns
            // true.
            return status == EEcquipmentStatus.Connected;
        }
    }
}
