namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 共焦点スキャナユニット(CSU)へのインターフェース
    /// </summary>
    public interface ICSU
    {
        /// <summary>
        /// ディスクの回転数[rpm]を読む。
        /// </summary>
        int GetMS();

        /// <summary>
        /// ディスクの回転数[rpm]を設定する。
        /// </summary>
        void SetMS(int speed_rpm);

        /// <summary>
        /// ディスクの回転を始める。
        /// </summary>
        void Run();

        /// <summary>
        /// ディスクの回転を止める。
        /// </summary>
        void Stop();

        /// <summary>
        /// ピンホールディスクの位置を切り替える。
        /// </summary>
        void SetDiskPos(int pos);
    }
}
