namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// メンテナンス情報
    /// </summary>
    public class MaintenanceInfo : AlarmBase
    {
        /// <summary>
        /// アラームの種別
        /// </summary>
        public override EAlarmKind GetAlarmKind => EAlarmKind.MaintenanceInfo;
    }
}
