namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 注意報
    /// </summary>
    public class Caution : AlarmBase
    {
        /// <summary>
        /// アラームの種別
        /// </summary>
        public override EAlarmKind GetAlarmKind => EAlarmKind.Caution;
    }
}
