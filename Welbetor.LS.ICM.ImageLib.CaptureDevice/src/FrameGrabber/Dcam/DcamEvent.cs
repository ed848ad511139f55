using System;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// DcamChannel が取り込みのイベントを通知する処理(引数は DCAM_EVENT の値)
    /// </summary>
    public delegate void CallBackDelegate(uint ulEvent);

    /// <summary>
    /// DCAM の取り込みイベント
    /// 1 は CameraFunction.CallBackDelegate が受け取る露光終了の値と同じ。フレーム転送終了は 2 で知らせる経路と
    /// DCAM_EVENT_FRAMEEND で知らせる経路がある(DcamGrabber が 2 に揃える)
    /// </summary>
    [Flags]
    public enum DCAM_EVENT : uint
    {
        /// <summary>フレームの有効期間の開始(露光終了)</summary>
        DCAM_EVENT_VVALIDBEGIN = 0x1,
        /// <summary>フレームの転送終了</summary>
        DCAM_EVENT_FRAMEEND = 0x10,
        /// <summary>取り込みの停止</summary>
        DCAM_EVENT_CAPTUREEND = 0x4,
        /// <summary>グラバのバッファが溢れた(このプログラムの値)</summary>
        CUSTOM_BUFFER_OVERFLOW = 0x40000000,
        /// <summary>フレームが届かなかった(このプログラムの値)</summary>
        CUSTOM_BUFFER_TIMEOUT = 0x80000000,
    }
}
