/*
 * Chooses and builds the frame grabber backend for a CameraParameter from its Grabber.Name. Each
 * name maps to exactly one provider: the AcapLib2 provider for IPMXCL, a dummy device for
 * Nodevice, IPM_Win55 for Keyance, DCAM for two names and AndorSDK3 for three names. Several names
 * therefore share one backend, and any name outside these throws ArgumentOutOfRangeException.
 */
using System;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.GrabberDevice;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dummy;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.IPM_Win55;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber
{
    static class FrameGrabberProvider
    {
        /// <summary>
        /// カメラキャプチャデバイスを生成します。
        /// </summary>
        /// <param name="param">カメラパラメータ</param>
        public static IFrameGrabber CreateFrameGrabber(CameraParameter param)
        {
            // The tests run in order and each branch returns at once, so only the first matching
            // name counts.
            if (param.Grabber.Name == GrabberName.IPMXCL)
            {
                //キャプチャボードを生成
                return AcapLib2DeviceProvider.Instace.CreateGrabberDevice(param);
            }
            else if (param.Grabber.Name == GrabberName.Nodevice)
            {
                //Dummyを生成
                return DummyDeviceProvider.CreateDevice(param);
            }
            else if (param.Grabber.Name == GrabberName.Keyance)
            {
                //Keyanceを生成
                return IPM_Win55DeviceProvider.Instace.CreateGrabberDevice(param);
            }
            else if (param.Grabber.Name == GrabberName.DCam || param.Grabber.Name == GrabberName.DCamSDK4GrabberTB)
            {
                //DCAMを生成
                return Dcam.Provider.Instance.CreateGrabberDevice(param);
            }
            else if (param.Grabber.Name == GrabberName.SC3400 || param.Grabber.Name == GrabberName.AndorSDK3Grabber || param.Grabber.Name == GrabberName.Zyla_5_5)
            {
                //AndorSDK3を生成
                return AndorSDK3.GrabberDevice.Provider.Instance.CreateGrabberDevice(param);
            }
            else
            {
                // Thrown before any provider is touched, so nothing has been created when it
                // fires.
                throw new ArgumentOutOfRangeException("CreateFrameGrabber: can't find the FrameGrabber(API)");
            }
        }
    }
}
