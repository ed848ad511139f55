/*
 * Builds a lookup from APX-3312 board error codes to Japanese message text. GetErrorMessage
 * creates a new instance on each call and looks up the board error code from the driver's last
 * error record. That code is cast from uint to Int32 before lookup, and a code with no entry
 * leaves the board part of the message empty.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2
{
    using System;
    using System.Collections.Generic;

    /// <summary>Class for APX-3312 error information dictionary</summary>
    internal class APX_3312ErrorInfoDictionary
    {
        /// <summary>Error information dictionary</summary>
        private Dictionary<Int32, string> errorInfoDic;

        /// <summary>Error information dictionary</summary>
        public Dictionary<Int32, string> ErrorInfoDic
        {
            // Returns the live dictionary, not a copy, so a caller that changes it changes what
            // this instance reports.
            get { return this.errorInfoDic; }
        }

        /// <summary>Constructor</summary>
        internal APX_3312ErrorInfoDictionary()
        {
            // Codes are keyed by Int32. The unchecked casts change nothing here because every key
            // fits in a positive Int32.
            this.errorInfoDic = new Dictionary<Int32, string>();

            // Anvelエラーコードの定義
            this.errorInfoDic[unchecked((Int32)0x0000)] = "エラーなし";
            // Board-specific codes run consecutively from 0xF301 to 0xF31B. Writing by indexer
            // means a repeated key would overwrite rather than throw.
            this.errorInfoDic[unchecked((Int32)0xF301)] = "ドライバエラー";
            this.errorInfoDic[unchecked((Int32)0xF302)] = "パラメータが不正";
            this.errorInfoDic[unchecked((Int32)0xF303)] = "デバイスが見つからない";
            this.errorInfoDic[unchecked((Int32)0xF304)] = "イベントが登録エラー";
            this.errorInfoDic[unchecked((Int32)0xF305)] = "ハンドルが不正";
            this.errorInfoDic[unchecked((Int32)0xF306)] = "取り込みが不正";
            this.errorInfoDic[unchecked((Int32)0xF307)] = "取り込み中";
            this.errorInfoDic[unchecked((Int32)0xF308)] = "タイムアウト";
            this.errorInfoDic[unchecked((Int32)0xF309)] = "設定が不足している";
            this.errorInfoDic[unchecked((Int32)0xF30A)] = "カメラが接続されていない";
            this.errorInfoDic[unchecked((Int32)0xF30B)] = "指定されたポインタがNULLです";
            this.errorInfoDic[unchecked((Int32)0xF30C)] = "不正なXサイズが設定された";
            this.errorInfoDic[unchecked((Int32)0xF30D)] = "不正なYサイズが設定された";
            this.errorInfoDic[unchecked((Int32)0xF30E)] = "バッファの登録に失敗した";
            this.errorInfoDic[unchecked((Int32)0xF30F)] = "カメラ種別(エリア・ライン)が間違っている";
            this.errorInfoDic[unchecked((Int32)0xF310)] = "入力を強制停止した";
            this.errorInfoDic[unchecked((Int32)0xF311)] = "設定されたチャンネルはオープンされていない";
            this.errorInfoDic[unchecked((Int32)0xF312)] = "FIFOエラーが発生した";
            this.errorInfoDic[unchecked((Int32)0xF313)] = "DMAエラーが発生した";
            this.errorInfoDic[unchecked((Int32)0xF314)] = "レジストリキーの取得に失敗";
            this.errorInfoDic[unchecked((Int32)0xF315)] = "CAM1のカメラが接続されていない";
            this.errorInfoDic[unchecked((Int32)0xF316)] = "CAM2のカメラが接続されていない";
            this.errorInfoDic[unchecked((Int32)0xF317)] = "PoCLが異常状態";
            this.errorInfoDic[unchecked((Int32)0xF318)] = "DLLエラー";
            this.errorInfoDic[unchecked((Int32)0xF319)] = "ライブラリエラー";
            this.errorInfoDic[unchecked((Int32)0xF31A)] = "不明なエラー";
            this.errorInfoDic[unchecked((Int32)0xF31B)] = "64bitOSでは使用できない";
            // 0xF3FF stands apart from the consecutive range; any code between 0xF31C and 0xF3FE
            // has no entry and yields no text.
            this.errorInfoDic[unchecked((Int32)0xF3FF)] = "サポートされていない";
        }
    }
}
