namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// アタッチメントの種類を読む装置(値が IAttachment.GetType のチャンネル: 1 が本体、2 が付加アタッチメント)
    /// </summary>
    public enum DeviceType
    {
        IncubatorDevice = 1,
        LoaderDevice = 2,
    }
}
