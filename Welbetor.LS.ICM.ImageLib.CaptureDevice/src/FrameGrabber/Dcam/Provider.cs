/*
 * Manages DCAM-API for the whole process through one lazily created instance. Status records
 * whether the API must be initialised before the next camera is opened. CreateGrabberDevice
 * initialises on demand, sizing the shared image memory from the camera spec, and then hands off
 * to DeviceFactory. OnException and Abort both send Status back to Init, so the next creation
 * initialises again. Dispose also releases the API object and drops the instance.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// DCAM の管理クラス
    /// DCAM-API の初期化と、開いたデバイスの一覧を持つ
    /// </summary>
    class Provider : ProviderBase<DCAMERR>
    {
        /// <summary>DCAM-API の状態</summary>
        public enum DcamStatus
        {
            /// <summary>初期化済み</summary>
            Idle,
            /// <summary>初期化が必要</summary>
            Init,
        }

        /// <summary>
        /// volatile, so the unlocked first check in Instance reads the latest written reference.
        /// </summary>
        private static volatile Provider instance;
        private static readonly object syncRoot = new object();

        private Provider()
            : base("DcamApiExecutor")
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

        /// <summary>DCAM-API の状態(失敗すると Init に戻り、次の生成で初期化し直す)</summary>
        public DcamStatus Status { get; set; } = DcamStatus.Init;

        /// <summary>開いたデバイス</summary>
        public Dictionary<Guid, DcamDevice> DeviceDic { get; } = new Dictionary<Guid, DcamDevice>();

        /// <summary>
        /// DCAM-API を初期化してから、パラメータのカメラを開く
        /// </summary>
        public IFrameGrabber CreateGrabberDevice(CameraParameter param)
        {
            if (this.Status == DcamStatus.Init)
            {
                int deviceCount = 0;
                // For a 2048 x 2048 spec the size is 2048 * 2048 * 2 = 8,388,608 bytes; with no
                // spec it is 0.
                var spec = param.Camera.Spec;
                // FrameGrabber.exe と共有するメモリは 16bit のフル画面 1 枚分
                int maxImageByte = spec == null ? 0 : spec.EffectiveHorizontalPixels_pixel * spec.EffectiveVerticalPixels_pixel * sizeof(ushort);
                // deviceCount is filled by ref; a false return throws and leaves Status at Init,
                // so the next call tries to initialise again.
                if (!DcamWrapper.Init(ref deviceCount, param.Grabber.Dcam.IsIPC, maxImageByte))
                {
                    throw new InvalidOperationException("CreateGrabberDevice: dcamapi_init failed");
                }
                this.DeviceCount = deviceCount;
                // Set only after Init succeeds; while Status is Idle, later calls go straight to
                // DeviceFactory.
                this.Status = DcamStatus.Idle;
            }
            return DeviceFactory.CreateGrabberDevice(param);
        }

        /// <summary>SDK の戻り値が失敗か</summary>
        protected override bool IsFailed(DCAMERR result)
        {
            return result.Failed();
        }

        /// <summary>SDK(FrameGrabber.exe との通信を含む)で例外が起きたら初期化し直す</summary>
        protected override void OnException(Exception e)
        {
            // Only Status changes here; unlike Abort, this leaves the entries in DeviceDic in
            // place.
            this.Status = DcamStatus.Init;
        }

        /// <summary>
        /// DCAM-API を終了し、次の生成で初期化し直すようにする
        /// </summary>
        public static void Abort()
        {
            var provider = instance;
            // Only an Idle provider is torn down; when Status is already Init, Abort does nothing.
            if (provider != null && provider.Status == DcamStatus.Idle)
            {
                DcamSdk.DcamUninit();
                // Cleared together with the uninit, so no entry outlives the API session it was
                // opened in.
                provider.DeviceDic.Clear();
                provider.Status = DcamStatus.Init;
            }
        }

        /// <summary>
        /// DCAM-API(FrameGrabber.exe を含む)と実行スレッドを終了する
        /// </summary>
        public override void Dispose()
        {
            // Takes the same lock that Instance uses to create a Provider, and clears instance
            // last, so the next Instance access builds a fresh one.
            lock (syncRoot)
            {
                (DcamSdk.DcamAPI as IDisposable)?.Dispose();
                // Set to null whether or not the API object was IDisposable.
                DcamSdk.DcamAPI = null;
                base.Dispose();
                instance = null;
            }
        }
    }
}
