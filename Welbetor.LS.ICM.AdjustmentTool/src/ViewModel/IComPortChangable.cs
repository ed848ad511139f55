namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// ポート変動するデバイスのインターフェース
    /// 動作停止からの復帰時、アクセスできないデバイスがあれば上位レイヤから呼ぶ。
    /// </summary>
    public interface IComPortChangable
    {
        /// <summary>ポートオープン処理</summary>
        void Open();

        /// <summary>ポートクローズ処理</summary>
        void Close();

        /// <summary>起動確認処理（デバイス健全性診断など）</summary>
        bool CheckConnection();
    }
}
