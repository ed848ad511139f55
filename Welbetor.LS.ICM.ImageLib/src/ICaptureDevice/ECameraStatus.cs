namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラの状態
    /// </summary>
    public enum ECameraStatus
    {
        /// <summary>閉じている</summary>
        Closed,
        /// <summary>開いていて、取り込んでいない(パラメータを設定できる)</summary>
        Idle,
        /// <summary>開いている(取り込んでいない状態と同じ)</summary>
        Opened = Idle,
        /// <summary>取り込み中</summary>
        Busy,
        /// <summary>取り込みを停止した</summary>
        Cancel,
        /// <summary>フレームを取りこぼした</summary>
        FrameSkip,
        /// <summary>グラバのバッファが溢れた</summary>
        BufferOverrun,
        /// <summary>異常</summary>
        Error,
    }
}
