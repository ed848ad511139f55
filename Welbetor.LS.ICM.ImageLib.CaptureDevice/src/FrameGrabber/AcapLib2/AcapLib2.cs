namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>ボード関連操作を示通クラス</summary>
    public class AcapLib2 {
        /// <summary>取り込みボード（以下ボード）操作に関する情報を示す構造体</summary>
        public struct ACAPBOARDINFO
        {
            /// <summary>ボード数が格納される変数</summary>
            public int nBoardNum;
            /// <summary>ボードに関する情報が格納されている配列</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public BOARDINDEX[] stBoardIndex;
        }

        /// <summary>ボード操作に関する情報を示す構造体</summary>
        public struct BOARDINDEX
        {
            /// <summary>ボード名</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string pBoardName;
            /// <summary>ボード番号</summary>
            public int nBoardID;
        }

        /// <summary>エラー情報を収めるための構造体</summary>
        public struct ACAPERRORINFO
        {
            /// <summary>エラーの起こったチャンネル番号</summary>
            public int nChannel;
            /// <summary>ドライバ呼び出し時の共通エラーコード</summary>
            public uint dwCommonErrorCode;
            /// <summary>ボードコントロールでのエラーコード</summary>
            public uint dwBoardErrorCode;
            /// <summary>拡張エラーコード</summary>
            public uint dwExtendErrorCode;
        }

        /// <summary>カメラビットアサイン情報構造体</summary>
        public struct BITASSIGNINFO
        {
            /// <summary>配置モード</summary>
            public int nArrangeMode;
            /// <summary>カメラビット数</summary>
            public int nCameraBit;
            /// <summary>ビットシフト値</summary>
            public int nBitShift;
            /// <summary>カメラ出力本数(tap数)</summary>
            public int nTapNum;
            /// <summary>基準レベル以下切捨て</summary>
            public int nHighClip;
            /// <summary>カメラ欠け補正後の総X本数</summary>
            public int nTotalXSize;
            /// <summary>カメラ出力方向を示す配列</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public int[] nTapDirection;
            /// <summary>映像全体への水平反転指定</summary>
            public int nLineReverse;
            /// <summary>下位データマスク指定</summary>
            public int nDataMaskLower;
            /// <summary>上位データマスク指定</summary>
            public int nDataMaskUpper;
            /// <summary>予備</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public int[] nReserve;
        }

        /// <summary>ボードチェックルーチン</summary>
        /// <param name="pAcapBoardInfo">ボード1枚当たりの情報</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetBoardInfo(ref ACAPBOARDINFO pAcapBoardInfo);

        /// <summary>デバイスオープンルーチン</summary>
        /// <param name="pBoardName">ボード名</param>
        /// <param name="nBoardNo">ボード番号</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <returns>戻り値が-1でなければ成功。-1ならば失敗。</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapOpen(
            string pBoardName,
            int nBoardNo,
            int nChannelID);

        /// <summary>デバイスクローズルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapClose(
            int hDevice,
            int nChannelID);

        /// <summary>デバイス設定値登録ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="ulType">識別子(先頭レコードはAPX-3312_APXO.h参照)</param>
        /// <param name="nMemNumber">パラメータレジスタメモリ番地</param>
        /// <param name="nValue">設定値</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetInfo(
            int hDevice,
            int nChannelID,
            uint ulType,
            int nMemNumber,
            int nValue);

        /// <summary>デバイス設定値取得ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="ulType">識別子(先頭レコードはAPX-3312_APXO.h参照)</param>
        /// <param name="nMemNumber">パラメータレジスタメモリ番地</param>
        /// <param name="npValue">設定値</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetInfo(
            int hDevice,
            int nChannelID,
            uint ulType,
            int nMemNumber,
            ref int npValue);

        /// <summary>取り込みバッファアドレス登録ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="ulType">識別子(先頭レコードはAPX-3312_APXO.h参照)</param>
        /// <param name="nMemNumber">画像バッファ番号</param>
        /// <param name="pAddress">バッファ設定アドレス</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetBufferAddress(
            int hDevice,
            int nChannelID,
            uint ulType,
            int nMemNumber,
            IntPtr pAddress);

        /// <summary>取り込みバッファアドレス取得ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="ulType">識別子(先頭レコードはAPX-3312_APXO.h参照)</param>
        /// <param name="nMemNumber">画像バッファ番号</param>
        /// <param name="pAddress">バッファアドレス</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetBufferAddress(
            int hDevice,
            int nChannelID,
            uint ulType,
            int nMemNumber,
            ref IntPtr pAddress);

        /// <summary>カメラ設定反映ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapReflectParam(
            int hDevice,
            int nChannelID);

        /// <summary>入力開始ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nInputNum">入力枚数</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGrabStart(
            int hDevice,
            int nChannelID,
            int nInputNum);

        /// <summary>入力停止ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGrabStop(
            int hDevice,
            int nChannelID);

        /// <summary>入力強制停止ルーチン</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGrabAbort(
            int hDevice,
            int nChannelID);

        /// <summary>読み込み書き込みファイル指定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="pFileName">パスを含めたファイル名</param>
        /// <param name="nReadWriteFlag">0.読み込み、1.書き込み、2.個別ファイル(FramegrabberLib.hを参照)</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSelectFile(
            int hDevice,
            int nChannelID,
            string pFileName,
            int nReadWriteFlag);

        /// <summary>シャッタートリガ信号条件設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="ulExpCycle">シャッタ信号周期</param>
        /// <param name="ulExposure">シャッタ信号幅</param>
        /// <param name="nExpPol">周期、幅の信号極性(0.Negative、1.Positive)</param>
        /// <param name="nExpUnit">周期と幅の単位指定(0.μsec単位、1.フィールド数指定)</param>
        /// <param name="nCCSel">シャッタ信号出力源(1～4にてCC1～CC4指定、0にて外部シャッタ指定)</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetShutterTrigger(
            int hDevice,
            int nChannelID,
            uint ulExpCycle,
            uint ulExposure,
            int nExpPol,
            int nExpUnit,
            int nCCSel);

        /// <summary>ライントリガ設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="ulExpCycle">ライン周期を8MHz, 10MHz, 20MHz, 25MHz,40MHz, 50MHzから選択。</param>
        /// <param name="ulExposure">露光時間をライン周期単位で設定する。</param>
        /// <param name="nExpPol">入力信号の極性を立ち上がりエッジ、または立ち下がりエッジから選択</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetLineTrigger(
            int hDevice,
            int nChannelID,
            uint ulExpCycle,
            uint ulExposure,
            int nExpPol);

        /// <summary>外部トリガ設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nExtTrgEn">nExtTrgEn Bit0(Yコマ単位 0:有効, 1:無効)、Bit1(Xピクセル単位 0:有効, 1:無効)</param>
        /// <param name="nExtTrgPol">外部トリガ信号の極性</param>
        /// <param name="nExtTrgDly">外部トリガ信号検出時から、画像入力開始までの遅延時間(単位μsec)</param>
        /// <param name="nExtTrgChatter">トリガ信号リジェクト時間(単位μsec)</param>
        /// <param name="ulTimeout">外部トリガ待ちタイムアウト</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetExternalTrigger(
            int hDevice,
            int nChannelID,
            int nExtTrgEn,
            int nExtTrgPol,
            int nExtTrgDly,
            int nExtTrgChatter,
            uint ulTimeout);

        /// <summary>ストボ条件設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nStrobeEn">nStrobeEn Bit0(Yコマ単位 0:有効, 1:無効)、Bit1(Xピクセル単位 0:有効, 1:無効)</param>
        /// <param name="wStrobeDelay">ストボ信号出力開始タイミング</param>
        /// <param name="wStrobeTime">ストボの出力時間</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetStrobe(
            int hDevice,
            int nChannelID,
            int nStrobeEn,
            ushort wStrobeDelay,
            ushort wStrobeTime);

        /// <summary>GPIO信号条件設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nInOut">IN/OUT選択 (0:IN 1:OUT)</param>
        /// <param name="nMode">信号モード指定</param>
        /// <param name="nLevel">信号レベル指定</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetGPIO(
            int hDevice,
            int nChannelID,
            int nInOut,
            int nMode,
            int nLevel);

        /// <summary>エンコーダ条件設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nEncEnable">エンコーダ機能の有効/無効 0:無効, 1:有効</param>
        /// <param name="nEncMode">エンコーダの動作 0:1逓倍, 1:2逓倍, 2:4逓倍, 3:ラインごとに出力 4:フレームごとに出力</param>
        /// <param name="nEncStart">エンコードに使用するX方向のタイミング</param>
        /// <param name="nEncPhase">エンコードに使用するカウントの位相　0:方向にかかわらず、1:方向によって+と-を切替える</param>
        /// <param name="nEncDirection">エンコードに使用するカウントの方向 0:入力/正方向,1:入力/反転方向</param>
        /// <param name="nZPhaseEnable">Z相の有効/無効 0:無効, 1:有効</param>
        /// <param name="ulCompare1">COMP1出力位置　0 ≤ ulCompare1 ≤ 4294967294</param>
        /// <param name="ulCompare2">COMP2出力位置　0 ≤ ulCompare2 ≤ 4294967294</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetEncoder(
            int hDevice,
            int nChannelID,
            int nEncEnable,
            int nEncMode,
            int nEncStart,
            int nEncPhase,
            int nEncDirection,
            int nZPhaseEnable,
            uint ulCompare1,
            uint ulCompare2);

        /// <summary>エンコーダ条件取得</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="npEncEnable">nEncEnable</param>
        /// <param name="npEncMode">nEncMode</param>
        /// <param name="npEncStart">nEncStart</param>
        /// <param name="npEncPhase">nEncPhase</param>
        /// <param name="npEncDirection">nEncDirection</param>
        /// <param name="npZPhaseEnable">nZPhaseEnable</param>
        /// <param name="ulpCompare1">ulCompare1</param>
        /// <param name="ulpCompare2">ulCompare2</param>
        /// <param name="ulpComp2Count">フレーム/ラインカウンタ値</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetEncoder(
            int hDevice,
            int nChannelID,
            ref int npEncEnable,
            ref int npEncMode,
            ref int npEncStart,
            ref int npEncPhase,
            ref int npEncDirection,
            ref int npZPhaseEnable,
            ref uint ulpCompare1,
            ref uint ulpCompare2,
            ref uint ulpComp2Count);

        /// <summary>画像ビット変換</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nSrcBit">変換前のビット数</param>
        /// <param name="pSrcBuffer">変換前のポインタ</param>
        /// <param name="nDstBit">変換後のビット数(0: 8bit, 1: 12bit)</param>
        /// <param name="pDstBuffer">変換後のポインタ</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapImageConvert(
            int hDevice,
            int nChannelID,
            int nSrcBit,
            IntPtr pSrcBuffer,
            int nDstBit,
            IntPtr pDstBuffer);

        /// <summary>カメラリンク設定</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="nCameraBit">カメラのビット数</param>
        /// <param name="nBitShift">ビットのシフト指定 (0:なし 1:1ビットシフト)</param>
        /// <param name="nTapNum">使用する入力信号数</param>
        /// <param name="nTapDir">各入力間の関係(0:入力-1,入力-2,入力-3,入力-4,1:入力-1,入力-3,入力-2,入力-4)</param>
        /// <param name="nCLMask">カメラリンク欠け補正</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetBitAssign(
            int hDevice,
            int nChannelID,
            int nCameraBit,
            int nBitShift,
            int nTapNum,
            int nTapDir,
            int nCLMask);

        /// <summary>カメラリンク設定（拡張）</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="pBitAssignInfo">カメラビット情報</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetBitAssignEx(
            int hDevice,
            int nChannelID,
            ref BITASSIGNINFO pBitAssignInfo);

        /// <summary>カメラリンク設定取得</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="pBitAssignInfo">カメラビット情報</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetBitAssignEx(
            int hDevice,
            int nChannelID,
            ref BITASSIGNINFO pBitAssignInfo);

        /// <summary>取り込み画像のフレーム番号取得</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="npFramet">最終入力終了時のフレーム番号</param>
        /// <param name="npLine">最終入力終了時のライン番号</param>
        /// <param name="npIndex">最終入力終了時のインデックス信号のカウント値</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetFrameNo(
            int hDevice,
            int nChannelID,
            ref int npFramet,
            ref int npLine,
            ref int npIndex);

        /// <summary>入力終了イベント登録・解除</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="dwEvent">終了割り込みイベントの指定 (1:一画面入力時の終了割込みを指定する。2:連続入力時の画面到着割込みを指定する。)</param>
        /// <param name="bEventEnable">0:イベントを解除する。1:イベントを登録する。</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapSetEvent(
            int hDevice,
            int nChannelID,
            uint dwEvent,
            int bEventEnable);

        /// <summary>入力終了イベント待ち</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="dwEvent">終了割り込みイベントの指定</param>
        /// <param name="dwTimeout">タイムアウト時間 0ならばタイムアウトを設定しない。</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapWaitEvent(
            int hDevice,
            int nChannelID,
            uint dwEvent,
            uint dwTimeout);

        /// <summary>コールバック関数登録</summary>
        /// <param name="hDevice">ハンドル</param>
        /// <param name="nChannelID">CH1ならば1、CH2ならば2</param>
        /// <param name="dwEventMask">検出対象になるイベントのビットマスク</param>
        /// <param name="fEventFunc">イベントを通知するコールバック関数へのポインタ</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapRegistCallback(
            int hDevice,
            int nChannelID,
            uint dwEventMask,
            IntPtr fEventFunc);

        /// <summary>ファイルバージョン取得</summary>
        /// <param name="pFileName">ファイル名</param>
        /// <param name="pVerRev">バージョン情報バッファへのポインタ</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetFileVersion(
            string pFileName,
            StringBuilder pVerRev);

        /// <summary>最終エラー情報を取得</summary>
        /// <param name="pAcapErrInfo">最終発生エラー情報</param>
        /// <param name="bErrReset">当ルーチンによる、最終エラーコードリセット実行指定</param>
        /// <returns>成功：真、　失敗：偽</returns>
        [DllImport("AcapLib2.dll")]
        public static extern int AcapGetLastErrorCode(
            ref ACAPERRORINFO pAcapErrInfo,
            int bErrReset);

        /// <summary>
        /// エラーメッセージの取得用メソッド
        /// </summary>
        /// <param name="ercd">エラーコード</param>
        /// <returns>エラーメッセージ</returns>
        public static string GetErrorMessage(ACAPERRORINFO ercd)
        {
            // Both lookup tables are built fresh on every call, so each error message costs two
            // dictionary constructions; this is acceptable only because the method runs on failure
            // paths.
            CommonErrorInfoDictionary cerrnoClass = new CommonErrorInfoDictionary();
            APX_3312ErrorInfoDictionary errnoClass = new APX_3312ErrorInfoDictionary();

            // The message always has the form "Common: <text>, 3312: <text>". When a code is
            // absent from its table, TryGetValue leaves str null and that part of the message
            // comes out empty rather than throwing.
            string errorMessage = "Common: ";
            string str;

            // The codes arrive as uint and are cast to Int32 because the tables are keyed by
            // Int32. Every key in both tables fits below 0x10000, so the cast does not change
            // their value.
            cerrnoClass.ErrorInfoDic.TryGetValue((Int32)ercd.dwCommonErrorCode, out str);
            errorMessage += str + ", " + "3312: ";
            // str is reused, so the board lookup overwrites the common text only after that text
            // has already been appended.
            errnoClass.ErrorInfoDic.TryGetValue((Int32)ercd.dwBoardErrorCode, out str);
            errorMessage += str;

            return errorMessage;
        }
    }
}
