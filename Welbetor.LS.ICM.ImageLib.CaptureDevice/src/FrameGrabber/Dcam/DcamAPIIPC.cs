using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Util.IPC;
using Welbetor.LS.ICM.Util.Service;
using Welbetor.LS.ICM.WindowsAPI;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// Dcam操作クラスの名前付きパイプ通信版
    /// </summary>
    public class DcamAPIIPC : IDcamAPI, IDcamAPIServiceBase, IDisposable
    {
        //プロセス
        private Process process;
        //プロキシマネジャ
        private ServeceProxyManager<IDcamAPIService> manager;
        //共有メモリ名
        private string shareMemoryName;
        //共有メモリ
        private MemoryMappedFile mmf;
        //共有メモリビュー
        private MemoryMappedViewAccessor view;
        //共有メモリポインタ
        private IntPtr sharePointer;

        //初期化に成功したか
        private bool? isSuccessDcamAPI_Init = null;
        //カメラ数
        private int? cameraCount = null;

        #region コンストラクタ・デストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="maxImageByte">最大画像バイト数</param>
        public DcamAPIIPC(int maxImageByte)
        {
            //起動
            StartServer();
            //バッファ作成
            CreateBuffer(maxImageByte);
            //バッファ共有
            DcamAPI.OpenBuffer(shareMemoryName);
        }
        #endregion コンストラクタ・デストラクタ

        #region 拡張プロパティ
        /// <summary>
        /// サービスプロキシ
        /// </summary>
        private IDcamAPIService DcamAPI
        {
            // Every call through this property goes to the helper process over the pipe; if
            // StartServer failed to launch the helper, manager stays null and any access here
            // throws a NullReferenceException.
            get
            {
                // The proxy is fetched from the manager on each access, so a Restart that replaces
                // the manager is picked up without changing the callers.
                return this.manager.ServiceProxy;
            }
        }
        #endregion 拡張プロパティ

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
            // The ref structure travels to the helper and back, so param holds the values the
            // helper's driver wrote, including iDeviceCount.
            var result = DcamAPI.DcamAPI_Init(ref param);
            // The outcome is recorded so that IsConnect can report false when initialisation
            // failed, even while the helper still answers KeepAlive.
            this.isSuccessDcamAPI_Init = result.Success();
            if (this.isSuccessDcamAPI_Init.Value == true)
            {
                // The camera count is recorded only on success; after a failed init it stays null,
                // and IsConnect then relies on the init flag alone.
                this.cameraCount = param.iDeviceCount;
            }
            return result;
        }

        /// <summary>
        /// dcamapi_uninit：ライブラリの終了処理
        /// <para></para>
        /// </summary>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamAPI_Uninit()
        {
            return DcamAPI.DcamAPI_Uninit();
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
            return DcamAPI.DcamDev_Open(ref param);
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
            return DcamAPI.DcamDev_Close(h);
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
            return DcamAPI.DcamDev_GetString(h, ref param);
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
            return DcamAPI.DcamDev_ShowPanel(h, iKind);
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
            return DcamAPI.DcamDev_GetCapability(h, ref param);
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
            return DcamAPI.DcamBuf_Alloc(h, framecount);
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
            return DcamAPI.DcamBuf_Release(h, iKind);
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
            // The caller's buffer address is kept before the call, because the helper sets
            // pFrame.buf to its own view of shared memory and that address is meaningless in this
            // process.
            var buf = pFrame.buf;
            // In the helper the driver writes the frame into the shared memory block that this
            // object created in CreateBuffer.
            var ret = DcamAPI.DcamBuf_LockFrame(h, ref pFrame);

            //画像受信成功時のみ
            if (ret.Success() == true)
            {
                //バッファコピー
                WinAPI.memmove(buf, this.sharePointer,
                    (uint)(pFrame.rowbytes * pFrame.height));
            }
            // The caller's pointer is written back even when the call fails, so the caller never
            // receives the helper's address.
            pFrame.buf = buf;

            // On success the caller's buffer holds rowbytes * height bytes copied from shared
            // memory; for example 2048 bytes per row by 2048 rows gives 4194304 bytes, and the
            // block made from maxImageByte must be at least that large.
            return ret;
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
            return DcamAPI.DcamBuf_Attach(h, ref param);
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
            // The caller's buffer address is kept for the same reason as in DcamBuf_LockFrame: the
            // helper replaces pFrame.buf with its own pointer to shared memory.
            var buf = pFrame.buf;
            // The helper copies the frame into shared memory, and this side then moves it into the
            // caller's buffer.
            var ret = DcamAPI.DcamBuf_CopyFrame(h, ref pFrame);

            //画像受信成功時のみ
            if (ret.Success() == true)
            {
                //バッファコピー
                WinAPI.memmove(buf, this.sharePointer,
                    (uint)(pFrame.rowbytes * pFrame.height));
            }
            // The caller's pointer is restored whether or not the copy succeeded.
            pFrame.buf = buf;

            // The copy size is rowbytes * height as computed from the returned structure; the size
            // is not checked against the shared block before copying.
            return ret;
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
            return DcamAPI.DcamBuf_CopyMetadata(h, ref hdr);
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
            return DcamAPI.DcamCap_Start(h, mode);
        }

        /// <summary>
        /// dcamcap_stop：キャプチャーの停止
        /// <para></para>
        /// </summary>
        /// <param name="h">デバイスハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamCap_Stop(IntPtr h)
        {
            return DcamAPI.DcamCap_Stop(h);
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
            return DcamAPI.DcamCap_Status(h, ref pStatus);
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
            return DcamAPI.DcamCap_TransferInfo(h, ref param);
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
            return DcamAPI.DcamCap_Firetrigger(h, iKind);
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
            return DcamAPI.DcamCap_Record(h, hdcamrec);
        }

        /// <summary>
        /// DcamWait_Open
        /// <para></para>
        /// </summary>
        /// <param name="param">パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Open(ref DCAMWAIT_OPEN param)
        {
            return DcamAPI.DcamWait_Open(ref param);
        }

        /// <summary>
        /// DcamWait_Close
        /// <para></para>
        /// </summary>
        /// <param name="hWait">ウェイトハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Close(IntPtr hWait)
        {
            return DcamAPI.DcamWait_Close(hWait);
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
            return DcamAPI.DcamWait_Start(hWait, ref param);
        }

        /// <summary>
        /// DcamWait_Abort
        /// <para></para>
        /// </summary>
        /// <param name="hWait">ウェイトハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamWait_Abort(IntPtr hWait)
        {
            return DcamAPI.DcamWait_Abort(hWait);
        }

        /// <summary>
        /// DcamRec_OpenA
        /// <para></para>
        /// </summary>
        /// <param name="param">パラメータ構造体</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_OpenA(ref DCAMREC_OPEN param)
        {
            return DcamAPI.DcamRec_OpenA(ref param);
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
            return DcamAPI.DcamRec_Status(hdcamrec, ref param);
        }

        /// <summary>
        /// DcamRec_Close
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Close(IntPtr hdcamrec)
        {
            return DcamAPI.DcamRec_Close(hdcamrec);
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
            // Unlike DcamBuf_LockFrame, this call gets no shared-memory handling, so any pointer
            // the helper returns in pFrame belongs to the helper's address space.
            return DcamAPI.DcamRec_LockFrame(hdcamrec, ref pFrame);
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
            // Likewise passed through unchanged, without copying from shared memory.
            return DcamAPI.DcamRec_CopyFrame(hdcamrec, ref pFrame);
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
            return DcamAPI.DcamRec_WriteMetadata(hdcamrec, ref hdr);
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
            return DcamAPI.DcamRec_LockMetadata(hdcamrec, ref hdr);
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
            return DcamAPI.DcamRec_CopyMetadata(hdcamrec, ref hdr);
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
            return DcamAPI.DcamRec_LockMetadataBlock(hdcamrec, ref hdr);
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
            return DcamAPI.DcamRec_CopyMetadataBlock(hdcamrec, ref hdr);
        }

        /// <summary>
        /// DcamRec_Pause
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Pause(IntPtr hdcamrec)
        {
            return DcamAPI.DcamRec_Pause(hdcamrec);
        }

        /// <summary>
        /// DcamRec_Resume
        /// <para></para>
        /// </summary>
        /// <param name="hdcamrec">レコードハンドル</param>
        /// <returns>エラーコード</returns>
        public DCAMERR DcamRec_Resume(IntPtr hdcamrec)
        {
            return DcamAPI.DcamRec_Resume(hdcamrec);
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
            return DcamAPI.DcamProp_GetAttr(h, ref param);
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
            return DcamAPI.DcamProp_GetValue(h, iProp, ref pValue);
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
            return DcamAPI.DcamProp_SetValue(h, iProp, fValue);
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
            return DcamAPI.DcamProp_SetGetValue(h, iProp, ref pValue, option);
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
            return DcamAPI.DcamProp_QueryValue(h, iProp, ref pValue, option);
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
            return DcamAPI.DcamProp_GetNextId(h, ref iProp, option);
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
            // The StringBuilder is sent across the pipe as a serialised value, so whether text the
            // helper writes into it reaches this caller depends on how the service contract
            // marshals it.
            return DcamAPI.DcamProp_GetName(h, iProp, text, textbytes);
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
            return DcamAPI.DcamProp_GetValueText(h, ref param);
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
            // The helper builds the string itself, and the result comes back through the ref
            // parameter.
            return DcamAPI.GetString(id, hdcam, ref str);
        }
        #endregion IDcamAPIの実装

        #region IDcamAPIServiceBaseの実装
        /// <summary>
        /// 生存確認
        /// </summary>
        /// <returns>残存していればtrue</returns>
        public bool IsConnect()
        {
            // Defaults to false so that any exception from the proxy, including a null manager
            // after a failed launch, is reported as not connected.
            bool ret = false;
            try
            {
                // A round trip to the helper; this is the only step here that detects a dead
                // helper process.
                ret = DcamAPI.KeepAlive();
                //初期化に成功していない場合はfalse扱い
                if (isSuccessDcamAPI_Init.HasValue == true)
                {
                    // Until DcamAPI_Init has been called the flag is null and is ignored; after a
                    // failed init the result stays false until Restart clears the flag.
                    ret = ret && isSuccessDcamAPI_Init.Value;
                }
                //カメラが見つからなかった場合はfalse扱い
                if (cameraCount.HasValue == true)
                {
                    // Zero detected cameras counts as not connected, which lets the caller trigger
                    // Restart.
                    ret = ret && (cameraCount.Value > 0);
                }
            } catch
            { }

            // Exceptions are swallowed, so this method never throws.
            return ret;
        }

        /// <summary>
        ///　再起動
        /// </summary>
        public void Restart()
        {
            //サーバ終了
            DisposeServer();
            //サーバ起動
            StartServer();
            //バッファ共有
            DcamAPI.OpenBuffer(this.shareMemoryName);
        }
        #endregion IDcamAPIServiceBaseの実装

        #region ローカルメソッド
        /// <summary>
        /// サーバを開始する
        /// </summary>
        private void StartServer()
        {
            //DCAM API初期化メンバクリア
            this.isSuccessDcamAPI_Init = null;
            this.cameraCount = null;
            // A new pipe address on every start keeps a restarted helper from colliding with the
            // endpoint of the one that was killed.
            string address = "net.pipe://localhost/" + Guid.NewGuid().ToString();
            // The helper executable is expected in the application's startup folder.
            string appName = Path.Combine(FolderUtil.GetAppStartupFolder(), "FrameGrabber.exe");
            //プロセスの起動
            var launcher = new ProcessLauncher()
            {
                //エラーログ
                ErrorAct = new Action<Exception>((ex) =>
                {
                    // Launch errors are only logged; the constructor does not see them.
                    ProviderBase<DCAMERR>.WriteTraceLog("Error: " + ex.Message);
                })
            };
            // The helper receives the pipe address and the grabber name as its two command-line
            // arguments, separated by a space, and it runs at real-time priority.
            if (launcher.TryLaunch(appName,
                address + " " + ICaptureDevice.CameraProviderItems.GrabberName.Hamamatsu.ToString(),
                ProcessPriorityClass.RealTime) == true)
            {
                // The process is kept so that DisposeServer can kill it.
                this.process = launcher.Process;
            } else
            {
                // On launch failure no manager is created; later calls through DcamAPI then fail
                // with a null reference, and IsConnect reports false.
                return;
            }
            //接続
            this.manager = new ServeceProxyManager<IDcamAPIService>()
            {
                //クライアントのアドレス
                Address = address,
                //非同期モードで動作
                BindingMode = BindingCreator.BindingMode.Async,
                //エラーログ
                ErrorAct = new Action<Exception>((ex) =>
                {
                    // Connection errors are logged in the same way as launch errors.
                    ProviderBase<DCAMERR>.WriteTraceLog("Error: " + ex.Message);
                })
            };
            // Periodic keep-alive calls go through the provider's FunctionExecutor, so they are
            // run through the same path as the provider's other driver calls.
            this.manager.KeepAliveAct = new Action(() =>
            {
                //キープアクション
                Provider.Instance.FunctionExecutor.Invoke(() =>
                {
                    // The result is ignored; only an exception or a timeout in the manager would
                    // show a broken channel.
                    this.DcamAPI.KeepAlive();
                    return DCAMERR.SUCCESS;
                });
            });
            // Connect must come after the helper has been launched, because the helper hosts the
            // pipe endpoint at this address.
            manager.Connect();
        }

        /// <summary>
        /// サーバを破棄する
        /// </summary>
        private void DisposeServer()
        {
            // Each teardown step has its own try block, so a failure in one step still lets the
            // later steps run.
            try
            {
                // The helper is asked to release its view of shared memory before the channel is
                // cut; if it has already died, this call throws and the error is ignored.
                if (this.manager != null)
                {
                    // The shared block itself stays owned by this object and survives Restart, so
                    // the name can be reopened by the next helper.
                    DcamAPI.CloseBuffer();
                }
            } catch
            { }
            try
            {
                // AbortServiceProxy is used instead of a graceful close so that a hung helper
                // cannot block shutdown.
                if (this.manager != null)
                {
                    //サービスプロキシを強制切断
                    this.manager.AbortServiceProxy();
                    // Dispose and the null assignment run only if the abort did not throw.
                    this.manager.Dispose();
                    this.manager = null;
                }
            } catch
            { }
            try
            {
                // The using block releases the Process handle even when Kill throws.
                if (this.process != null)
                {
                    using (this.process)
                    {
                        //プロセス終了
                        if (this.process.HasExited == false)
                        {
                            // HasExited is checked first because calling Kill on a process that
                            // has already exited throws.
                            this.process.Kill();
                        }
                    }
                    // Cleared so that a second DisposeServer call, for example Dispose after
                    // Restart, does not touch a disposed Process.
                    this.process = null;
                }
            } catch
            { }
        }

        /// <summary>
        /// バッファを作成する
        /// <para>
        /// FrameGrabber<->Modelalityで共有するメモリを確保し、
        /// Modelality側で操作できるようにメモリマップを作成する。
        /// </para>
        /// </summary>
        /// <param name="size">サイズ</param>
        /// <returns>成功判定</returns>
        private bool CreateBuffer(int size)
        {
            // The return value is ignored by the constructor; a failed buffer leaves sharePointer
            // zero, and the constructor still calls OpenBuffer with the new name.
            bool ret = true;
            try
            {
                // A fresh GUID name avoids a clash with a map left behind by another instance.
                shareMemoryName = Guid.NewGuid().ToString();
                // 共有メモリを作成
                mmf = MemoryMappedFile.CreateNew(shareMemoryName, size);
                // A view with no offset or length maps the whole block, so the pointer below
                // covers all size bytes.
                view = mmf.CreateViewAccessor();
                //割り当て
                unsafe
                {
                    byte* p = default(byte*);
                    // AcquirePointer increments the handle's reference count, and each acquire
                    // must be matched by the ReleasePointer in DeleteBuffer.
                    view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                    // This pointer is the source of every memmove in the LockFrame and CopyFrame
                    // methods.
                    sharePointer = new IntPtr(p);
                }
            }
            catch
            {
                //失敗
                ret = false;

                //作成に失敗したらbMessageThreadにより
                //アプリが本体ファイルがない等のエラーが発生し、呼び元で
                //参照している配列がnullの場合があるので削除
                DeleteBuffer();
            }

            // False means the fields were reset by DeleteBuffer.
            return ret;
        }

        /// <summary>
        /// ファイルマップを確保した共有メモリ関係のリソースを開放する
        /// </summary>
        private void DeleteBuffer()
        {
            // Safe to call on a partial setup: each resource is checked for null and released on
            // its own.
            if (this.view != null)
            {
                try
                {
                    // The pointer must be released before the view is disposed, so that the
                    // handle's reference count can reach zero.
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                    // Zeroed only if the release succeeded.
                    sharePointer = IntPtr.Zero;
                }
                catch { }
                try
                {
                    // The field is nulled only after a successful Dispose, so a throwing Dispose
                    // leaves it non-null.
                    view.Dispose();
                    this.view = null;
                }
                catch { }
            }
            if (this.mmf != null)
            { 
                try
                {
                    // Disposing the map drops this process's handle; the named block lives on as
                    // long as the helper still holds an open view.
                    this.mmf.Dispose();
                    this.mmf = null;
                }
                catch { }
            }
        }
        #endregion ローカルメソッド

        #region IDisposableの実装
        /// <summary>
        /// 解放
        /// </summary>
        public void Dispose()
        {
            // The helper is shut down first so it releases its view before this side frees the
            // block it points into.
            DisposeServer();
            // The buffer is freed only here, never in Restart, because the helper that Restart
            // starts again reopens the same name.
            DeleteBuffer();
        }
        #endregion IDisposableの実装
    }
}
