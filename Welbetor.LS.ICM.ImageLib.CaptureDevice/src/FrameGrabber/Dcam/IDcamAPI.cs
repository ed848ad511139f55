/*
 * Declares the DCAM-API calls as WCF service contracts. A base contract mirrors the DCAM functions
 * and returns DCAMERR codes. One extension adds a connection check and restart for in-process use;
 * another adds keep-alive and shared-memory open and close for the service. Because all of these
 * share the same signatures, a caller can reach the API either directly or in another process.
 */
using System;
using System.ServiceModel;
using System.Text;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// DCAM-API の関数(このプロセスで呼ぶ DcamAPILib、FrameGrabber.exe で呼ぶ DcamAPIService とその窓口 DcamAPIIPC が実装する)
    /// </summary>
    [ServiceContract]
    public interface IDcamAPIServiceBase
    {
#pragma warning disable 1591
        /// <summary>
        /// Structures passed by ref carry a size field that the caller fills, as GetString and
        /// DcamWaitHandler do, and the API writes its results back into the same structure.
        /// </summary>
        [OperationContract] DCAMERR DcamAPI_Init(ref DCAMAPI_INIT param);
        [OperationContract] DCAMERR DcamAPI_Uninit();
        /// <summary>
        /// The device handle comes back inside the structure, and that value is the h argument for
        /// the Dev, Buf, Cap and Prop calls.
        /// </summary>
        [OperationContract] DCAMERR DcamDev_Open(ref DCAMDEV_OPEN param);
        [OperationContract] DCAMERR DcamDev_Close(IntPtr h);
        [OperationContract] DCAMERR DcamDev_GetString(IntPtr h, ref DCAMDEV_STRING param);
        [OperationContract] DCAMERR DcamDev_ShowPanel(IntPtr h, int iKind);
        [OperationContract] DCAMERR DcamDev_GetCapability(IntPtr h, ref DCAMDEV_CAPABILITY param);
        [OperationContract] DCAMERR DcamBuf_Alloc(IntPtr h, int framecount);
        [OperationContract] DCAMERR DcamBuf_Release(IntPtr h, int iKind);
        /// <summary>
        /// Frame structures carry a raw buffer address, which only refers to memory in the process
        /// where the call actually runs.
        /// </summary>
        [OperationContract] DCAMERR DcamBuf_LockFrame(IntPtr h, ref DCAMBUF_FRAME pFrame);
        [OperationContract] DCAMERR DcamBuf_Attach(IntPtr h, ref DCAMBUF_ATTACH param);
        [OperationContract] DCAMERR DcamBuf_CopyFrame(IntPtr h, ref DCAMBUF_FRAME pFrame);
        [OperationContract] DCAMERR DcamBuf_CopyMetadata(IntPtr h, ref DCAM_METADATAHDR hdr);
        [OperationContract] DCAMERR DcamCap_Start(IntPtr h, int mode);
        [OperationContract] DCAMERR DcamCap_Stop(IntPtr h);
        [OperationContract] DCAMERR DcamCap_Status(IntPtr h, ref DCAMCAP_STATUS pStatus);
        [OperationContract] DCAMERR DcamCap_TransferInfo(IntPtr h, ref DCAMCAP_TRANSFERINFO param);
        /// <summary>
        /// iKind selects the trigger kind passed to the API.
        /// </summary>
        [OperationContract] DCAMERR DcamCap_Firetrigger(IntPtr h, int iKind);
        [OperationContract] DCAMERR DcamCap_Record(IntPtr h, IntPtr hdcamrec);
        /// <summary>
        /// The wait handle returned in the structure is the hWait used by Start, Abort and Close;
        /// DcamWaitHandler calls these four in that pattern.
        /// </summary>
        [OperationContract] DCAMERR DcamWait_Open(ref DCAMWAIT_OPEN param);
        [OperationContract] DCAMERR DcamWait_Close(IntPtr hWait);
        [OperationContract] DCAMERR DcamWait_Start(IntPtr hWait, ref DCAMWAIT_START param);
        [OperationContract] DCAMERR DcamWait_Abort(IntPtr hWait);
        /// <summary>
        /// The Rec functions work on the recording handle returned here, not on a device handle.
        /// </summary>
        [OperationContract] DCAMERR DcamRec_OpenA(ref DCAMREC_OPEN param);
        [OperationContract] DCAMERR DcamRec_Status(IntPtr hdcamrec, ref DCAMREC_STATUS param);
        [OperationContract] DCAMERR DcamRec_Close(IntPtr hdcamrec);
        [OperationContract] DCAMERR DcamRec_LockFrame(IntPtr hdcamrec, ref DCAMREC_FRAME pFrame);
        [OperationContract] DCAMERR DcamRec_CopyFrame(IntPtr hdcamrec, ref DCAMREC_FRAME pFrame);
        [OperationContract] DCAMERR DcamRec_WriteMetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr);
        [OperationContract] DCAMERR DcamRec_LockMetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr);
        [OperationContract] DCAMERR DcamRec_CopyMetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr);
        [OperationContract] DCAMERR DcamRec_LockMetadataBlock(IntPtr hdcamrec, ref DCAM_METADATABLOCKHDR hdr);
        [OperationContract] DCAMERR DcamRec_CopyMetadataBlock(IntPtr hdcamrec, ref DCAM_METADATABLOCKHDR hdr);
        [OperationContract] DCAMERR DcamRec_Pause(IntPtr hdcamrec);
        [OperationContract] DCAMERR DcamRec_Resume(IntPtr hdcamrec);
        [OperationContract] DCAMERR DcamProp_GetAttr(IntPtr h, ref DCAMPROP_ATTR param);
        /// <summary>
        /// Property ids are passed as int, except in GetNextId, which takes a DCAMIDPROP by ref so
        /// repeated calls can walk through the ids.
        /// </summary>
        [OperationContract] DCAMERR DcamProp_GetValue(IntPtr h, int iProp, ref double pValue);
        [OperationContract] DCAMERR DcamProp_SetValue(IntPtr h, int iProp, double fValue);
        [OperationContract] DCAMERR DcamProp_SetGetValue(IntPtr h, int iProp, ref double pValue, int option);
        [OperationContract] DCAMERR DcamProp_QueryValue(IntPtr h, int iProp, ref double pValue, int option);
        [OperationContract] DCAMERR DcamProp_GetNextId(IntPtr h, ref DCAMIDPROP iProp, int option);
        /// <summary>
        /// The caller supplies the StringBuilder and its capacity in textbytes.
        /// </summary>
        [OperationContract] DCAMERR DcamProp_GetName(IntPtr h, int iProp, StringBuilder text, int textbytes);
        [OperationContract] DCAMERR DcamProp_GetValueText(IntPtr h, ref DCAMPROP_VALUETEXT param);
        /// <summary>
        /// Not a DCAM function: it has the parameters of DcamApi4Extentions.GetString without the
        /// api argument and returns the text as a managed string, so no text pointer crosses the
        /// contract.
        /// </summary>
        [OperationContract] DCAMERR GetString(DCAMIDSTR id, IntPtr hdcam, ref string str);
#pragma warning restore 1591
    }

    /// <summary>
    /// DcamSdk が使う DCAM-API(接続の確認と再起動を含む)
    /// </summary>
    public interface IDcamAPI : IDcamAPIServiceBase
    {
        /// <summary>DCAM-API を使える状態か</summary>
        bool IsConnect();

        /// <summary>DCAM-API を使える状態に戻す</summary>
        void Restart();
    }

    /// <summary>
    /// FrameGrabber.exe が公開する DCAM-API のサービス(画像は共有メモリで渡す)
    /// </summary>
    [ServiceContract]
    public interface IDcamAPIService : IDcamAPIServiceBase
    {
        /// <summary>生存確認</summary>
        [OperationContract] bool KeepAlive();

        /// <summary>呼び出し元が作った共有メモリを開く</summary>
        [OperationContract] bool OpenBuffer(string name);

        /// <summary>共有メモリを閉じる</summary>
        [OperationContract] void CloseBuffer();
    }
}
