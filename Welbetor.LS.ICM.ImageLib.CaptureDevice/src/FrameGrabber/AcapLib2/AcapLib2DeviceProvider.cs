/*
 * Checks whether an APX-3312 board is installed and, if so, builds the grabber device through a
 * factory. Instace gives a lazily created single instance using double-checked locking on
 * syncRoot.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2
{
    using System;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

    /// <summary>
    /// フレームグラバ管理クラス
    /// </summary>
    internal class AcapLib2DeviceProvider
    {
        #region シングルトン
        /// <summary>
        ///ロックオブジェクト
        /// </summary>
        private static object syncRoot = new object();
        
        /// <summary>
        /// volatile ensures a thread that sees a non-null instance outside the lock also sees it
        /// fully constructed.
        /// </summary>
        private static volatile AcapLib2DeviceProvider instance;
        public static AcapLib2DeviceProvider Instace
        {
            get 
            {
                if (instance == null) 
                {
                    lock (syncRoot) 
                    {
                        if (instance == null) 
                            instance = new AcapLib2DeviceProvider();
                    }
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// グラバデバイスの新規作成
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public IFrameGrabber CreateGrabberDevice(CameraParameter param)
        {
            // IsEmpty returns true when no APX-3312 board is listed, which leads to the exception
            // below.
            if (!IsEmpty(param))
            {
                return Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common.DeviceFactory.CreateGrabberDevice(param);
            }
            else
            {
                throw new ArgumentOutOfRangeException( "can't find" + param.Grabber.Name.ToString() + "device");
            }
        }

        /// <summary>
        /// APX-3312ボードが存在しないかどうかをチェックする
        /// </summary>
        /// <returns></returns>
        private static bool IsEmpty(CameraParameter param)
        {
            // The AcapGetBoardInfo result is not checked. If it reports zero boards the loop does
            // not run and the method returns true.
            AcapLib2.ACAPBOARDINFO boardInfo = new AcapLib2.ACAPBOARDINFO();
            // ボード情報の取得
            AcapLib2.AcapGetBoardInfo(ref boardInfo);

            // APX-3312ボードがあるかどうかをチェックする
            for (int i = 0; i < boardInfo.nBoardNum; i++)
            {
                // Requires an exact, case-sensitive match of the whole board name.
                if (boardInfo.stBoardIndex[i].pBoardName == "APX-3312")
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            // Returns the same fixed label for every instance.
            return "AvalDataGrabber";
        }
    }
}
