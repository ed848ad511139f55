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
        /// <summary>時点ごとに続き番号のフォルダに分ける</summary>
        Serial,
        /// <summary>フィールドごとのフォルダに分ける</summary>
        Separate,
        /// <summary>ウェルごとのフォルダに分ける</summary>
        WellSeparate,
        /// <summary>記録した時刻の 1 分ごとのフォルダに分ける</summary>
        ByTheMinute,
    }
}
