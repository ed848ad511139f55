using System;
using System.Text;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// パス通し用DllImport呼び出し
    /// </summary>
    public class DcamAPILib : IDcamAPI, IDcamAPIServiceBase, IDisposable
    {
        #region IDcamAPIの実装
        /// <summary>
        /// dcamapi_init：ライブラリの初期化
        /// <para>
        /// この関数をコールした最初にコールします。
        /// </para>
        /// </summary>
        /// <param name="param">初期化に使用するパラメーター構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamAPI_Init(ref DCAMAPI_INIT param)
        {
            // Calls the native library directly in this process; there is no helper and no shared
            // memory in this class.
            return DcamApiDll.dcamapi_init(ref param);
        }

        /// <summary>
        /// dcamapi_uninit：ライブラリの終了処理
        /// <para></para>
        /// </summary>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamAPI_Uninit()
        {
            return DcamApiDll.dcamapi_uninit();
        }

        /// <summary>
        /// dcamdev_open：デバイスを開いてハンドルを取得
        /// <para>
        /// この関数がデバイスハンドル（HDCAM）を声名します。他の関数はデバイスハンドルを要求します。
        /// </para>
        /// <para>
        /// ハンドルを返すパラメーター構造体のサイズを DCAMDEV_OPEN.size に設定します。
        /// </para>
        /// <para>
        /// デバイスにアクセス許可リストが設定されている場合、この関数は指定されたデバイスを開くことを試みながら、リストを送信することもできます。
        /// </para>
        /// </summary>
        /// <param name="param">デバイスオープンに使用するパラメーター構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamDev_Open(ref DCAMDEV_OPEN param)
        {
            return DcamApiDll.dcamdev_open(ref param);
        }

        /// <summary>
        /// dcamdev_close：カメラのクローズ
        /// <para>
        /// この関数はデバイスにおいて、FALSEの場合にはコールできません。
        /// パラメーター構造体もしくはハンドルに不正がある場合も関数コールを停止します。
        /// </para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamDev_Close(IntPtr h)
        {
            return DcamApiDll.dcamdev_close(h);
        }

        /// <summary>
        /// dcamdev_getstring：デバイスへの問い合わせ
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="param">デバイスへの問い合わせに使用するパラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamDev_GetString(IntPtr h, ref DCAMDEV_STRING param)
        {
            return DcamApiDll.dcamdev_getstring(h, ref param);
        }

        /// <summary>
        /// dcamdev_showpanel：パネルの表示
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iKind">パネルの種類</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamDev_ShowPanel(IntPtr h, int iKind)
        {
            return DcamApiDll.dcamdev_showpanel(h, iKind);
        }

        /// <summary>
        /// dcamdev_getcapability：デバイスの機能の問い合わせ
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="param">デバイスの機能の問い合わせに使用するパラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamDev_GetCapability(IntPtr h, ref DCAMDEV_CAPABILITY param)
        {
            return DcamApiDll.dcamdev_getcapability(h, ref param);
        }

        /// <summary>
        /// dcambuf_alloc：フレームバッファをカメラ側に作成する
        /// <para>
        /// この関数を使って、フレームバッファをPCの物理メモリ上に確保します。
        /// 確保する数はframecountで指定します。
        /// </para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="framecount">確保するフレームの数</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamBuf_Alloc(IntPtr h, int framecount)
        {
            return DcamApiDll.dcambuf_alloc(h, framecount);
        }

        /// <summary>
        /// dcambuf_release：フレームバッファの解放
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iKind">iKind</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamBuf_Release(IntPtr h, int iKind)
        {
            return DcamApiDll.dcambuf_release(h, iKind);
        }

        /// <summary>
        /// dcambuf_lockframe：asynchronous modeでの画像取得
        /// <para>
        /// フレームの取得を行う間だけは、dcamcap_start()でキャプチャを開始します。
        /// </para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="pFrame">画像の取得で使うパラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamBuf_LockFrame(IntPtr h, ref DCAMBUF_FRAME pFrame)
        {
            // The frame is written straight to pFrame.buf as the caller supplied it; no copy is
            // needed within one process.
            return DcamApiDll.dcambuf_lockframe(h, ref pFrame);
        }

        /// <summary>
        /// dcambuf_attach：カメラ側でフレームバッファの取得
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="param">フレームバッファの取得で使うパラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamBuf_Attach(IntPtr h, ref DCAMBUF_ATTACH param)
        {
            return DcamApiDll.dcambuf_attach(h, ref param);
        }

        /// <summary>
        /// dcambuf_copyframe
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="pFrame">作成した画像。使用方法については dcambuf_lockframe() を参照。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamBuf_CopyFrame(IntPtr h, ref DCAMBUF_FRAME pFrame)
        {
            // Same as DcamBuf_LockFrame: the caller's buffer is used directly.
            return DcamApiDll.dcambuf_copyframe(h, ref pFrame);
        }

        /// <summary>
        /// dcambuf_copymetadata
        /// <para>metadataはprecapture dataと呼ばれることがあります。</para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="hdr">画像。使用方法については dcambuf_lockframe() を参照。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamBuf_CopyMetadata(IntPtr h, ref DCAM_METADATAHDR hdr)
        {
            return DcamApiDll.dcambuf_copymetadata(h, ref hdr);
        }

        /// <summary>
        /// dcamcap_start：キャプチャの開始
        /// <para>バッファの領域は予め dcambuf_alloc() もしくは dcambuf_attach() を使用して確保されている事を前提とします。</para>
        /// <para>取り込み中はキャプチャプロパティーの変更は行えませんが、期待通りのタイミングで行えない特定の場合もあります(ライブカメラなど)。</para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="mode"></param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_Start(IntPtr h, int mode)
        {
            return DcamApiDll.dcamcap_start(h, mode);
        }

        /// <summary>
        /// dcamcap_stop：キャプチャーの停止
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_Stop(IntPtr h)
        {
            return DcamApiDll.dcamcap_stop(h);
        }

        /// <summary>
        /// dcamcap_status：キャプチャーの状態の取得
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="pStatus">（キャプチャーの状態を取得して）返すパラメータ</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_Status(IntPtr h, ref DCAMCAP_STATUS pStatus)
        {
            return DcamApiDll.dcamcap_status(h, ref pStatus);
        }

        /// <summary>
        /// dcamcap_transferinfo
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="param">パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_TransferInfo(IntPtr h, ref DCAMCAP_TRANSFERINFO param)
        {
            return DcamApiDll.dcamcap_transferinfo(h, ref param);
        }

        /// <summary>
        /// dcamcap_firetrigger
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iKind">トリガーの種類</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_Firetrigger(IntPtr h, int iKind)
        {
            return DcamApiDll.dcamcap_firetrigger(h, iKind);
        }

        /// <summary>
        /// dcamcap_record
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="hdcamrec">開いているレコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_Record(IntPtr h, IntPtr hdcamrec)
        {
            return DcamApiDll.dcamcap_record(h, hdcamrec);
        }

        /// <summary>
        /// DcamWait_Open
        /// <para></para>
        /// </summary>
        /// <param name="param">パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Open(ref DCAMWAIT_OPEN param)
        {
            return DcamApiDll.dcamwait_open(ref param);
        }

        /// <summary>
        /// DcamWait_Close
        /// <para></para>
        /// </summary>
        /// <param name="hWait">ウェイトハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Close(IntPtr hWait)
        {
            return DcamApiDll.dcamwait_close(hWait);
        }

        /// <summary>
        /// DcamWait_Start
        /// <para></para>
        /// </summary>
        /// <param name="hWait">ウェイトハンドル</param>
        /// <param name="param">パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Start(IntPtr hWait, ref DCAMWAIT_START param)
        {
            return DcamApiDll.dcamwait_start(hWait, ref param);
        }

        /// <summary>
        /// DcamWait_Abort
        /// <para></para>
        /// </summary>
        /// <param name="hWait">ウェイトハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Abort(IntPtr hWait)
        {
            return DcamApiDll.dcamwait_abort(hWait);
        }

        /// <summary>
        /// DcamRec_OpenA
        /// <para></para>
        /// </summary>
        /// <param name="param">パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_OpenA(ref DCAMREC_OPEN param)
        {
            return DcamApiDll.dcamrec_openA(ref param);
        }

        /// <summary>
        /// DcamRec_Status
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="param">（記録の状態を取得して）返すパラメータ</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Status(IntPtr hdcamrec, ref DCAMREC_STATUS param)
        {
            return DcamApiDll.dcamrec_status(hdcamrec, ref param);
        }

        /// <summary>
        /// DcamRec_Close
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Close(IntPtr hdcamrec)
        {
            return DcamApiDll.dcamrec_close(hdcamrec);
        }

        /// <summary>
        /// DcamRec_LockFrame
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="pFrame">画像の取得で使うパラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_LockFrame(IntPtr hdcamrec, ref DCAMREC_FRAME pFrame)
        {
            return DcamApiDll.dcamrec_lockframe(hdcamrec, ref pFrame);
        }

        /// <summary>
        /// DcamRec_CopyFrame
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="pFrame">作成した画像。使用方法については DcamRec_LockFrame() を参照。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_CopyFrame(IntPtr hdcamrec, ref DCAMREC_FRAME pFrame)
        {
            return DcamApiDll.dcamrec_copyframe(hdcamrec, ref pFrame);
        }

        /// <summary>
        /// DcamRec_WriteMetadata
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="hdr">メタデータのヘッダーの情報。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_WriteMetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr)
        {
            return DcamApiDll.dcamrec_writemetadata(hdcamrec, ref hdr);
        }

        /// <summary>
        /// DcamRec_LockMetadata
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="hdr">画像。使用方法については DcamRec_LockFrame() を参照。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_LockMetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr)
        {
            return DcamApiDll.dcamrec_lockmetadata(hdcamrec, ref hdr);
        }

        /// <summary>
        /// DcamRec_CopyMetadata
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="hdr">メタデータのヘッダーの情報。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_CopyMetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr)
        {
            return DcamApiDll.dcamrec_copymetadata(hdcamrec, ref hdr);
        }

        /// <summary>
        /// DcamRec_LockMetadataBlock
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="hdr">DCAM_METADATABLOCKHDR構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_LockMetadataBlock(IntPtr hdcamrec, ref DCAM_METADATABLOCKHDR hdr)
        {
            return DcamApiDll.dcamrec_lockmetadatablock(hdcamrec, ref hdr);
        }

        /// <summary>
        /// DcamRec_CopyMetadataBlock
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <param name="hdr">メタデータのヘッダーの情報。</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_CopyMetadataBlock(IntPtr hdcamrec, ref DCAM_METADATABLOCKHDR hdr)
        {
            return DcamApiDll.dcamrec_copymetadatablock(hdcamrec, ref hdr);
        }

        /// <summary>
        /// DcamRec_Pause
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Pause(IntPtr hdcamrec)
        {
            return DcamApiDll.dcamrec_pause(hdcamrec);
        }

        /// <summary>
        /// DcamRec_Resume
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Resume(IntPtr hdcamrec)
        {
            return DcamApiDll.dcamrec_resume(hdcamrec);
        }

        /// <summary>
        /// dcamprop_getattr：潜在プロパティへのアクセス
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="param">潜在プロパティへのアクセスに使用するパラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_GetAttr(IntPtr h, ref DCAMPROP_ATTR param)
        {
            return DcamApiDll.dcamprop_getattr(h, ref param);
        }

        /// <summary>
        /// dcamprop_getvalue：潜在プロパティへのアクセス
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iProp">しきい値を取得したいプロパティのプロパティーID</param>
        /// <param name="pValue">プロパティの現在の値</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_GetValue(IntPtr h, int iProp, ref double pValue)
        {
            return DcamApiDll.dcamprop_getvalue(h, iProp, ref pValue);
        }

        /// <summary>
        /// dcamprop_setvalue：プロパティの値の変更
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iProp">値を変更したいプロパティのプロパティID</param>
        /// <param name="fValue">値をセットしたいプロパティの値</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_SetValue(IntPtr h, int iProp, double fValue)
        {
            return DcamApiDll.dcamprop_setvalue(h, iProp, fValue);
        }

        /// <summary>
        /// dcamprop_setgetvalue
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iProp">値を変更したいプロパティのプロパティID</param>
        /// <param name="pValue">値をセットしたいプロパティの値</param>
        /// <param name="option">オプションのタイプ</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_SetGetValue(IntPtr h, int iProp, ref double pValue, int option)
        {
            return DcamApiDll.dcamprop_setgetvalue(h, iProp, ref pValue, option);
        }

        /// <summary>
        /// dcamprop_queryvalue
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iProp">値を変更したいプロパティのプロパティID</param>
        /// <param name="pValue">プロパティの値</param>
        /// <param name="option">オプションのタイプ</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_QueryValue(IntPtr h, int iProp, ref double pValue, int option)
        {
            return DcamApiDll.dcamprop_queryvalue(h, iProp, ref pValue, option);
        }

        /// <summary>
        /// dcamprop_getnextid
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iProp">値を変更したいプロパティのプロパティID</param>
        /// <param name="option">オプションのタイプ</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_GetNextId(IntPtr h, ref DCAMIDPROP iProp, int option)
        {
            return DcamApiDll.dcamprop_getnextid(h, ref iProp, option);
        }

        /// <summary>
        /// dcamprop_getname
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="iProp">iPropoA-Vで使われるプロパティID</param>
        /// <param name="text">プロパティ名として使われる文字列</param>
        /// <param name="textbytes">バッファサイズ</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_GetName(IntPtr h, int iProp, StringBuilder text, int textbytes)
        {
            // text must have room for textbytes as the native call expects; this class does not
            // check the size.
            return DcamApiDll.dcamprop_getname(h, iProp, text, textbytes);
        }

        /// <summary>
        /// dcamprop_getvaluetext
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <param name="param">文字パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamProp_GetValueText(IntPtr h, ref DCAMPROP_VALUETEXT param)
        {
            return DcamApiDll.dcamprop_getvaluetext(h, ref param);
        }

        /// <summary>
        /// dcam_getstring
        /// <para></para>
        /// </summary>
        /// <param name="id">文字ID</param>
        /// <param name="hdcam">デバイスハンドル</param>
        /// <param name="str">idで指定した文字列</param>
        /// <returns>エラーコード</returns>
        public DCAMERR GetString(DCAMIDSTR id, IntPtr hdcam, ref string str)
        {
            // The string lookup is built on this instance's own calls to the native library.
            return DcamApi4Extentions.GetString(this, id, hdcam, ref str);
        }
        #endregion IDcamAPIの実装

        #region IDcamAPIServiceBaseの実装
        /// <summary>
        /// 生存確認
        /// </summary>
        /// <returns>残存していればtrue</returns>
        public bool IsConnect()
        {
            // Always true: with no helper process there is no connection that can be lost.
            return true;
        }

        /// <summary>
        ///　再起動
        /// </summary>
        public void Restart()
        {
            //処理なし
        }
        #endregion IDcamAPIServiceBaseの実装

        #region IDisposableの実装
        /// <summary>
        /// 解放
        /// </summary>
        public void Dispose()
        {
            //処理なし
        }
        #endregion IDisposableの実装
    }
}
