/*
 * Drives one channel of a CameraLink capture board through the AcapLib2 native calls and exposes
 * it as an IFrameGrabber. The constructor reads the device ID, the channel and the first settings
 * file from the camera parameter. Initialize and InitializeGrabber then close any earlier session
 * and call Open. Open opens the board, loads the file, registers the native callback, reads the
 * frame size and pins a managed buffer whose address the driver fills. GrabStart, GrabStop,
 * ChangeFrameInfo and SetExternalTriggerParameter act on the open handle, and LockData copies the
 * pinned buffer into an image. Checked driver failures go through ErrorHandling, which closes the
 * board before throwing.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2
{
    using System;
    using Welbetor.LS.ICM.FrameWorkService;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
    using Welbetor.LS.ICM.ImageLib.Images;

    /// <summary>
    /// Availデバイス管理クラス
    /// </summary>
    internal class APX_3312 : IFrameGrabber
    {
        /// <summary>
        /// 最大取り込み枚数
        /// </summary>
        private const uint GRABSTART_MAX = 16383;

        /// <summary>
        /// Frame memory handed to the driver by address; it stays pinned through gch from a
        /// successful Open until Close frees the handle.
        /// </summary>
        private ushort[] fixedFrameBuffer;
        /// <summary>
        /// Pinning handle for fixedFrameBuffer; Close frees it only while IsAllocated is true.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle gch;
        /// <summary>
        /// Address of element 0 of the pinned buffer, registered with AcapSetBufferAddress and read
        /// back by LockData.
        /// </summary>
        private IntPtr _pImgBuf = IntPtr.Zero;
        /// <summary>
        /// Driver handle; -1 means no board is open, and Close and Open both test against that
        /// value.
        /// </summary>
        private int hDevice = -1;

        /// <summary>
        /// Anvel boardのID
        /// </summary>
        private int deviceID = -1;

        /// <summary>
        /// Anvel グラバのイベント
        /// </summary>
        private uint dwEvent;
        /// <summary>
        /// Path of the settings file passed to AcapSelectFile in Open.
        /// </summary>
        private string iniFileName = "";

        /// <summary>
        /// Values match the driver's nChannelID convention, 1 for CH1 and 2 for CH2, so the enum is
        /// cast straight to int in every AcapLib2 call.
        /// </summary>
        private enum CHANNEL
        {
            CH1 = 1,
            CH2 = 2
        }

        private CHANNEL channel = CHANNEL.CH1;
        /// <summary>
        /// Shared frame state (current and default sizes, bits per pixel, grab counters, rotate
        /// type) read and written by Open, ChangeFrameInfo, GrabStart, LockData and the size
        /// properties.
        /// </summary>
        private Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item.CommonItem item;

        /// <summary>
        /// デリゲートの登録
        /// </summary>
        private CallBackDelegate callBack;

        /// <summary>
        /// 時間計測用
        /// </summary>
        private System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="param"></param>
        internal APX_3312(CameraParameter param)
        {
            // If Open fails, ErrorHandling has already closed the board and released the buffer
            // before the exception leaves the constructor.
            try
            {
                // deviceID later indexes the board table that AcapGetBoardInfo fills, which has 16
                // entries, so it must lie between 0 and 15.
                this.deviceID = param.Grabber.CameraLink.DeviceID;
                // The int-to-enum cast does not validate, so assigning through the Channel
                // property is what rejects values other than 1 or 2.
                this.Channel = (CHANNEL)param.Grabber.CameraLink.Channel;
                // Only the first list entry is used, and an empty list throws here. The value goes
                // to the field, so the IniFileName property checks do not run; an unusable path
                // only shows up when AcapSelectFile fails in Open.
                this.iniFileName = param.Grabber.CameraLink.IniFileList[0];

                this.Initialize(param);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Grabber for APX3312 initialization mehotd
        /// </summary>
        /// <param name="param">cameraParam</param>
        private void Initialize(CameraParameter param)
        {
            this.item = new Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item.CommonItem();

            this.InitializeGrabber(param);
        }

        /// <summary>
        /// Anvel board初期化
        /// </summary>
        /// <param name="param"></param>
        private void InitializeGrabber(CameraParameter param)
        {
            // The delegate is stored in a field before Open takes its function pointer. The field
            // keeps it reachable for as long as the driver may call it.
            this.callBack = CallBack;

            // On a fresh instance hDevice is -1 and gch is unallocated, so this Close does
            // nothing. It matters only when a session is already open.
            this.Close();
            this.item.FlipRotateType = param.ImageRotation.ToRotateFlipType();
            this.Open(param);
        }

        /// <summary>
        /// イメージファイル名取得
        /// </summary>
        private string IniFileName
        {
            get
            {
                return this.iniFileName;
            }
            set
            {
                // An empty string raises ArgumentNullException. A null value passes this test but
                // fails File.Exists and raises FileNotFoundException instead.
                if (value == "")
                {
                    throw new ArgumentNullException("iniFile", "null value");
                }
                if (!System.IO.File.Exists(value))
                {
                    throw new System.IO.FileNotFoundException("can't find iniFile: " + value);
                }
                this.iniFileName = value;
            }
        }

        private CHANNEL Channel
        {
            get
            {
                return this.channel;
            }
            set
            {
                // Example: a configured channel of 3 is cast to an undefined enum value and
                // rejected here with ArgumentOutOfRangeException.
                if (((int)value < (int)CHANNEL.CH1) ||
                    ((int)value > (int)CHANNEL.CH2))
                {
                    throw new ArgumentOutOfRangeException("APX_3312 in Channel: can't set the channelValue: " + value.ToString());
                }
                else
                {
                    this.channel = value;
                }
            }
        }

        /// <summary>
        /// ドライババージョン取得
        /// </summary>
        internal string GetFileVirsion()
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            // The driver writes the version text into the builder. Its success result is not
            // checked, so on failure the returned text is whatever the builder holds.
            AcapLib2.AcapGetFileVersion("AcapLib2.dll", str);
            return str.ToString();
        }

        /// <summary>
        /// Anvelボードをopenする
        /// </summary>
        internal void Open(CameraParameter param)
        {
            AcapLib2.ACAPBOARDINFO AcapBoardInfo = new AcapLib2.ACAPBOARDINFO();

            // デバイスIDから動作に必要なパラメータ(BoardName, BoardNum, カメラパラメータセットへのポインタ)を取得します。
            if (AcapLib2.AcapGetBoardInfo(ref AcapBoardInfo) != 0)
            {
                // ボードのオープン
                this.hDevice = AcapLib2.AcapOpen(AcapBoardInfo.stBoardIndex[this.deviceID].pBoardName,
                    AcapBoardInfo.stBoardIndex[this.deviceID].nBoardID, (int)this.Channel);

                // ハンドルの存在を確認しエラー処理。
                if (this.hDevice != -1)
                {
                    // A bad status makes CheckDeviceStatus call ErrorHandling, so Open stops here
                    // with the board closed and an exception raised.
                    this.CheckDeviceStatus();

                    // Fieldで画像を取得する。
                    // ulTypeはAPX-3312_APXO.h7ファイル参照
                    if (AcapLib2.AcapSetInfo(this.hDevice, (int)this.channel, 0x3005, 0, 0) != 0)
                    {
                        // 位置情報ファイルのセット
                        if (AcapLib2.AcapSelectFile(this.hDevice, (int)this.channel, this.iniFileName, 0) != 0)
                        {
                            // フレームグラバのイベント登録
                            this.dwEvent = 0x3;
                            // The event mask 0x3 set just above covers both bits 0x1 and 0x2,
                            // which are the two event values CallBack forwards.
                            IntPtr calbackHandle = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.callBack);

                            // コールバック関数のイベント登録
                            if (AcapLib2.AcapRegistCallback(this.hDevice, (int)this.channel, this.dwEvent, calbackHandle) != 0)
                            {
                                // 水平ピクセル情報の取得
                                if (AcapLib2.AcapGetInfo(this.hDevice, (int)this.channel, 0x1001, 0, ref this.item.frameWidth) != 0)
                                {
                                    //オリジナル材料保存
                                    this.item.frameWidthDefault = this.item.frameWidth;

                                    // 垂直ピクセル情報の取得
                                    if (AcapLib2.AcapGetInfo(this.hDevice, (int)this.channel, 0x1002, 0, ref this.item.frameHeight) != 0)
                                    {
                                        //オリジナル材料保存
                                        this.item.frameHeightDefault = this.item.frameHeight;

                                        // 1ピクセル当たりビット数の取得
                                        if (AcapLib2.AcapGetInfo(this.hDevice, (int)this.channel, 0x1007, 0, ref this.item.frameBitPerPix) != 0)
                                        {
                                            // 制御パルスのDefault設定  
                                            if (AcapLib2.AcapSetInfo(this.hDevice, (int)this.channel, 0x100a, 0, 1) != 0)
                                            {
                                                // 画像バッファの登録
                                                this.fixedFrameBuffer = new ushort[this.item.frameWidth * this.item.frameHeight * Math.Max(1, (this.item.frameBitPerPix + 15) / 16)];
                                                // The array just allocated holds width × height ×
                                                // max(1, (bits + 15) / 16) ushorts. For 12 bits that
                                                // is (12+15)/16 = 1 ushort per pixel, for 24 bits it
                                                // is 2, and for 0 bits the Max still gives 1.
                                                // Pinning keeps the garbage collector from moving
                                                // the array while the driver writes to its address.
                                                this.gch = System.Runtime.InteropServices.GCHandle.Alloc(this.fixedFrameBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                                                this._pImgBuf = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(this.fixedFrameBuffer, 0);
                                                if (AcapLib2.AcapSetBufferAddress(this.hDevice, (int)this.channel, 0x10a0, 0x1, this._pImgBuf) != 0)
                                                {
                                                    // Only this path, where every driver call returned
                                                    // nonzero, leaves Open without reaching
                                                    // ErrorHandling.
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The first driver call that returns 0, or AcapGetBoardInfo or AcapOpen failing, drops
            // through the nested ifs to here. ErrorHandling closes the board, unpins the buffer
            // and throws.
            this.ErrorHandling("InitializeGrabber:");
        }

        private int SetHflip(bool enable)
        {
            // Convert.ToInt32 maps true to 1 and false to 0. The raw driver result is returned,
            // where nonzero means success, as in the other calls.
            return AcapLib2.AcapSetInfo(this.hDevice, (int)this.channel, 0x1025, 0, Convert.ToInt32(enable));
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~APX_3312()
        {
            // Releases the board handle and the buffer pin if Close was not called explicitly.
            this.Close();
        }

        /// <summary>
        /// InvalidOperationExceptionの発生
        /// </summary>
        /// <param name="message"></param>
        private void CauseInvalidOperationException(string message)
        {
            AcapLib2.ACAPERRORINFO stAcapErrInfo = new AcapLib2.ACAPERRORINFO();

            // Reads the last error recorded by the driver; GetErrorMessage turns it into "Common:
            // <text>, 3312: <text>", with empty text for codes missing from the dictionaries.
            AcapLib2.AcapGetLastErrorCode(ref stAcapErrInfo, 0);

            throw new InvalidOperationException(message + AcapLib2.GetErrorMessage(stAcapErrInfo));
        }

        /// <summary>
        /// Anvelグラバのエラーメッセージ処理
        /// </summary>
        /// <param name="message"></param>
        private void ErrorHandling(string message)
        {
            // The board is closed before the exception is thrown, so every caller of ErrorHandling
            // leaves the object with no open handle.
            this.Close();
            this.CauseInvalidOperationException(message);
        }

        /// <summary>
        /// フレームグラバボードのリソース解放
        /// </summary>
        public void Close()
        {
            // ボードのクローズ
            if (this.hDevice != -1)
            {
                // hDevice is reset to -1 here, so a second Close does not call AcapClose again.
                AcapLib2.AcapClose(this.hDevice, (int)this.channel);
                this.hDevice = -1;
            }

            // Free is called on the field itself, so IsAllocated becomes false and a repeated
            // Close skips this step.
            if (this.gch.IsAllocated)
            {
                this.gch.Free();
            }
        }

        /// <summary>
        /// シャッタートリガの設定
        /// </summary>
        /// <param name="ulExpCycle">柵一信号周期</param>
        /// <param name="ulExposure">幅信号周期</param>
        /// <param name="level">周期、幅の信号極性(0.Negative、1.Positive)</param>
        public void SetExternalTriggerParameter(uint ulExpCycle, uint ulExposure, int level)
        {
            // シャッタートリガ信号条件設定
            if (AcapLib2.AcapSetShutterTrigger(this.hDevice, (int)this.channel, ulExpCycle, ulExposure, level, 0, 1) == 0)
            {
                // The call passes unit 0 and output source 1, which the AcapSetShutterTrigger
                // parameter notes describe as microsecond units and CC1.
                this.ErrorHandling("SetShutterTrigger:");
            }

            // カメラ設定された値の確認
            int nValue = 0;

            // 幅信号周期の取得
            AcapLib2.AcapGetInfo(this.hDevice, (int)this.channel, 0x100e, 0, ref nValue);
            // The value is copied out before nValue is reused for the cycle read. Neither
            // read-back result is checked.
            int expUSec = nValue;
            // 周期値の取得
            AcapLib2.AcapGetInfo(this.hDevice, (int)this.channel, 0x100d, 0, ref nValue);
            int expCycleUSec = nValue;

            // The read-back values are only logged; the method returns nothing to the caller.
            Provider.Current.WriteLog(new TraceLog { Information = "GrabberSetTriggerRes Cycle_um: " + expCycleUSec.ToString() + " ExposureTime_um: " + expUSec.ToString() });
        }

        /// <summary>
        /// フレームのX、Y位置情報の縮小
        /// </summary>
        /// <param name="reductionRatio"></param>
        public void ChangeFrameInfo(uint reductionRatio)
        {
            // Sizes are always derived from the defaults saved in Open, so repeated calls do not
            // compound. Example: a default width of 2048 with ratio 4 gives 512, and calling again
            // with ratio 2 gives 1024. A ratio of 0 throws DivideByZeroException. For ratios of 1
            // or more the sizes never exceed the defaults, so the buffer from Open stays large
            // enough.
            this.item.frameWidth = this.item.frameWidthDefault / (int)reductionRatio;
            this.item.frameHeight = this.item.frameHeightDefault / (int)reductionRatio;

            // 水平ピクセル情報の設定（画素数）
            if (AcapLib2.AcapSetInfo(this.hDevice, (int)this.channel, 0x1001, -1, this.item.frameWidth) == 0)
            {
                // item already holds the new sizes, so after a failure here FrameWidth and
                // FrameHeight report them even though the board has been closed.
                this.ErrorHandling("AcapSetInfo:" + this.item.frameWidth.ToString());
            }

            // 垂直ピクセル情報の設定（画素数）
            if (AcapLib2.AcapSetInfo(this.hDevice, (int)this.channel, 0x1002, -1, this.item.frameHeight) == 0)
            {
                this.ErrorHandling("AcapSetInfo:" + this.item.frameHeight.ToString());
            }

            // カメラが設定された値を反映できるように指示を出す
            if (AcapLib2.AcapReflectParam(this.hDevice, (int)this.channel) == 0)
            {
                // The two AcapSetInfo calls only stage the sizes; AcapReflectParam applies them to
                // the board.
                this.ErrorHandling("AcapReflectParam:" + this.item.frameHeight.ToString());
            }
        }

        /// <summary>
        /// イメージ取り込み作業開始
        /// </summary>
        /// <param name="inputNumber"></param>
        public void GrabStart(uint inputNumber)
        {
            this.item.CurrentNumber = 0;
            // The requested count is stored before the range check below, so a rejected count is
            // still left in item.
            this.item.GrabEndNumber = inputNumber;

            // The stopwatch is reset and restarted only for accepted counts, 0 through 16383.
            if ((0 <= inputNumber) && (inputNumber <= GRABSTART_MAX))
            {
                this.stopWatch.Reset();
                this.stopWatch.Start();
            }

            // 最大取り込み枚数は16383枚
            if (inputNumber <= GRABSTART_MAX)
            {
                // ライブ出力を開始する
                if (AcapLib2.AcapGrabStart(this.hDevice, (int)this.channel, (int)this.item.GrabEndNumber) == 0)
                {
                    this.ErrorHandling("AcapGrabStart:");
                }

                // Logs the milliseconds since the reset above, then restarts the watch without
                // resetting it, so timing continues from this point.
                this.stopWatch.Stop();
                Provider.Current.WriteLog(new TraceLog { Information = "ACAP Grab Started:" + this.stopWatch.ElapsedMilliseconds.ToString() });
                this.stopWatch.Start();
            }
            else
            {
                // Example: a request for 20000 frames throws here without any call to the driver.
                throw new ArgumentOutOfRangeException("inputNumber'" + inputNumber.ToString()
                    + "'is larger than MAX:" + GRABSTART_MAX.ToString());
            }
        }

        /// <summary>
        /// シャッタートリガ無効時のみ、入力を停止する
        /// </summary>
        public void GrabStop()
        {
            // ライブ出力を停止する
            if (AcapLib2.AcapGrabStop(this.hDevice, (int)this.channel) == 0)
            {
                // A failed stop closes the board and throws, just as a failed start does.
                this.ErrorHandling("GrabStop:");
            }
        }

        /// <summary>
        /// Anvelグラバ開始
        /// </summary>
        public void GrabStart()
        {
            // Passes a count of 0 to AcapGrabStart through the overload above.
            this.GrabStart(0);
        }

        /// <summary>
        /// 画像フレームの高さ取得
        /// </summary>
        public int FrameHeight
        {
            // Reflects any reduction applied by ChangeFrameInfo, not necessarily the size read in
            // Open.
            get { return this.item.frameHeight; }
        }

        /// <summary>
        /// 画像フレームの幅の取得
        /// </summary>
        public int FrameWidth
        {
            get { return this.item.frameWidth; }
        }

        /// <summary>
        /// ボードの情況をチェックする
        /// </summary>
        public void CheckDeviceStatus()
        {
            // デバイスの状態を、ボード操作に関する情報として格納する変数
            int nValue = 0;

            // デバイスの状態の更新
            AcapLib2.AcapSetInfo(this.hDevice, (int)this.channel, 0x3001, 0, 0);

            // デバイスの状態の取得
            AcapLib2.AcapGetInfo(this.hDevice, (int)this.channel, 0x3001, 0, ref nValue);

            // If AcapGetInfo fails, nValue stays 0, which matches none of 1, 12 or 4 and is
            // treated as abnormal. Status 4 falls through with no action. In the error message the
            // status is shown as eight hex digits; 5 appears as 00000005.
            if (nValue == 1) // 映像入力中
            {
                return;
            }
            else if (nValue == 12)  // カメラパルス未検出中
            {
                return;
            }
            else if (nValue != 4)  // 待機中
            {
                // 上記以外の状態は異常と判断する
                this.ErrorHandling("CheckDeviceStatus: '" + this.channel.ToString() + "' status: '" + nValue.ToString("x8") + "' the problem caused by disconnection of device");
            }
        }

        /// <summary>
        /// Signature of the native callback whose function pointer Open registers with
        /// AcapRegistCallback.
        /// </summary>
        private delegate void CallBackDelegate(int nCamera, uint ulEvent, int nFrame, int nIndex);

        /// <summary>
        /// Upper-layer handler set by RegistCallback, separate from the native-facing callBack
        /// field. CallBack invokes it directly, so it must be registered before events arrive.
        /// </summary>
        private CameraFunction.CallBackDelegate callback;

        /// <summary>
        /// デリゲートハンドラの生成
        /// </summary>
        /// <param name="fEventFunc"></param>
        public void RegistCallback(CameraFunction.CallBackDelegate fEventFunc)
        {
            this.callback = fEventFunc;
        }

        /// <summary>
        /// イベント発生後に呼び出されるメソッド
        /// </summary>
        /// <param name="nCamera"></param>
        /// <param name="ulEvent"></param>
        /// <param name="nFrame"></param>
        /// <param name="nIndex"></param>
        private void CallBack(int nCamera, uint ulEvent, int nFrame, int nIndex)
        {
            // Only event values 0x1 and 0x2 are forwarded, each passed on unchanged. Any other
            // value, including a combined 0x3, is ignored, as are the camera, frame and index
            // arguments.
            switch (ulEvent)
            {
                case 0x1:
                    this.callback(0x1);
                    break;
                case 0x2:
                    this.callback(0x2);
                    break;
            }
        }

        /// <summary>
        /// フレーム画像ロックする
        /// </summary>
        public void LockData(out YCVImage image)
        {
            // Reads from the pinned buffer, so the copy is meaningful only between a successful
            // Open and Close.
            this.item.ImageCopy(this._pImgBuf, out image);
        }

        /// <summary>
        /// フレーム画像のロックを解除する
        /// </summary>
        public void UnLockData()
        {
        }

        /// <summary>
        /// キャプチャを取得する
        /// </summary>
        public void SuspendCapturing()
        {
        }

        /// <summary>
        /// キャプチャを解除する
        /// </summary>
        public void ResumeCapturing()
        {
        }

        public int GrabTimeOut_ms { get; set; } = 0;
    }
}
