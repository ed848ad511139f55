namespace Welbetor.LS.ICM.StartUpView
{
    /// <summary>
    /// 初期化(LoaderICM.InitializeICM)の結果
    /// </summary>
    public enum EInitializeICMStatus
    {
        /// <summary>初期化を終え、メインウィンドウを表示した</summary>
        InitalizeSuccess,
        /// <summary>Administration Tool で設定を作成・更新した(次の起動で読み込む)</summary>
        AdiminAutoUpdateSuccess,
        /// <summary>起動を取りやめる</summary>
        DoShutDown,
    }
}
