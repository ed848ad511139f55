/*
 * Keeps one process-wide cache of open cameras keyed by CameraParameter, so callers reuse an
 * accessor instead of building a new one each time. New accessors come from CameraFactory and are
 * opened, and their EachOpen sequences are run, before they are stored. GetCamera returns a cached
 * accessor that is Opened, asks a cached but non-open one to Reset, and creates one when none is
 * cached. ResetCamera closes and drops the cached entry so that GetCamera rebuilds it. Dispose
 * aborts the DCAM and AndorSDK3 libraries and disposes the DCAM provider; the single instance is
 * reached through Instace.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.GrabberDevice;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// カメラキャプチャデバイスを取得 or 開放する
    /// Factoryとの違いは、新規生成かキャパ確保できるか
    /// Factory : 常に新規生成
    /// Provider: 確保済を随時再利用
    /// </summary>
    public class CameraProvider : IDisposable
    {
        #region Variable

        /// <summary>
        /// Volatile so that the unlocked null check in Instace sees a fully published object.
        /// </summary>
        private static volatile CameraProvider instance;
        private Dictionary<CameraParameter, CameraAccessor> cameras;

        #endregion

        #region Constructor
        private CameraProvider()
        {
            // Keys are matched with CameraParameterComparer, so two distinct CameraParameter
            // objects that the comparer treats as equal share one cached camera.
            IEqualityComparer<CameraParameter> comparer = new CameraParameterComparer();
            cameras = new Dictionary<CameraParameter, CameraAccessor>(comparer);
        }
        #endregion

        #region Method

        /// <summary>
        /// カメラを生成します
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        /// <returns>カメラアクセサ</returns>
        public CameraAccessor CreateCamera(CameraParameter param)
        {
            CameraAccessor result = null;

            if (null == param)
            {
                throw new System.ArgumentNullException("param", "null value");
            }

            // A second CreateCamera call for an equal parameter throws instead of returning the
            // cached accessor; GetCamera is the entry point that reuses.
            if (!cameras.ContainsKey(param))
            {
                result = CameraFactory.CreateInstance(param);
                //カメラを開く
                result.IFunction.Open();
                //get/reset操作時に、必要な初期化シーケンスを実行しておく
                result.ISequenceProvider.ExecAll(result, (rt) => { return rt == RequestTiming.EachOpen; });
                // The accessor is added only after Open and the EachOpen sequences succeed, so a
                // failure in either leaves no entry, and a later call tries creation again.
                cameras.Add(param, result);
                return result;
            }
            else
            {
                // The first argument is the message and the second is the parameter name.
                throw new ArgumentException("the camera already exists in the dictionary", "param");
            }
        }

        /// <summary>
        /// カメラの全開放
        /// </summary>
        public void CloseAllCamera()
        {
            // Every cached camera is closed but its entry is kept; GetCamera later finds such an
            // entry not Opened and calls Reset on it.
            foreach (CameraAccessor access in cameras.Values)
            {
                access.IFunction.Close();
            }
        }

        /// <summary>
        /// カメラの再開放
        /// 指定のカメラを開放後、新たに生成してくれます
        /// 全ての機能をリセットしたい時に呼び出してください
        /// （実装はCLOSE->OPENではないが、EXE->OPENしても機能リセット出来ない機能が存在する為、リセットに使っている）
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        /// <returns>カメラアクセサ</returns>
        public CameraAccessor ResetCamera(CameraParameter param)
        {
            CameraAccessor old = null;
            // Close is skipped when the entry is missing, null or already Closed.
            if (cameras.TryGetValue(param, out old) && null != old && old.IFunction.GetStatus() != ECameraStatus.Closed)
            {
                old.IFunction.Close();
            }
            // Removing the entry makes the following GetCamera miss the cache and build, open and
            // store a new accessor through CreateCamera.
            cameras.Remove(param);
            return GetCamera(param);
        }

        /// <summary>
        /// カメラの取得(新規生成or既存アクセサ)
        /// Disposeで開放後は、生成してます
        /// カメラを開放後も使用したい時に呼び出してください。
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        /// <returns>カメラアクセサ</returns>
        public CameraAccessor GetCamera(CameraParameter param)
        {
            CameraAccessor acc = null;
            cameras.TryGetValue(param, out acc);
            //参照出来ない場合、新たにインスタンスを生成する
            if (null == acc)
            {
                // Goes through the singleton; the constructor is private and only Instace calls
                // it, so this is the same object.
                acc = Instace.CreateCamera(param);
            }
            else if (acc.IFunction.GetStatus() != ECameraStatus.Opened)
            {
                // An accessor that exists but is not Opened is replaced by whatever Reset returns,
                // which Reset also writes back into the dictionary.
                acc = acc.IFunction.Reset();
            }
            return acc;

        }

        /// <summary>
        /// カメラの取得。isCameraInUse が true の間(校正の実行中など)は生成も再開放もせず、
        /// 開いている既存のアクセサだけを返す(無ければ null)。false なら GetCamera(param) と同じ。
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        /// <param name="isCameraInUse">カメラを使っている処理があるか</param>
        /// <returns>カメラアクセサ(null もある)</returns>
        public CameraAccessor GetCamera(CameraParameter param, Func<bool> isCameraInUse)
        {
            if (!isCameraInUse())
            {
                return GetCamera(param);
            }
            // While the camera is in use, only the cache is read; nothing is created, opened or
            // reset.
            CameraAccessor acc = null;
            cameras.TryGetValue(param, out acc);
            return acc != null && acc.IFunction.GetStatus() == ECameraStatus.Opened ? acc : null;
        }

        /// <summary>
        /// ライブラリの初期化処理
        /// DCAM・・・ DCAMの初期化 
        /// AndorSDK3・・・ AndorSDK3の初期化
        /// 新規ライブラリ組み込みはこのメソッドを修正して...
        /// </summary>
        public void AbortDeviceInterface()
        {
            //DCamの初期化
            FrameGrabber.Dcam.Provider.Abort();
            //AndorSDK3の初期化
            FrameGrabber.AndorSDK3.GrabberDevice.Provider.Abort();

        }

        public void Dispose()
        {
            AbortDeviceInterface();
            FrameGrabber.Dcam.Provider.Instance.Dispose();
        }

        #endregion

        #region Property

        public static CameraProvider Instace
        {
            get
            {
                // Double-checked locking: the outer check avoids the lock once the instance
                // exists, and the inner check stops two threads that both saw null from creating
                // two instances.
                if (instance == null)
                {
                    //イベント発生時は、おそらくロックされる
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new CameraProvider();
                        }
                    }
                }
                return instance;
            }
        }
        /// <summary>
        /// Static initializers run before any static member is used, so syncRoot is set before
        /// Instace locks on it, even though it is declared after the property.
        /// </summary>
        private static object syncRoot = new Object();

        #endregion

    }
}
