namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// 制御ボードのファームウェアの状態
    /// </summary>
    public enum EFirmStatus
    {
        /// <summary>読めなかった</summary>
        NOT_ACCESS,
        /// <summary>通常</summary>
        NORMAL,
        /// <summary>プロテクト中</summary>
        PROTECTED,
    }
}
