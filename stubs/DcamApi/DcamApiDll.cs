// Stand-in for the Hamamatsu DCAM-API: the P/Invoke entry points of dcamapi.dll that the program's
// files call. No native library ships with it; a call fails with DllNotFoundException unless the
// vendor's driver is installed.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// dcamapi.dll の関数
    /// </summary>
    public static class DcamApiDll
    {
        private const string DLL = "dcamapi.dll";

#pragma warning disable 1591
        [DllImport(DLL)] public static extern DCAMERR dcamapi_init(ref DCAMAPI_INIT param);
        [DllImport(DLL)] public static extern DCAMERR dcamapi_uninit();
        [DllImport(DLL)] public static extern DCAMERR dcamdev_open(ref DCAMDEV_OPEN param);
        [DllImport(DLL)] public static extern DCAMERR dcamdev_close(IntPtr h);
        [DllImport(DLL)] public static extern DCAMERR dcamdev_getstring(IntPtr h, ref DCAMDEV_STRING param);
        [DllImport(DLL)] public static extern DCAMERR dcamdev_showpanel(IntPtr h, int iKind);
        [DllImport(DLL)] public static extern DCAMERR dcamdev_getcapability(IntPtr h, ref DCAMDEV_CAPABILITY param);
        [DllImport(DLL)] public static extern DCAMERR dcambuf_alloc(IntPtr h, int framecount);
        [DllImport(DLL)] public static extern DCAMERR dcambuf_release(IntPtr h, int iKind);
        [DllImport(DLL)] public static extern DCAMERR dcambuf_lockframe(IntPtr h, ref DCAMBUF_FRAME pFrame);
        [DllImport(DLL)] public static extern DCAMERR dcambuf_attach(IntPtr h, ref DCAMBUF_ATTACH param);
        [DllImport(DLL)] public static extern DCAMERR dcambuf_copyframe(IntPtr h, ref DCAMBUF_FRAME pFrame);
        [DllImport(DLL)] public static extern DCAMERR dcambuf_copymetadata(IntPtr h, ref DCAM_METADATAHDR hdr);
        [DllImport(DLL)] public static extern DCAMERR dcamcap_start(IntPtr h, int mode);
        [DllImport(DLL)] public static extern DCAMERR dcamcap_stop(IntPtr h);
        [DllImport(DLL)] public static extern DCAMERR dcamcap_status(IntPtr h, ref DCAMCAP_STATUS pStatus);
        [DllImport(DLL)] public static extern DCAMERR dcamcap_transferinfo(IntPtr h, ref DCAMCAP_TRANSFERINFO param);
        [DllImport(DLL)] public static extern DCAMERR dcamcap_firetrigger(IntPtr h, int iKind);
        [DllImport(DLL)] public static extern DCAMERR dcamcap_record(IntPtr h, IntPtr hdcamrec);
        [DllImport(DLL)] public static extern DCAMERR dcamwait_open(ref DCAMWAIT_OPEN param);
        [DllImport(DLL)] public static extern DCAMERR dcamwait_close(IntPtr hWait);
        [DllImport(DLL)] public static extern DCAMERR dcamwait_start(IntPtr hWait, ref DCAMWAIT_START param);
        [DllImport(DLL)] public static extern DCAMERR dcamwait_abort(IntPtr hWait);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_openA(ref DCAMREC_OPEN param);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_status(IntPtr hdcamrec, ref DCAMREC_STATUS param);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_close(IntPtr hdcamrec);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_lockframe(IntPtr hdcamrec, ref DCAMREC_FRAME pFrame);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_copyframe(IntPtr hdcamrec, ref DCAMREC_FRAME pFrame);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_writemetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_lockmetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_copymetadata(IntPtr hdcamrec, ref DCAM_METADATAHDR hdr);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_lockmetadatablock(IntPtr hdcamrec, ref DCAM_METADATABLOCKHDR hdr);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_copymetadatablock(IntPtr hdcamrec, ref DCAM_METADATABLOCKHDR hdr);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_pause(IntPtr hdcamrec);
        [DllImport(DLL)] public static extern DCAMERR dcamrec_resume(IntPtr hdcamrec);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_getattr(IntPtr h, ref DCAMPROP_ATTR param);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_getvalue(IntPtr h, int iProp, ref double pValue);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_setvalue(IntPtr h, int iProp, double fValue);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_setgetvalue(IntPtr h, int iProp, ref double pValue, int option);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_queryvalue(IntPtr h, int iProp, ref double pValue, int option);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_getnextid(IntPtr h, ref DCAMIDPROP iProp, int option);
        [DllImport(DLL, CharSet = CharSet.Ansi)] public static extern DCAMERR dcamprop_getname(IntPtr h, int iProp, StringBuilder text, int textbytes);
        [DllImport(DLL)] public static extern DCAMERR dcamprop_getvaluetext(IntPtr h, ref DCAMPROP_VALUETEXT param);
#pragma warning restore 1591
    }
}
