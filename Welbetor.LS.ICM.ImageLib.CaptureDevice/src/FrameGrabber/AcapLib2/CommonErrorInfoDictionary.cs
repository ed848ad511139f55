/*
 * Builds a lookup from driver common error codes to Japanese message text. GetErrorMessage in
 * AcapLib2 creates a new instance on every call and looks up the common error code from the
 * driver's last error record. It puts that text before the board-specific text from
 * APX_3312ErrorInfoDictionary. A code with no entry gives an empty common part rather than an
 * exception, because the lookup uses TryGetValue.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2
{
    using System;
    using System.Collections.Generic;

    /// <summary>Class for Common error information dictionary</summary>
    internal class CommonErrorInfoDictionary
    {
        /// <summary>Error information dictionary</summary>
        private Dictionary<Int32, string> errorInfoDic;
        /// <summary>Error information dictionary</summary>
        public Dictionary<Int32, string> ErrorInfoDic
        {
            // Returns the live dictionary, not a copy, so a caller that changes it changes the
            // lookups for this instance.
            get { return this.errorInfoDic; }
        }

        /// <summary>Constructor</summary>
        internal CommonErrorInfoDictionary()
        {
            // Keys are Int32, while the driver reports the code as uint, so GetErrorMessage casts
            // it. A value above Int32.MaxValue would become negative and match no key. Every key
            // here is positive, so the unchecked casts below have no effect.
            this.errorInfoDic = new Dictionary<Int32, string>();
            
            // 共通エラーコードの定義
            this.errorInfoDic[unchecked((Int32)0x0000)] = "エラーなし";
            // Codes 0xF101 through 0xF137 run consecutively without gaps. Each names a category of
            // failure, from board lookup and handles through capture, triggers, serial I/O,
            // buffers and settings files.
            this.errorInfoDic[unchecked((Int32)0xF101)] = "ボードが見つからない";
            this.errorInfoDic[unchecked((Int32)0xF102)] = "ボード名が間違っている";
            this.errorInfoDic[unchecked((Int32)0xF103)] = "指定したボード番号がない";
            this.errorInfoDic[unchecked((Int32)0xF104)] = "同じボード番号が複数存在する";
            this.errorInfoDic[unchecked((Int32)0xF105)] = "ハンドルが不正";
            this.errorInfoDic[unchecked((Int32)0xF106)] = "指定したチャンネルが不正";
            this.errorInfoDic[unchecked((Int32)0xF107)] = "メモリ確保に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF108)] = "排他用ハンドルが不正";
            this.errorInfoDic[unchecked((Int32)0xF109)] = "関数が排他状態になっている";
            this.errorInfoDic[unchecked((Int32)0xF10A)] = "指定したファイルが見つからない";
            this.errorInfoDic[unchecked((Int32)0xF10B)] = "イベント待ちでタイムアウト";
            this.errorInfoDic[unchecked((Int32)0xF10C)] = "デバイスのオープンに失敗した";
            this.errorInfoDic[unchecked((Int32)0xF10D)] = "デバイスのクローズに失敗した";
            this.errorInfoDic[unchecked((Int32)0xF10E)] = "ボードの初期化に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF10F)] = "設定値の反映に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF110)] = "一画面入力に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF111)] = "一画面入力待ちに失敗した";
            this.errorInfoDic[unchecked((Int32)0xF112)] = "連続入力に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF113)] = "連続入力停止に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF114)] = "強制停止処理に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF115)] = "フレーム数の取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF116)] = "イベント登録に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF117)] = "イベント待機に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF118)] = "コールバック関数の登録に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF119)] = "エンコーダの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF11A)] = "エンコーダの取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF11B)] = "トリガの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF11C)] = "ライントリガの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF11D)] = "外部トリガの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF11E)] = "外部トリガ待ちを中止した";
            this.errorInfoDic[unchecked((Int32)0xF11F)] = "ストロボの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF120)] = "GPIOの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF121)] = "画像ビット変換に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF122)] = "カメラリンク設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF123)] = "DMA設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF124)] = "シリアルオープンに失敗した";
            this.errorInfoDic[unchecked((Int32)0xF125)] = "シリアルクローズに失敗した";
            this.errorInfoDic[unchecked((Int32)0xF126)] = "シリアル送信（書き込み）に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF127)] = "シリアル受信（読み込み）に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF128)] = "シリアルパラメータの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF129)] = "シリアルパラメータの取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF12A)] = "シリアルハンドルが不正";
            this.errorInfoDic[unchecked((Int32)0xF12B)] = "指定されたポートは使用できない";
            this.errorInfoDic[unchecked((Int32)0xF12C)] = "バッファアドレスの設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF12D)] = "バッファアドレスの取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF12E)] = "カメラリンク設定（拡張）に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF12F)] = "イベント待ちを中止した";
            this.errorInfoDic[unchecked((Int32)0xF130)] = "ボード情報の取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF131)] = "値の設定に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF132)] = "値の取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF133)] = "イニシャルファイルの読み込みに失敗した";
            this.errorInfoDic[unchecked((Int32)0xF134)] = "ファイルバージョンの取得に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF135)] = "コールバック関数登録（拡張）に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF136)] = "ROI画像変換に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF137)] = "カメラリンク設定の取得に失敗した";
            // Codes 0xF201 through 0xF20B identify which argument was rejected by its low byte:
            // 0xF203 means the third argument and 0xF20B the eleventh. Codes from 0xF138 to 0xF200
            // and above 0xF20B have no entry.
            this.errorInfoDic[unchecked((Int32)0xF201)] = "パラメータエラー（第1引数）";
            this.errorInfoDic[unchecked((Int32)0xF202)] = "パラメータエラー（第2引数）";
            this.errorInfoDic[unchecked((Int32)0xF203)] = "パラメータエラー（第3引数）";
            this.errorInfoDic[unchecked((Int32)0xF204)] = "パラメータエラー（第4引数）";
            this.errorInfoDic[unchecked((Int32)0xF205)] = "パラメータエラー（第5引数）";
            this.errorInfoDic[unchecked((Int32)0xF206)] = "パラメータエラー（第6引数）";
            this.errorInfoDic[unchecked((Int32)0xF207)] = "パラメータエラー（第7引数）";
            this.errorInfoDic[unchecked((Int32)0xF208)] = "パラメータエラー（第8引数）";
            this.errorInfoDic[unchecked((Int32)0xF209)] = "パラメータエラー（第9引数）";
            this.errorInfoDic[unchecked((Int32)0xF20A)] = "パラメータエラー（第10引数）";
            this.errorInfoDic[unchecked((Int32)0xF20B)] = "パラメータエラー（第11引数）";
        }
    }
}
