// Stand-in for the IPM frame grabber SDK (IPM_Win55.dll): the structures, callback codes and
// P/Invoke entry points that the program's files call. No native library ships with it; a call
// fails with DllNotFoundException unless the board's driver is installed. The numbers are this
// stand-in's own.
using System;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.IPM_Win55
{
#pragma warning disable 1591
    /// <summary>
    /// IPM ボードの関数と型
    /// </summary>
    public class IPM_Win55
    {
        /// <summary>ボード 1 枚の情報</summary>
        public struct BoardIndex
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string boardName;
            public int nBoardID;
        }

        /// <summary>接続されているボードの情報</summary>
        public struct BoardInfo
        {
            public int nBoardNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public BoardIndex[] index;
        }

        /// <summary>フレームの情報</summary>
        public struct IPMFRAMEINFO
        {
            public uint XSIZE;
            public uint YSIZE;
            public uint PIXBIT;
        }

        /// <summary>コールバックのイベント</summary>
        public static class CallBack
        {
            /// <summary>1 フレーム受信</summary>
            public const uint RECV = 0x2;
            /// <summary>取り込み終了</summary>
            public const uint END = 0x4;
        }

        /// <summary>コールバックの型</summary>
        public class CameraFunction
        {
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void CallBackDelegate(uint ulEvent);
        }

        /// <summary>IPM_Win55.dll の関数</summary>
        public static class IPM_Win55Wrapper
        {
            private const string DLL = "IPM_Win55.dll";

            [DllImport(DLL)] public static extern int IpmGetBordInfo(ref BoardInfo info);
            [DllImport(DLL, CharSet = CharSet.Ansi)] public static extern int IpmOpen(string boardName, int nBoardID, int channel);
            [DllImport(DLL)] public static extern int IpmClose(int hDevice, int channel);
            [DllImport(DLL)] public static extern int IpmGet55Ver(int hDevice, ref uint arch, ref uint verFrm, ref uint verDll, ref uint verDrv);
            [DllImport(DLL, CharSet = CharSet.Ansi)] public static extern int IpmSelectFile(int hDevice, int channel, string fileName, int option);
            [DllImport(DLL)] public static extern int IpmSetBuffer(int hDevice);
            [DllImport(DLL)] public static extern int IpmSetInfo(int hDevice, int channel);
            [DllImport(DLL)] public static extern int IpmSetLineInt(int hDevice, int channel, int line);
            [DllImport(DLL)] public static extern int IpmRegistCallback(int hDevice, int channel, uint eventMask, CameraFunction.CallBackDelegate callback);
            [DllImport(DLL)] public static extern int IpmSetTrigger(int hDevice, int channel, uint expCycle, uint exposure, int level, int enable);
            [DllImport(DLL)] public static extern int IpmGetFrameInfo(int hDevice, int channel, ref IPMFRAMEINFO info);
            [DllImport(DLL)] public static extern int IpmChangeFrameInfo(int hDevice, int channel, uint reductionRatio);
            [DllImport(DLL)] public static extern int IpmGrabStart(int hDevice, int channel, int count);
            [DllImport(DLL)] public static extern int IpmGrabStop(int hDevice, int channel);
            [DllImport(DLL)] public static extern int IpmSetGrabTimeOut(int hDevice, int channel, int timeOut_ms);
            [DllImport(DLL)] public static extern int IpmGetBufferPointer(int hDevice, int channel, ref IntPtr buffer);
        }
    }
#pragma warning restore 1591
}
