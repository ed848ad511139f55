namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 対物レンズのレボルバー(レンズチェンジャー)へのインターフェース
    /// </summary>
    public interface IMSRevolver
    {
        /// <summary>
        /// 現在のレンズ位置(1～)を読む。
        /// </summary>
        int GetPos();

        /// <summary>
        /// レンズ位置(1～)へ切り替える。
        /// </summary>
        void SetPos(int pos);
    }
}
