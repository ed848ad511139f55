namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 試料の出し入れ(試料扉とステージのローダー位置)へのインターフェース
    /// </summary>
    public interface ISampleLoadable
    {
        /// <summary>
        /// isOpen が true なら試料を出し入れできる状態にし、false なら測定できる状態に戻す。
        /// </summary>
        void Exec(bool isOpen);

        /// <summary>
        /// 前に読んでから試料扉が開いたか(clear が true なら読んだ履歴を消す)。
        /// </summary>
        DoorHistory GetSampleDoorOpenHistory(bool clear);
    }
}
