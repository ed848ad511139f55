/*
 * Grabber library names held in GrabberItem.Name, compared by CameraParameterComparer and shown in
 * the IPM board error message.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems
{
    /// <summary>
    /// フレームグラバ(取り込みライブラリ)名
    /// </summary>
    public enum GrabberName
    {
#pragma warning disable 1591
        /// <summary>
        /// Value 0, so a new GrabberItem holds Nodevice until a name is set.
        /// </summary>
        Nodevice,
        DummyFrameGrabber,
        IPMXCL,
        Keyance,
        DCam,
        DCamSDK4GrabberTB,
        SC3400,
        AndorSDK3Grabber,
        Zyla_5_5,
        PCIe8G,
        SLE64,
        Clp1GrabberCOM,
        Clp1GrabberDATFullDuplex,
        LightSheetScope,
        /// <summary>FrameGrabber.exe に Andor SDK3 のサービスを立てさせる名前</summary>
        Andor,
        /// <summary>FrameGrabber.exe に DCAM のサービスを立てさせる名前</summary>
        Hamamatsu,
#pragma warning restore 1591
    }
}
