/*
 * Creates the APX_3312 grabber when the camera parameter requests a CameraLink interface with
 * interface name YUHB. Any other combination throws.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AcapLib2
{
    using System;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

    /// <summary>Class for creation Anvel Driver</summary>
    internal class DeviceFactory
    {
        /// <summary>Create grabber device</summary>
        /// <param name="param">camera parameter</param>
        /// <returns>Device manager class</returns>
        internal static APX_3312 CreateGrabberDevice(CameraParameter param)
        {
            // Both conditions must hold. A CameraLink interface with any other interface name is
            // rejected.
            if ((param.Grabber.DeviceInterfaceType == DeviceInterfaceType.CameraLink) &&
                (param.Grabber.DeviceInterfaceName == DeviceInterfaceName.YUHB))
            {
                // Construction opens and configures the board immediately, so the exceptions from
                // APX_3312 setup come out of this call.
                return new APX_3312(param);
            }
            else
            {
                throw new ArgumentOutOfRangeException("CreateGrabberDevice: InterfaceType or InterfaceName is error");
            }
        }
    }
}
