namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 撮像した画像のファイル名を作る
    /// </summary>
    public class ImageFileNameCreator
    {
        public ImageFileNameCreator(EFolderDividingMethod folderDividingMethod)
        {
            this.FolderDividingMethod = folderDividingMethod;
        }

        /// <summary>画像保存フォルダの分割方法</summary>
        public EFolderDividingMethod FolderDividingMethod { get; }
    }
}
