namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 蛍光フィルタホイールへのインターフェース
    /// </summary>
    public interface IFilterWheel
    {
        /// <summary>
        /// フィルタ位置(1～)へ回す。
        /// </summary>
        void SetPos(int pos);
    }
}
