namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 専用のシリアルポートで接続するオプション装置(ガスミキサーなど)へのインターフェース
    /// </summary>
    public interface ISerialDevice
    {
        /// <summary>
        /// ポートが開いているかどうか。
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// 実機の代わりにエミュレータへ接続しているかどうか。
        /// </summary>
        bool IsDummy { get; }

        /// <summary>
        /// ポートを開く。portName が null なら設定のポート名を使う。
        /// </summary>
        void Connect(string portName = null);

        /// <summary>
        /// ポートを閉じる。
        /// </summary>
        void Disconnect();

        /// <summary>
        /// 通信に使っている機器オブジェクト(RemoteDeviceSerial)。未接続なら null。
        /// </summary>
        object GetDevice();
    }
}
