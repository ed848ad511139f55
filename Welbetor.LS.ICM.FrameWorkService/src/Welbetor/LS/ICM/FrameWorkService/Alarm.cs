namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// アラーム
    /// </summary>
    public class Alarm : AlarmBase
    {
        /// <summary>
        /// アラームの種別
        /// </summary>
        public override EAlarmKind GetAlarmKind => EAlarmKind.Alarm;
    }
}
