// Stand-in for the Hamamatsu DCAM-API: the structures and constants that the program's files use.
// The numbers are this stand-in's own; the vendor's header holds the values its driver expects.
using System;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
#pragma warning disable 1591
    /// <summary>DCAM の戻り値(負の値が失敗)</summary>
    public enum DCAMERR : int
    {
        NONE = 0,
        SUCCESS = 1,
        BUSY = -1,
        NOTREADY = -2,
        NOTSTABLE = -3,
        UNSTABLE = -4,
        ABORT = -5,
        TIMEOUT = -6,
        LOSTFRAME = -7,
        MISSINGFRAME_TROUBLE = -8,
        INVALIDHANDLE = -9,
        INVALIDPARAM = -10,
        NOCAMERA = -11,
        NOTSUPPORT = -12,
    }

    /// <summary>プロパティ ID</summary>
    public enum DCAMIDPROP : int
    {
        EXPOSURETIME = 1,
        TRIGGERSOURCE,
        BINNING,
        SUBARRAYMODE,
        SUBARRAYHPOS,
        SUBARRAYVPOS,
        SUBARRAYHSIZE,
        SUBARRAYVSIZE,
        READOUTSPEED,
        IMAGE_PIXELTYPE,
        IMAGE_WIDTH,
        IMAGE_HEIGHT,
        IMAGE_ROWBYTES,
        BUFFER_PIXELTYPE,
        TIMING_READOUTTIME,
        SENSORTEMPERATURE,
        SENSORTEMPERATURETARGET,
        SENSORCOOLERSTATUS,
    }

    /// <summary>プロパティ値</summary>
    public static class DCAMPROP
    {
        public enum TRIGGERSOURCE : int
        {
            INTERNAL = 1,
            EXTERNAL = 2,
            SOFTWARE = 3,
        }

        public enum MODE : int
        {
            OFF = 1,
            ON = 2,
        }

        public enum SENSORCOOLERSTATUS : int
        {
            NONE = 0,
            OFF = 1,
            READY = 2,
            BUSY = 3,
            ALWAYS = 4,
            WARNING = 5,
        }
    }

    /// <summary>画素の型</summary>
    public enum DCAM_PIXELTYPE : int
    {
        NONE = 0,
        MONO8 = 1,
        MONO16 = 2,
    }

    /// <summary>文字列 ID</summary>
    public enum DCAMIDSTR : int
    {
        BUS = 1,
        CAMERAID,
        VENDOR,
        MODEL,
    }

    /// <summary>キャプチャの状態</summary>
    public enum DCAMCAP_STATUS : int
    {
        ERROR = 0,
        BUSY = 1,
        READY = 2,
        STABLE = 3,
        UNSTABLE = 4,
    }

    /// <summary>キャプチャの開始方法</summary>
    public enum DCAMCAP_START : int
    {
        SEQUENCE = -1,
        SNAP = 0,
    }

    /// <summary>トリガモード(旧 API の名前)</summary>
    public enum DCAM_TRIGMODE : int
    {
        DCAM_TRIGMODE_UNKNOWN = 0,
        DCAM_TRIGMODE_INTERNAL = 1,
        DCAM_TRIGMODE_SOFTWARE = 2,
    }

    /// <summary>データ型(旧 API の名前)</summary>
    public enum DCAM_DATATYPE : int
    {
        DCAM_DATATYPE_NONE = 0,
        DCAM_DATATYPE_UINT8 = 1,
        DCAM_DATATYPE_UINT16 = 2,
    }

    /// <summary>画像サイズ</summary>
    [Serializable]
    public struct DCAM_SIZE
    {
        public int cx;
        public int cy;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMAPI_INIT
    {
        public int size;
        public int iDeviceCount;

        /// <summary>
        /// This layout holds only size and iDeviceCount, so size becomes 8; the vendor's
        /// DCAMAPI_INIT also carries a reserved word, the init options and a GUID pointer.
        /// </summary>
        public DCAMAPI_INIT(int dummy)
        {
            iDeviceCount = 0;
            size = Marshal.SizeOf(typeof(DCAMAPI_INIT));
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMDEV_OPEN
    {
        public int size;
        public int index;
        public IntPtr hdcam;

        public DCAMDEV_OPEN(int index)
        {
            this.index = index;
            hdcam = IntPtr.Zero;
            size = Marshal.SizeOf(typeof(DCAMDEV_OPEN));
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMDEV_STRING
    {
        public int size;
        public int iString;
        public IntPtr text;
        public int textbytes;
    }

    /// <summary>
    /// Here only size is declared; the vendor's capability structure has further fields. The same
    /// holds for the attach, recorder, metadata and value-text structures below.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMDEV_CAPABILITY
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMBUF_FRAME
    {
        public int size;
        public int iFrame;
        public IntPtr buf;
        public int rowbytes;
        public int width;
        public int height;

        /// <summary>
        /// The vendor's DCAMBUF_FRAME has iKind and option ahead of iFrame and more fields after
        /// height, so this layout's offsets differ from the driver's.
        /// </summary>
        public DCAMBUF_FRAME(int iFrame)
        {
            this.iFrame = iFrame;
            buf = IntPtr.Zero;
            rowbytes = width = height = 0;
            size = Marshal.SizeOf(typeof(DCAMBUF_FRAME));
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMBUF_ATTACH
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMCAP_TRANSFERINFO
    {
        public int size;
        public int nNewestFrameIndex;
        public int nFrameCount;

        /// <summary>
        /// The vendor's DCAMCAP_TRANSFERINFO has an iKind field between size and nNewestFrameIndex,
        /// which this layout lacks.
        /// </summary>
        public DCAMCAP_TRANSFERINFO(int dummy)
        {
            nNewestFrameIndex = -1;
            nFrameCount = 0;
            size = Marshal.SizeOf(typeof(DCAMCAP_TRANSFERINFO));
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMWAIT_OPEN
    {
        public int size;
        public int supportevent;
        public IntPtr hwait;
        public IntPtr hdcam;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMWAIT_START
    {
        public int size;
        public int eventhappened;
        public int eventmask;
        public int timeout;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMREC_OPEN
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMREC_STATUS
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMREC_FRAME
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAM_METADATAHDR
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAM_METADATABLOCKHDR
    {
        public int size;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMPROP_ATTR
    {
        public int size;
        public int iProp;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct DCAMPROP_VALUETEXT
    {
        public int size;
    }
#pragma warning restore 1591
}
