/*
 * Adapts the DeviceCV1k utility driver to the ICM, where the door lock and the laser settings sit
 * on other boards. The overridden members forward to UtilityBox and BeamUtility. Both properties
 * must be assigned before those members are called, because the constructor does not set them.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のユーティリティ(SYS_* コマンド、チャンネル 1)。レーザーの項目はビームコンバイナーへ、
    /// 扉のロックはユーティリティボックスへ渡す。
    /// </summary>
    public class DeviceICMUtility : DeviceUtility
    {
        public DeviceICMUtility(RemoteDeviceSerial remote) : base(remote, 1)
        {
        }

        public DeviceICMBeamCombiner BeamUtility { get; set; }

        public DeviceICMUtilityBox UtilityBox { get; set; }

        public override bool GetIsDoorLocked()
        {
            return UtilityBox.GetIsDoorLocked();
        }

        public override void SetIsDoorLocked(bool isLocked)
        {
            UtilityBox.SetIsDoorLocked(isLocked);
        }

        public override int GetLaserType(int ch)
        {
            return BeamUtility.GetLaserType(ch);
        }

        public override int GetLaserThreshH(int ch)
        {
            return BeamUtility.GetLaserThreshH(ch);
        }

        public override int GetLaserThreshL(int ch)
        {
            return BeamUtility.GetLaserThreshL(ch);
        }

        public override void SetLaserThreshH(int ch, int value)
        {
            BeamUtility.SetLaserThreshH(ch, value);
        }

        public override void SetLaserThreshL(int ch, int value)
        {
            BeamUtility.SetLaserThreshL(ch, value);
        }

        /// <summary>
        /// 試料扉を開ける(true)/閉める(false)。
        /// </summary>
        public void SetDoorOpened(bool isOpened)
        {
            // 1 opens and 0 closes, sent on this object's own channel. DeviceICMSampleLoader sends
            // it only when the stage position shows the door is in the other state.
            Write("SYS_DOOROPEN", Ch, isOpened ? 1 : 0);
        }
    }
}
