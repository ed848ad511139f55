namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像データベースの索引(画像ファイルの置き方)
    /// </summary>
    public class ImageIndex
    {
        /// <summary>画像保存フォルダの分割方法</summary>
        public EFolderDividingMethod FolderDividingMethod { get; set; }
    }
}
