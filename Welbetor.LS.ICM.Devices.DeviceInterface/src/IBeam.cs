namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ビームコンバイナー(レーザー光源とシャッター)へのインターフェース。ch は光源番号。
    /// </summary>
    public interface IBeam
    {
        /// <summary>
        /// シャッターを開ける(1)/閉める(0)。
        /// </summary>
        void SetSH(int ch, int open);

        /// <summary>
        /// レーザーの電源をオン(1)/オフ(0)する。
        /// </summary>
        void SetPower(int ch, int power);

        /// <summary>
        /// 強度[%]を設定する。
        /// </summary>
        void SetIntensity(int ch, float intensity_percent);

        /// <summary>
        /// 強度[%]を読む。
        /// </summary>
        float GetIntensity(int ch);

        /// <summary>
        /// ND フィルタ付き光源のフィルタを強度[%]に合う位置へ動かす。
        /// </summary>
        void SetPos(int ch, float intensity_percent);

        /// <summary>
        /// レーザーの状態を読む。isAlarm はアラーム中、isStable は出力が安定しているとき true。
        /// </summary>
        void Check(int ch, ref bool isAlarm, ref bool isStable);

        /// <summary>
        /// レーザー増強をオン(1)/オフ(0)する。
        /// </summary>
        void SetLaserEnhancement(int on);
    }
}
