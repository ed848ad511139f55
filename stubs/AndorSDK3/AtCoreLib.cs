// Stand-in for the Andor SDK3 (atcore.dll): the constants and P/Invoke entry points that the
// program's AtCoreService calls. No native library ships with it; a call fails with
// DllNotFoundException unless the vendor's SDK is installed.
using System;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.NativeDLLWrapper
{
#pragma warning disable 1591
    /// <summary>
    /// atcore.dll の関数(機能は名前の文字列で指定する)
    /// </summary>
    public static class AtCoreLib
    {
        private const string DLL = "atcore.dll";

        /// <summary>成功</summary>
        public const int AT_SUCCESS = 0;

        /// <summary>ライブラリ全体(カメラを開く前)のハンドル</summary>
        public const int AT_HANDLE_SYSTEM = 1;

        [DllImport(DLL)] public static extern int AT_InitialiseLibrary();
        [DllImport(DLL)] public static extern int AT_FinaliseLibrary();
        [DllImport(DLL)] public static extern int AT_Open(int cameraIndex, out int handle);
        [DllImport(DLL)] public static extern int AT_Close(int handle);
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern int AT_GetInt(int handle, string feature, out long value);
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern int AT_SetInt(int handle, string feature, long value);
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern int AT_SetFloat(int handle, string feature, double value);
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern int AT_SetEnumString(int handle, string feature, string value);
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern int AT_Command(int handle, string feature);
        [DllImport(DLL)] public static extern int AT_QueueBuffer(int handle, IntPtr buffer, int bufferSize);
        [DllImport(DLL)] public static extern int AT_WaitBuffer(int handle, out IntPtr buffer, out int bufferSize, uint timeout_ms);
        [DllImport(DLL)] public static extern int AT_Flush(int handle);
    }
#pragma warning restore 1591
}
