namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 補正環モーターの角度とパルスの換算(装置構成から設定する、プロセス全体で一つ)
    /// </summary>
    public static class CorrectionCollarMotorWrap
    {
        /// <summary>1 パルスあたりの角度[degree]</summary>
        public static decimal DegreeParPulse { get; set; }
    }
}
