/*
 * Maps the grabber name in a CameraParameter to a concrete IFrameGrabber. Two names go to
 * library-specific factories, two build a DcamGrabber and three build an AndorGrabber; any other
 * name throws.
 */
using System;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common
{
    /// <summary>
    /// 各ライブラリの管理クラスが、デバイスの存在を確かめた後にグラバを生成する
    /// </summary>
    internal static class DeviceFactory
    {
        /// <summary>パラメータのグラバ名に応じたグラバを生成する</summary>
        internal static IFrameGrabber CreateGrabberDevice(CameraParameter param)
        {
            switch (param.Grabber.Name)
            {
                case GrabberName.IPMXCL:
                    return AcapLib2.DeviceFactory.CreateGrabberDevice(param);
                case GrabberName.Keyance:
                    return IPM_Win55.DeviceFactory.CreateGrabberDevice(param);
                case GrabberName.DCam:
                case GrabberName.DCamSDK4GrabberTB:
                    // Both DCAM names share one class, so any difference between them must come
                    // from the parameters.
                    return new Dcam.DcamGrabber(param);
                case GrabberName.SC3400:
                case GrabberName.AndorSDK3Grabber:
                case GrabberName.Zyla_5_5:
                    // Three names share AndorGrabber. A further model of this family needs only
                    // another case label here.
                    return new AndorSDK3.GrabberDevice.AndorGrabber(param);
                default:
                    throw new ArgumentOutOfRangeException("CreateGrabberDevice: GrabberName " + param.Grabber.Name + " is error");
            }
        }
    }
}
