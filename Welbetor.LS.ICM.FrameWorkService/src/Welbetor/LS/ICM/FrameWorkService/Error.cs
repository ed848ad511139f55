namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 警報
    /// </summary>
    public class Error : AlarmBase
    {
        /// <summary>
        /// アラームの種別
        /// </summary>
        public override EAlarmKind GetAlarmKind => EAlarmKind.Error;
    }
}
