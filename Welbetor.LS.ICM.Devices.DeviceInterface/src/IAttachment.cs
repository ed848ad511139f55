namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ステージのアタッチメント(種類の読み取り)へのインターフェース
    /// </summary>
    public interface IAttachment
    {
        /// <summary>
        /// ch のアタッチメントの種類番号を読む(1 が本体、2 が付加アタッチメント)。
        /// </summary>
        int GetType(int ch);
    }
}
