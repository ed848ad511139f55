namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// オートフォーカス(AF)ユニットへのインターフェース。大文字のプロパティは AF ボードのパラメータ。
    /// </summary>
    public interface IAF
    {
        /// <summary>検出器のゲイン</summary>
        int AFGain { get; set; }

        /// <summary>波形の記録長[pulse]</summary>
        int RECLEN { get; set; }

        /// <summary>記録の閾値</summary>
        int RECTHRESH { get; set; }

        /// <summary>平均回数 1</summary>
        int AVRGNUM1 { get; set; }

        /// <summary>平均回数 2</summary>
        int AVRGNUM2 { get; set; }

        /// <summary>カバーガラス探索範囲</summary>
        int CGRANGE { get; set; }

        /// <summary>カバーガラス厚[pulse]</summary>
        int CGTHICK { get; set; }

        /// <summary>観察面のオフセット[pulse]</summary>
        int OBSOFFSET { get; set; }

        /// <summary>探すピーク数(0 はすべて)</summary>
        int PEAKNUM { get; set; }

        /// <summary>記録間隔[pulse]</summary>
        int RECINTERVAL { get; set; }

        /// <summary>AF シャッター(1 開 / 0 閉)</summary>
        int SHUTTER { get; set; }

        /// <summary>AF ボードのリビジョン</summary>
        int REVISION { get; }

        /// <summary>最後の AF で記録した波形の長さ</summary>
        int GETBUFLEN { get; }

        /// <summary>最後の AF で記録した波形の開始位置[pulse]</summary>
        int GETBUFSTART { get; }

        /// <summary>
        /// 記録した波形の index 番目の値を読む。
        /// </summary>
        int GETBUF(int index);

        /// <summary>
        /// 最後の AF で見つかった peakNum 番目のピーク位置[pulse]を読む。
        /// </summary>
        int GetAFResult_pulse(int peakNum);

        /// <summary>
        /// 最後の AF で見つかった peakNum 番目のピーク強度を読む。
        /// </summary>
        int GetAFResultI(int peakNum);

        /// <summary>
        /// 現在位置から searchTopLimit_pulse まで Z を動かしてピークを探す(モード 2)。
        /// </summary>
        void AF_ExecMode2(int searchTopLimit_pulse);

        /// <summary>AF 用 LD レーザーの電源</summary>
        bool IsAFLDLaserPowerON { get; set; }

        /// <summary>true の間、LD レーザーの電源の設定値を覚えて、同じ値なら送らない。</summary>
        bool IsCachedAFLDLaserPowerON { get; set; }

        /// <summary>AF シャッターを開ける制御ができるか。</summary>
        bool CanShutterOpenControl { get; }

        /// <summary>AF シャッターを閉める制御ができるか。</summary>
        bool CanShutterCloseControl { get; }
    }
}
