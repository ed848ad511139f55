namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像保存フォルダの分割方法
    /// </summary>
    public enum EFolderDividingMethod
    {
#pragma warning disable 1591
        None,
#pragma warning restore 1591
        /// <summary>タイムポイントごとのフォルダに分ける</summary>
        Serial,
        /// <summary>フィールドごとのフォルダに分ける</summary>
        Separate,
        /// <summary>ウェルごとのフォルダに分ける</summary>
        WellSeparate,
    }
}
