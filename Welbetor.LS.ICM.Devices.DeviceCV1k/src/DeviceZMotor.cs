/*
 * Drives the Z (focus) motor by turning each call into one ZM_* command on channel 1, reading
 * through QueryInt and writing through Write of the DeviceXXX base.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// Z(フォーカス)モーター(ZM_* コマンド)
    /// </summary>
    public class DeviceZMotor : DeviceXXX, IZMotor
    {
        public DeviceZMotor(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public int GetMove()
        {
            return QueryInt("ZM_MOVE", 1);
        }

        public void SetMove(int pulse)
        {
            Write("ZM_MOVE", 1, pulse);
        }

        public void SetMovePlus(int pulse)
        {
            Write("ZM_MOVE+", 1, pulse);
        }

        public void SetPos(IZMotor_Pos pos)
        {
            Write("ZM_POS", 1, (int)pos);
        }

        /// <summary>
        /// The cast keeps numeric values, so IZMotor.Z_Pos and IZMotor_Pos must keep matching
        /// numbers for the same position.
        /// </summary>
        public void SetPos(IZMotor.Z_Pos pos)
        {
            SetPos((IZMotor_Pos)pos);
        }

        public void SetSpeed(int speed)
        {
            Write("ZM_SPEED", 1, speed);
        }
    }
}
