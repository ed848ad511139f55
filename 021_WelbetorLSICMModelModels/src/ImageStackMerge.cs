namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Z スタック画像の重ね合わせ(表示用)。
    /// </summary>
    public class ImageStackMerge
    {
        /// <summary>
        /// 重ね合わせ何回ごとに GC を実行するか(システム設定 NumberOfSuppressGCWithImageStackMerge)。
        /// </summary>
        public static int runningGCCorrectCount;
    }
}
