/*
 * Treats two parameters as the same camera when the model, combined settings file path, grabber,
 * board number, channel and DCAM information all match, and supplies a hash consistent with that.
 */
using System.Collections.Generic;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 同じカメラ(同じ機種が同じ接続先に繋がっている)を指すパラメータを等しいとみなす
    /// </summary>
    public class CameraParameterComparer : IEqualityComparer<CameraParameter>
    {
        /// <summary>等しいか</summary>
        public bool Equals(CameraParameter x, CameraParameter y)
        {
            // The same reference, including both null, is equal.
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.Camera.Name == y.Camera.Name
                && x.Camera.CamIniFile == y.Camera.CamIniFile
                && x.Grabber.Name == y.Grabber.Name
                && x.Grabber.CameraLink.DeviceID == y.Grabber.CameraLink.DeviceID
                && x.Grabber.CameraLink.Channel == y.Grabber.CameraLink.Channel
                && x.Grabber.Dcam.information == y.Grabber.Dcam.information;
        }

        /// <summary>ハッシュ値</summary>
        public int GetHashCode(CameraParameter obj)
        {
            // Hashes only fields that Equals also compares, so equal parameters always hash alike;
            // the shifts place grabber name and channel in other bits than model and board.
            return obj.Camera.Name.GetHashCode() ^ (obj.Grabber.Name.GetHashCode() << 8)
                ^ obj.Grabber.CameraLink.DeviceID ^ (obj.Grabber.CameraLink.Channel << 16);
        }
    }
}
