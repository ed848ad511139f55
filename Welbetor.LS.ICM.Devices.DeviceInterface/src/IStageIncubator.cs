namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ステージインキュベータ(CO2 濃度制御)装置へのインターフェース
    /// </summary>
    public interface IStageIncubator
    {
        /// <summary>
        /// 現在の CO2 濃度[%]を読む。
        /// </summary>
        float GetCurrentCo2();

        /// <summary>
        /// DA 出力 ch の現在値を読む。
        /// </summary>
        int GetDaData(EStageIncubatorDaCtrlChNum ch);

        /// <summary>
        /// ポンプの状態(0 停止、1 運転)を読む。
        /// </summary>
        int GetPumpOn();

        /// <summary>
        /// CO2 ガス流量(マスフローコントローラの目標値)を設定する。
        /// </summary>
        void SetMFCTarget(int value);

        /// <summary>
        /// CO2 濃度の目標値[%]を設定する。
        /// </summary>
        void SetCo2Target(float co2);
    }
}
