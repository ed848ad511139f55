/*
 * Hands out one shared provider through Instace and creates grabber devices through the common
 * device factory only after the IPM board query confirms that the requested board exists.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.IPM_Win55
{
    using System;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

    /// <summary>
    /// IPM フレームグラバ管理クラス
    /// </summary>
    internal class IPM_Win55DeviceProvider
    {
        private static readonly object syncRoot = new object();
        private static volatile IPM_Win55DeviceProvider instance;

        public static IPM_Win55DeviceProvider Instace
        {
            get
            {
                // volatile makes this unlocked check see a fully published instance, and the
                // second check inside the lock stops two racing threads from each creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new IPM_Win55DeviceProvider();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// グラバデバイスの新規作成(パラメータのボード番号のボードが無ければ生成しない)
        /// </summary>
        public IFrameGrabber CreateGrabberDevice(CameraParameter param)
        {
            var boardInfo = new IPM_Win55.BoardInfo();
            // A query result of 0 counts as failure; board numbers start at 0, so with 2 boards
            // only DeviceID 0 and 1 pass.
            if (IPM_Win55.IPM_Win55Wrapper.IpmGetBordInfo(ref boardInfo) == 0 || param.Grabber.CameraLink.DeviceID >= boardInfo.nBoardNum)
            {
                throw new ArgumentOutOfRangeException("can't find" + param.Grabber.Name.ToString() + "device");
            }
            return Common.DeviceFactory.CreateGrabberDevice(param);
        }

        public override string ToString()
        {
            return "KeyanceGrabber";
        }
    }
}
