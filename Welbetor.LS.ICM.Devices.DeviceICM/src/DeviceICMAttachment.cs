/*
 * Reads an attachment type code with one AT_TYPE query on the caller's channel.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のアタッチメント(AT_TYPE コマンド)
    /// </summary>
    public class DeviceICMAttachment : DeviceXXX, IAttachment
    {
        public DeviceICMAttachment(RemoteDeviceSerial remote) : base(remote)
        {
        }

        /// <summary>
        /// This is an overload with an int parameter, so object.GetType() still returns the runtime
        /// type.
        /// </summary>
        public int GetType(int ch)
        {
            return QueryInt("AT_TYPE", ch);
        }
    }
}
