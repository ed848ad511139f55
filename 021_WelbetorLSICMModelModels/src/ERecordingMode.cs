namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 画像の記録モード(Rec は測定フォルダ、それ以外は Preview フォルダに記録する)
    /// </summary>
    public enum ERecordingMode
    {
        Undetermined,
        Rec,
        PreRec,
        Snap,
        Map,
        CurrentArea,
        OneField,
        Pattern,
        PreviewImage,
        DensityMapPreview,
        DensityMapRecording,
        AfDataReading,
        Unknown,
    }
}
