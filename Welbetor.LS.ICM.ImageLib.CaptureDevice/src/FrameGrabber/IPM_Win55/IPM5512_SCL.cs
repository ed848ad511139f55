/*
 * Drives one channel of an IPM5512 CameraLink board through the IPM_Win55 wrapper as an
 * IFrameGrabber, and DeviceFactory builds it only for a CameraLink interface named LA_IPM5400_SCM.
 * Construction opens the board and runs the whole setup chain in turn: select the ini file, read
 * the frame size into the shared CommonItem, set buffers, enable line interrupts, and register a
 * native callback that forwards END and RECV events to the delegate given to RegistCallback.
 * Afterwards callers start and stop grabs, read the current buffer with LockData and may reload
 * the frame info. Failures in Open, GrabStart and GrabStop close the channel and throw
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using WelbetorGC = Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber;
using WelbetorFramework = Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.IPM_Win55
{
    /// <summary>
    /// Only one combination of interface type and name yields a grabber; every other combination,
    /// including CameraLink with another name, reaches the throw.
    /// </summary>
    class DeviceFactory
    {
        internal static IPM5512_SCL CreateGrabberDevice(CameraParameter param)
        {
            if(DeviceInterfaceType.CameraLink == param.Grabber.DeviceInterfaceType)
            {
                if (DeviceInterfaceName.LA_IPM5400_SCM == param.Grabber.DeviceInterfaceName)
                {
                    return new IPM5512_SCL(param);
                }
            }
            throw new ArgumentOutOfRangeException("CreateGrabberDevice: InterfaceType or InterfaceName is error");
        }
    }
    
    /// <summary>
    /// IPMの機能を提供
    /// </summary>
    class IPM5512_SCL : IFrameGrabber
    {
        #region Field
        /// <summary>
        /// IPMと共通的な要素
        /// </summary>
        private WelbetorGC.Item.CommonItem _item;

        /// <summary>
        /// ボードハンドル
        /// </summary>
        private Int32 hDevice = -1;
        /// <summary>
        /// デバイスID
        /// </summary>
        private Int32 _deviceID = -1;
        /// <summary>
        /// チャンネル数
        /// </summary>
        private Int32 _channel;
        /// <summary>
        /// iniファイル名
        /// </summary>
        private string _iniFileName = "";
        /// <summary>
        /// グラブタイムアウト[ms]
        /// </summary>
        private Int32 _grabTimeOut_ms;

        /// <summary>
        /// コールバック 処理速度100usecはかかるみたい
        /// </summary>
        CameraFunction.CallBackDelegate callback;
        /// <summary>
        /// ボードに登録したデリゲートの参照保持
        /// </summary>
        private IPM_Win55.CameraFunction.CallBackDelegate nativeCallback;
        /// <summary>
        /// Times the IpmGrabStart call in GrabStart for the trace log.
        /// </summary>
        private System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();

        #endregion

        #region Property
        private string IniFileName
        {
            get
            {
                return _iniFileName;
            }
            set
            {
                // Rejects the empty string with ArgumentNullException and a path that does not
                // exist with FileNotFoundException; the field keeps its old value when either is
                // thrown.
                if ("" == value)
                {
                    throw new System.ArgumentNullException("iniFile", "null value");
                }
                if (!System.IO.File.Exists(value))
                {
                    throw new System.IO.FileNotFoundException("can't find iniFile: " + value);
                }
                _iniFileName = value;
            }
        }
        private Int32 Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                if (0 <= value && value <= 1) // Ch1,Ch2 = 0,1
                {
                    _channel = value;
                }
                else
                {
                    throw new System.ArgumentOutOfRangeException("can't set the channelValue: " + value.ToString());
                }
            }
        }
        #endregion

        #region Method
        internal IPM5512_SCL(CameraParameter param)
        {
            _deviceID = param.Grabber.CameraLink.DeviceID;
            // The configured channel is one-based; subtracting 1 gives the zero-based value the
            // setter accepts, so a configured 2 becomes 1, while a configured 0 or 3 throws
            // ArgumentOutOfRangeException.
            this.Channel = param.Grabber.CameraLink.Channel -1;
            // Only the first entry of IniFileList is used.
            _iniFileName = param.Grabber.CameraLink.IniFileList[0];
            Initialize(param);
        }

        private void Initialize(CameraParameter param)
        {
            // CommonItem has to exist before Open, because RefleshFrameInfo inside Open writes the
            // frame size into it.
            _item = new WelbetorGC.Item.CommonItem();
            InitializeGrabber(param);
        }

        private void InitializeGrabber(CameraParameter param)
        {
            // On first construction hDevice is still -1, so this Close calls nothing on the board.
            Close();
            _item.FlipRotateType = param.ImageRotation.ToRotateFlipType();
            Open(param);
        }

        #region Handle
        private void Open(CameraParameter param)
        {
            // Each step runs only when the previous one reported success, meaning a nonzero
            // result, or a handle other than -1 from IpmOpen. Full success returns from the
            // innermost block, and any failure falls through to ErrorHandling.
            IPM_Win55.BoardInfo boardInfo = new IPM_Win55.BoardInfo();
            // ボード情報の取得
            if (IPM_Win55.IPM_Win55Wrapper.IpmGetBordInfo(ref boardInfo) != 0)
            {
                // ボードのオープン
                hDevice = IPM_Win55.IPM_Win55Wrapper.IpmOpen(boardInfo.index[_deviceID].boardName, boardInfo.index[_deviceID].nBoardID, this.Channel+1);
                if (hDevice != -1)
                {
                    UInt32 uArch = 0;
                    UInt32 uVerdll = 0;
                    UInt32 uVerfrm = 0;
                    UInt32 uVerdrv = 0;
                    IPM_Win55.IPM_Win55Wrapper.IpmGet55Ver(hDevice, ref uArch, ref uVerfrm, ref uVerdll, ref uVerdrv);

                    WelbetorFramework.Provider.Current.WriteLog(
                        new WelbetorFramework.TraceLog()
                        {
                            Information = "IPM5512_SCL HardVer = " + uVerfrm + " DriverVer = " + uVerdrv + " DllVer = " + uVerdll
                        }
                    );

                    // Per-channel calls take the zero-based Channel, while IpmOpen above received
                    // Channel+1.
                    if (IPM_Win55.IPM_Win55Wrapper.IpmSelectFile(hDevice, this.Channel, IniFileName, 0) != 0)
                    {
                        // フレーム情報の取得
                        RefleshFrameInfo();
                        if (IPM_Win55.IPM_Win55Wrapper.IpmSetBuffer(hDevice) != 0)
                        {
                            if (IPM_Win55.IPM_Win55Wrapper.IpmSetInfo(hDevice, this.Channel) != 0)
                            {
                                // コールバックの登録
                                if (IPM_Win55.IPM_Win55Wrapper.IpmSetLineInt(hDevice, this.Channel, 1) != 0)
                                {
                                    // OR-ing the two flags requests both END and RECV events in
                                    // one mask.
                                    UInt32 lastCallback = (IPM_Win55.CallBack.END | IPM_Win55.CallBack.RECV);
                                    // Keeping the delegate in a field keeps it reachable for the
                                    // garbage collector while the native board may still call it.
                                    nativeCallback = new IPM_Win55.CameraFunction.CallBackDelegate(CallBack);
                                    if (IPM_Win55.IPM_Win55Wrapper.IpmRegistCallback(hDevice, this.Channel, lastCallback, nativeCallback) != 0)
                                    {
                                        //正常終了
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Closes the channel if a handle was obtained, then throws InvalidOperationException
            // with this message.
            ErrorHandling("IPM5512_SCL Open:");
        }

        public void Close()
        {

            // The board is called only when a handle other than -1 has been stored.
            if (hDevice !=-1)
            {
                IPM_Win55.IPM_Win55Wrapper.IpmClose(hDevice, this.Channel);
            }
        }


        private void ErrorHandling(string message)
        {
            Close();
            CauseInvalidOperationException(message);
        }

        private void CauseInvalidOperationException(string message)
        {
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Both values come from the last RefleshFrameInfo call, so they change after
        /// ChangeFrameInfo.
        /// </summary>
        public Int32 FrameHeight
        {
            get { return _item.frameHeight; }
        }

        public Int32 FrameWidth
        {
            get { return _item.frameWidth; }
        }


        #region ハードウェア外部トリガ

        /// <summary>
        /// 外部トリガカメラの撮像周期、露光時間、パルス幅の設定
        /// 撮像周期、露光時間の設定ではカメラ異常と判断する場合がある為、任意の値での運用は非推奨
        /// </summary>
        /// <param name="ulExpCycle">外部トリガの周期(100MHz)</param>
        /// <param name="ulExposure">画像のｻｲｽﾞが小さい場合の露光時間</param>
        /// <param name="level">レベル　０：Fall、１：Rise、２：Hi Level、３：Low Level</param>
        public void SetExternalTriggerParameter(UInt32 ulExpCycle, UInt32 ulExposure, Int32 level)
        {
            IPM_Win55.IPM_Win55Wrapper.IpmSetTrigger(hDevice, this.Channel, ulExpCycle, ulExposure, level, 1);
        }



        #endregion

        #region フレーム情報取得系

        private void RefleshFrameInfo()
        {
            // Copies XSIZE, YSIZE and PIXBIT from the board into CommonItem; LockData later sizes
            // its images from these values.
            IPM_Win55.IPMFRAMEINFO frameInfo = new IPM_Win55.IPMFRAMEINFO();
            // フレーム情報の取得
            IPM_Win55.IPM_Win55Wrapper.IpmGetFrameInfo(hDevice, this.Channel, ref frameInfo);

            // 画像の横幅、縦幅、ビット数の配置
            _item.frameWidth = (int)frameInfo.XSIZE; 
            _item.frameHeight = (int)frameInfo.YSIZE;
            _item.frameBitPerPix = (int)frameInfo.PIXBIT;

        }

        /// <summary>
        /// 読み込み用設定ファイルiniを再読み込みする
        /// </summary>
        /// <param name="reductionRatio">シグナルパルス1/reductionRatio</param>
        public void ChangeFrameInfo(UInt32 reductionRatio)
        {

            // Reading the frame info again right after the change keeps FrameWidth, FrameHeight
            // and the LockData image size in step with the board.
            IPM_Win55.IPM_Win55Wrapper.IpmChangeFrameInfo(hDevice, this.Channel, reductionRatio);
            // フレーム情報の再取得
            RefleshFrameInfo();
        }

        #endregion

        #region 画像取得

        /// <summary>
        /// グラブの開始
        /// </summary>
        /// <param name="inputNumber">取得枚数(1～99999)</param>
        public void GrabStart(UInt32 inputNumber)
        {
            // The counters are reset before the range check, so they are updated even when the
            // count is rejected.
            _item.CurrentNumber = 0;
            _item.GrabEndNumber = inputNumber;

           
            if(0 <= inputNumber  && inputNumber <= 99999)
            {
                stopWatch.Reset();
                stopWatch.Start();
            }


            // A count above 99999 throws ArgumentOutOfRangeException without starting the board.
            if(inputNumber <= 99999)
            {
                // A zero result means failure; the channel is closed and InvalidOperationException
                // is thrown.
                if (IPM_Win55.IPM_Win55Wrapper.IpmGrabStart(hDevice, this.Channel, (int)_item.GrabEndNumber) == 0)
                {
                    ErrorHandling("IPMGrabStart:");
                }

                // Logs the elapsed time of the IpmGrabStart call in milliseconds; the Start that
                // follows has no Reset, so it resumes from that elapsed value.
                stopWatch.Stop();
                WelbetorFramework.Provider.Current.WriteLog(
                    new WelbetorFramework.TraceLog()
                    {
                        Information = "IPM Grab Started:" + stopWatch.ElapsedMilliseconds.ToString()
                    }
                );
                stopWatch.Start();
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("inputNumber'" + inputNumber.ToString() + "'is larger than MAX:" + 99999.ToString());
            }

            
        }

        public void GrabStart()
        {
            // Passes a count of 0, which is inside the accepted range.
            GrabStart(0);
        }
        /// <summary>
        /// グラブの終了
        /// </summary>
        public void GrabStop()
        {
            // Same failure handling as GrabStart: a zero result closes the channel and throws.
            if (IPM_Win55.IPM_Win55Wrapper.IpmGrabStop(hDevice, this.Channel) == 0)
            {
                ErrorHandling("GrabStop:");
            }

        }

   



        /// <summary>
        /// グラブタイムアウト
        /// </summary>
        public Int32 GrabTimeOut_ms
        {
            get
            {
                return _grabTimeOut_ms;
            }
            set
            {
                // The value is cached before it is sent to the board, and the getter returns this
                // cached value without asking the board.
                _grabTimeOut_ms = value;
                IPM_Win55.IPM_Win55Wrapper.IpmSetGrabTimeOut(hDevice, this.Channel, _grabTimeOut_ms);
            }
        }
        #endregion

        #region コールバック

        public void RegistCallback(CameraFunction.CallBackDelegate fEventFunc)
        {
            // Replaces any earlier delegate; CallBack invokes whatever is stored here, so it needs
            // to be set before the board raises END or RECV.
            callback = fEventFunc;
        }


        private void CallBack(UInt32 ulEvent)
        {
            // Only END and RECV, the two events requested in Open, are forwarded with the same
            // code; any other value is ignored.
            switch (ulEvent)
            {
                case IPM_Win55.CallBack.END:
                    {
                        callback((uint)IPM_Win55.CallBack.END);
                    }

                    break;
                case IPM_Win55.CallBack.RECV:
                    {

                        callback((uint)IPM_Win55.CallBack.RECV);

                    }
                    break;
            }
        }
        #endregion

        #region 取得データ

        /// <summary>
        /// データの取得
        /// </summary>
        /// <param name="image">画像データ</param>
        public void LockData(out Images.YCVImage image)
        {
            // Takes this channel's current buffer pointer and hands it to CommonItem, which builds
            // an image of the last-read frame size.
            IntPtr img = IntPtr.Zero;
            IPM_Win55.IPM_Win55Wrapper.IpmGetBufferPointer(hDevice, this.Channel, ref img); //ポインターはIPM側でロックされる
            _item.ImageCopy(img, out image);
        }

        public void UnLockData()
        {
        }

        public void SuspendCapturing()
        {

        }

        public void ResumeCapturing()
        {

        }
        #endregion

        #endregion
        #endregion
    }
}
