/*
 * Operation modes, with Manual first, so it is the value of an unset field.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 操作モード
    /// </summary>
    public enum EOperationMode
    {
        Manual,
        /// <summary>ライブ表示中(ライブ記録を含む)</summary>
        LiveRecording,
        /// <summary>外部制御からの校正中</summary>
        Calibration,
        /// <summary>外部制御からの測定中</summary>
        Measurement,
        /// <summary>細胞採取中</summary>
        CellSampler,
    }
}
