namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ユーティリティ(ROM・レンズ・光源などの補助機能)装置へのインターフェース
    /// </summary>
    public interface IUtility
    {
        /// <summary>ファームウェアのバージョンを読む。</summary>
        string GetSystemVersion();

        /// <summary>装置のシリアル番号を読む。</summary>
        string GetSn();

        /// <summary>製品 ID を読む。</summary>
        string GetProductID();

        /// <summary>ダイクロイックミラー ch の名前を読む。</summary>
        string GetDmName(int ch);

        /// <summary>
        /// ファームウェアの状態(0 通常、1 プロテクト: SetINT(1) でインターロック監視タイマーを有効にした後)を、
        /// 応答を timeout_ms まで待って読む。
        /// </summary>
        int GetINT(int timeout_ms);

        /// <summary>インターロック監視タイマーを有効(1)/無効(0)にする。</summary>
        void SetINT(int value);

        /// <summary>インターロックの状態(1 ロック中)を読む。</summary>
        int GetInterlock();

        /// <summary>扉がロックされているかを読む。</summary>
        bool GetIsDoorLocked();

        /// <summary>扉をロック/解除する。</summary>
        void SetIsDoorLocked(bool isLocked);

        /// <summary>光源 ch のレーザーの種類番号を読む。</summary>
        int GetLaserType(int ch);

        /// <summary>種類番号がレーザー未搭載を示すか。</summary>
        bool IsLaserNone(int laserType);

        /// <summary>種類番号が電源のオン/オフで出力を切り替える旧型のレーザーを示すか。</summary>
        bool IsLegacyTypeLaser(int laserType);

        /// <summary>光源 ch のレーザー出力の上側閾値を読む。</summary>
        int GetLaserThreshH(int ch);

        /// <summary>光源 ch のレーザー出力の下側閾値を読む。</summary>
        int GetLaserThreshL(int ch);

        /// <summary>光源 ch のレーザー出力の上側閾値を設定する。</summary>
        void SetLaserThreshH(int ch, int value);

        /// <summary>光源 ch のレーザー出力の下側閾値を設定する。</summary>
        void SetLaserThreshL(int ch, int value);

        /// <summary>モーター motorNo が搭載されているか(1 搭載)を読む。</summary>
        int GetMotorExist(int motorNo);

        /// <summary>モーター axis の位置 posNum の座標[pulse]を読む(1, 1 がステージ X の中心)。</summary>
        int GetMotorPosPulse(int axis, int posNum);

        /// <summary>モーター axis の位置 posNum の座標[pulse]を設定する。</summary>
        void SetMotorPosPulse(int axis, int posNum, int pulse);

        /// <summary>レンズ位置 lens の観察面の Z 位置[pulse]を読む。</summary>
        int GetObjLensObsPlus(int lens);

        /// <summary>レンズ位置 lens の観察面の Z 位置[pulse]を設定する。</summary>
        void SetObjLensObsPlus(int lens, int pulse);

        /// <summary>レンズ位置 lens の X オフセット[pulse]を読む。</summary>
        int GetObjLensOffsetX(int lens);

        /// <summary>レンズ位置 lens の Y オフセット[pulse]を読む。</summary>
        int GetObjLensOffsetY(int lens);

        /// <summary>レンズ位置 lens の X オフセット[pulse]を設定する。</summary>
        void SetObjLensOffsetX(int lens, int pulse);

        /// <summary>レンズ位置 lens の Y オフセット[pulse]を設定する。</summary>
        void SetObjLensOffsetY(int lens, int pulse);

        /// <summary>ステージインキュベータの種類番号を読む。</summary>
        int GetStageIncubatorType();

        /// <summary>ステージインキュベータの温度テーブルの種類番号を読む。</summary>
        int GetStageIncubatorTempTableType();

        /// <summary>温度制御ユニットの有無(1 有)を設定する。</summary>
        void SetTCUnitExist(int exist);

        /// <summary>ROM の設定をメモリへ読み込む。</summary>
        void LoadMemory();

        /// <summary>メモリの設定を ROM へ保存する。</summary>
        void SaveMemory();
    }
}
