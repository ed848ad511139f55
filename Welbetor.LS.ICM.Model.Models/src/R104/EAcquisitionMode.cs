namespace Welbetor.LS.ICM.Model.Models.R104
{
    /// <summary>
    /// 画像取得モード定義
    /// </summary>
    public enum EAcquisitionMode {
        
        /// <summary>
        /// 単発撮像
        /// </summary>
        Snap,
        
        /// <summary>
        /// 単発撮像の連続実行
        /// </summary>
        SnapLoop,
        
        /// <summary>
        /// リアルタイム撮像
        /// </summary>
        Live,
    }
   
}
