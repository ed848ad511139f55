/*
 * Manages the Andor SDK3 library for the whole process through one lazily created instance.
 * CreateGrabberDevice initialises the library and reads the device count once, then checks the
 * requested device number before handing off to DeviceFactory. SDK calls go through Call, which
 * runs them on the base class's executor. Call turns a false Invoke or a non-success code into an
 * exception. Abort finalises the library so that the next CreateGrabberDevice initialises it
 * again.
 */
using System;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.NativeDLLWrapper;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.GrabberDevice
{
    /// <summary>
    /// Andor SDK3 の管理クラス
    /// SDK の初期化と設定は FunctionExecutor の 1 本のスレッドで行う
    /// </summary>
    class Provider : ProviderBase<int>
    {
        /// <summary>
        /// volatile, so the unlocked first check in Instance reads the latest written reference.
        /// </summary>
        private static volatile Provider instance;
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Set only after both SDK calls succeed, so a throw from either leaves it false and the
        /// next CreateGrabberDevice retries the whole initialisation.
        /// </summary>
        private bool isInitialised;

        private Provider()
            : base("AndorApiExecutor")
        {
        }

        /// <summary>インスタンス(初回の参照で生成する)</summary>
        public static Provider Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // A second check under the lock, so two threads that both saw null still
                        // create only one Provider.
                        if (instance == null)
                        {
                            instance = new Provider();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>SDK の関数</summary>
        public IAtCoreService Core { get; } = new AtCoreService();

        /// <summary>
        /// SDK を初期化してから、パラメータの番号(CameraLink.DeviceID)のカメラを開く
        /// </summary>
        public IFrameGrabber CreateGrabberDevice(CameraParameter param)
        {
            if (!this.isInitialised)
            {
                this.Call(() => this.Core.InitialiseLibrary(), "AT_InitialiseLibrary");
                long deviceCount = 0;
                this.Call(() => this.Core.GetInt(AtCoreLib.AT_HANDLE_SYSTEM, "DeviceCount", out deviceCount), "DeviceCount");
                this.DeviceCount = (int)deviceCount;
                this.isInitialised = true;
            }
            // DeviceID is zero-based against the count: with 2 devices, IDs 0 and 1 pass and 2
            // throws.
            if (param.Grabber.CameraLink.DeviceID >= this.DeviceCount)
            {
                throw new ArgumentOutOfRangeException("can't find" + param.Grabber.Name + " device " + param.Grabber.CameraLink.DeviceID);
            }
            return DeviceFactory.CreateGrabberDevice(param);
        }

        /// <summary>
        /// SDK の関数を実行スレッドで実行し、失敗・タイムアウトなら例外にする
        /// </summary>
        internal void Call(Func<int> function, string name)
        {
            // If Invoke returns false before the function has run, the exception message shows
            // this -1.
            int result = -1;
            if (!this.FunctionExecutor.Invoke(() => result = function()) || this.IsFailed(result))
            {
                throw new InvalidOperationException("AndorSDK3 " + name + " returns " + result);
            }
        }

        /// <summary>SDK の戻り値が失敗か</summary>
        protected override bool IsFailed(int result)
        {
            return result != AtCoreLib.AT_SUCCESS;
        }

        /// <summary>
        /// SDK を終了し、次の生成で初期化し直すようにする
        /// </summary>
        public static void Abort()
        {
            var provider = instance;
            if (provider != null && provider.isInitialised)
            {
                // Cleared first, and the Invoke result is ignored, so the next CreateGrabberDevice
                // initialises again whatever FinaliseLibrary returns.
                provider.isInitialised = false;
                provider.FunctionExecutor.Invoke(() => provider.Core.FinaliseLibrary());
            }
        }
    }
}
