namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// トップステージヒーターへのインターフェース
    /// </summary>
    public interface ITopStageHeater
    {
        /// <summary>
        /// ヒーターを位置(1 が原点)へ動かす。
        /// </summary>
        void SetPos(int pos);
    }
}
