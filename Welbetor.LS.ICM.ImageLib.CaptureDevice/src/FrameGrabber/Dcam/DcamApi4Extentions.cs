/*
 * Extension helpers for DCAM-API values. They test the sign of DCAMERR, convert between trigger
 * mode and TRIGGERSOURCE and between data type and pixel type, and read a device string by letting
 * the API fill an unmanaged text buffer that is then copied into a managed string.
 */
using System;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// DCAM-API の値の判定・変換と、文字列の取得
    /// </summary>
    public static class DcamApi4Extentions
    {
        /// <summary>文字列を受け取るバッファの大きさ</summary>
        private const int TEXT_BYTES = 256;

        /// <summary>成功か(0 以上)</summary>
        public static bool Success(this DCAMERR err)
        {
            // Zero and every positive code count as success, and any negative code fails. Failed
            // is the exact complement.
            return (int)err >= 0;
        }

        /// <summary>失敗か(負の値)</summary>
        public static bool Failed(this DCAMERR err)
        {
            return (int)err < 0;
        }

        /// <summary>トリガモードを TRIGGERSOURCE プロパティの値にする</summary>
        public static DCAMPROP.TRIGGERSOURCE Convert(this DCAM_TRIGMODE mode)
        {
            // Every mode other than INTERNAL becomes SOFTWARE, including UNKNOWN. A round trip is
            // therefore not exact: UNKNOWN goes to SOFTWARE and then to DCAM_TRIGMODE_SOFTWARE.
            return mode == DCAM_TRIGMODE.DCAM_TRIGMODE_INTERNAL ? DCAMPROP.TRIGGERSOURCE.INTERNAL : DCAMPROP.TRIGGERSOURCE.SOFTWARE;
        }

        /// <summary>TRIGGERSOURCE プロパティの値をトリガモードにする</summary>
        public static DCAM_TRIGMODE Convert(this DCAMPROP.TRIGGERSOURCE source)
        {
            // Only INTERNAL and SOFTWARE map back; any other source gives DCAM_TRIGMODE_UNKNOWN.
            switch (source)
            {
                case DCAMPROP.TRIGGERSOURCE.INTERNAL:
                    return DCAM_TRIGMODE.DCAM_TRIGMODE_INTERNAL;
                case DCAMPROP.TRIGGERSOURCE.SOFTWARE:
                    return DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE;
                default:
                    return DCAM_TRIGMODE.DCAM_TRIGMODE_UNKNOWN;
            }
        }

        /// <summary>データ型を画素の型にする</summary>
        public static DCAM_PIXELTYPE Convert(this DCAM_DATATYPE type)
        {
            // Only unsigned 8-bit and 16-bit types map; anything else gives NONE, and NONE
            // converts back to DCAM_DATATYPE_NONE.
            switch (type)
            {
                case DCAM_DATATYPE.DCAM_DATATYPE_UINT8:
                    return DCAM_PIXELTYPE.MONO8;
                case DCAM_DATATYPE.DCAM_DATATYPE_UINT16:
                    return DCAM_PIXELTYPE.MONO16;
                default:
                    return DCAM_PIXELTYPE.NONE;
            }
        }

        /// <summary>画素の型をデータ型にする</summary>
        public static DCAM_DATATYPE Convert(this DCAM_PIXELTYPE type)
        {
            switch (type)
            {
                case DCAM_PIXELTYPE.MONO8:
                    return DCAM_DATATYPE.DCAM_DATATYPE_UINT8;
                case DCAM_PIXELTYPE.MONO16:
                    return DCAM_DATATYPE.DCAM_DATATYPE_UINT16;
                default:
                    return DCAM_DATATYPE.DCAM_DATATYPE_NONE;
            }
        }

        /// <summary>
        /// デバイス(未オープンならデバイス番号)の文字列を取得する
        /// </summary>
        public static DCAMERR GetString(IDcamAPIServiceBase api, DCAMIDSTR id, IntPtr hdcam, ref string str)
        {
            // A fresh buffer is allocated on each call and freed in finally, even if the API call
            // throws.
            IntPtr text = Marshal.AllocHGlobal(TEXT_BYTES);
            try
            {
                // size tells the API which structure layout it receives, and textbytes tells it
                // the 256-byte capacity of text.
                var param = new DCAMDEV_STRING()
                {
                    size = Marshal.SizeOf(typeof(DCAMDEV_STRING)),
                    iString = (int)id,
                    text = text,
                    textbytes = TEXT_BYTES,
                };
                DCAMERR result = api.DcamDev_GetString(hdcam, ref param);
                // On failure str is left as the caller passed it, so the returned code is the only
                // sign that nothing was read.
                if (result.Success())
                {
                    // Reads ANSI characters up to the first null terminator in the buffer.
                    str = Marshal.PtrToStringAnsi(text);
                }
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(text);
            }
        }
    }
}
