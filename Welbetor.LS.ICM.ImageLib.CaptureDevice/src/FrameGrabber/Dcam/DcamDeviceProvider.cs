/*
 * Keeps one process-wide DCAM provider, built lazily by double-checked locking, which owns a
 * DcamApiExecutor whose worker thread starts when the provider is built. A static Status tracks
 * whether the SDK needs initialising: it starts at Init, becomes Idle after a successful
 * DcamWrapper.Init, and the executor's worker sets it back to Init when a function it runs fails.
 * CreateGrabberDevice initialises when needed and checks the requested model against each
 * connected device before passing creation to DeviceFactory.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    /// <summary>
    /// DcamDeviceProviderクラス
    /// </summary>
    class DcamDeviceProvider
    {
        /// <summary>
        /// Init means DcamWrapper.Init must run before the next device is created; Idle means it
        /// has succeeded.
        /// </summary>
        public enum DcamStatus
        {
            Idle,
            Init,
        };

        #region シングルトンであることを保障する

        /// <summary>
        /// インスタンスを格納するstatic変数
        /// </summary>
        private static volatile DcamDeviceProvider m_instance;

        /// <summary>
        /// ロックオブジェクト
        /// </summary>
        private static object m_syncRoot = new Object();

        #endregion シングルトンであることを保障する

        /// <summary>
        /// デバイスリストのDictionary
        /// </summary>
        public Dictionary<int, DcamDevice> DcamDeviceDic;

        /// <summary>
        /// Dcamのインスタンスを一つだけ作成してAPIを呼ぶメソッド
        /// </summary>
        public DcamApiExecutor ApiExecutor;

        /// <summary>
        /// Dcamにおけるデバイス数
        /// </summary>
        private int m_nDevice;
        /// <summary>
        /// This is 0 before any DcamWrapper.Init call, so IsEmpty and GetDcamModelInfomation then
        /// find no device.
        /// </summary>
        public int NDevice
        {
            get
            {
                return this.m_nDevice;
            }
        }

        #region alt section use Epoc5Th

        /// <summary>
        /// This does nothing if the provider was never created; otherwise it uninitialises the SDK
        /// before stopping the executor thread.
        /// </summary>
        public static void Abort()
        {
            if (m_instance != null)
            {
                DcamSdk.DcamUninit();
                m_instance.ApiExecutor.Abort();
            }
        }

        /// <summary>
        /// This is static and read and written without a lock; a failed call on the executor's
        /// worker resets it to Init, so the next CreateGrabberDevice initialises again.
        /// </summary>
        public static DcamStatus Status = DcamStatus.Init;

        /// <summary>
        /// インスタンスを取得するメソッド
        /// Double-checked lockingパターンで実装
        /// </summary>
        /// <returns>DcamDeviceProviderインスタンス</returns>
        public static DcamDeviceProvider Instace
        {
            get
            {
                if (m_instance == null)
                {
                    lock (m_syncRoot)
                    {
                        if (m_instance == null)
                        {
                            m_instance = new DcamDeviceProvider();
                        }
                    }
                }
                return m_instance;
            }
        }

        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private DcamDeviceProvider()
        {
            DcamDeviceDic = new Dictionary<int, DcamDevice>();
            // The executor starts its thread in its own constructor, so creating the singleton
            // also starts that thread.
            ApiExecutor = new DcamApiExecutor();
        }

        /// <summary>
        /// デバイスタイプを指定してデバイスを作成するメソッド
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        /// <returns>IFrameGrabber</returns>
        /// <exception cref="ArgumentOutOfRangeException">指定されたデバイスが見つからない</exception>
        public IFrameGrabber CreateGrabberDevice(ImageLib.ICaptureDevice.CameraParameter param)
        {
            if (Status == DcamStatus.Init)
            {
                if (DcamWrapper.Init(ref m_nDevice, false) == false)
                {
                    // A failed initialisation returns null rather than throwing, and Status stays
                    // Init, so a later call tries again.
                    return null;
                }
                Status = DcamStatus.Idle;
            }

            bool isEmpty = false;

            isEmpty = IsEmpty(param);

            if (!isEmpty)
            {
                IFrameGrabber frameGrabber = DeviceFactory.CreateGrabberDevice(param);
                return frameGrabber;
            }
            else
            {
                // This is reached only when no connected model string matches the requested
                // information field by field, as DcamWrapper.Open matches it.
                throw new ArgumentOutOfRangeException("can't find" + param.Grabber.Name + param.Grabber.Dcam.information + "device");
            }
        }

        /// <summary>
        /// Dcamにおける罠対策用特殊メソッド
        /// 一度DeviceをCloseするとInitすることが不可能のためDcamDevice作成に問題あり
        /// このメソッド起動後Idle（Init not done）するから注意
        /// この起動は一回限り
        /// </summary>
        /// <returns>機種リスト</returns>
        public List<string> GetDcamModelInfomation()
        {
            List<string> modelList = new List<string>();

            // This initialises even when Status is already Idle; if it fails, the list comes back
            // empty.
            if (DcamWrapper.Init(ref m_nDevice, false) == true)
            {
                Status = DcamStatus.Idle;

                for (int indexDevice = 0; indexDevice < m_nDevice; indexDevice++)
                {
                    modelList.Add(DcamWrapper.GetModelInfo(indexDevice, ","));
                }
            }
            return modelList;
        }
        #region MyRegion
        /// <summary>
        /// This returns true when no index from 0 to NDevice - 1 matches, including when the count
        /// is 0, which makes CreateGrabberDevice throw. For example, with two devices and a match
        /// at index 1, it returns false on the second pass.
        /// </summary>
        private bool IsEmpty(ImageLib.ICaptureDevice.CameraParameter param)
        {
            for (int indexDevice = 0; indexDevice < m_nDevice; indexDevice++)
            {
                // The requested information is matched field by field against the comma-joined
                // model string returned for that index, as DcamWrapper.Open matches it.
                if (DcamWrapper.IsMatchInfo(param.Grabber.Dcam.information, DcamWrapper.GetModelInfo(indexDevice, ",")))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        public override string ToString()
        {
            return @"DcamGrabber";
        }
    }
}
