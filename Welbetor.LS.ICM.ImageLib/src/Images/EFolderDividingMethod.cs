namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像保存フォルダの分割方法(名前は測定結果の ImageDataInfo に書かれ、ICE 出力が読む)
    /// </summary>
    public enum EFolderDividingMethod
    {
#pragma warning disable 1591
        None,
#pragma warning restore 1591
        /// <summary>タイムポイントごとのフォルダに分ける</summary>
        ByTimePoint,
        /// <summary>フィールドごとのフォルダに分ける</summary>
        ByField,
        /// <summary>ウェルごとのフォルダに分ける</summary>
        ByWell,
    }
}
