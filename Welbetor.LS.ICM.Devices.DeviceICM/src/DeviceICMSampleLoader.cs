/*
 * Exec casts DeviceUtility to DeviceICMUtility, so that property must be set to one before Exec
 * runs. When opening, the Z move comes before the lock and door commands.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の試料の出し入れ。開けるときは Z を上げ、扉のロックを外して扉を開け、
    /// 閉めるときは扉を閉めてロックする。扉の開閉はステージ位置(開いていればローダー位置)で確かめ、
    /// すでにその状態なら送らない。
    /// </summary>
    public class DeviceICMSampleLoader : DeviceSampleLoader
    {
        public IUtility DeviceUtility { get; set; }

        public override void Exec(bool isOpen)
        {
            var utility = (DeviceICMUtility)DeviceUtility;
            if (isOpen)
            {
                DeviceZMotor.SetPos(IZMotor_Pos.UP);
                utility.SetIsDoorLocked(false);
            }
            // The door counts as open exactly when stage 0 is at Loader1. Example: opening while
            // the stage is already at Loader1 skips the open command.
            if ((DeviceStage.GetPos(0) == IStage_Pos.Loader1) != isOpen)
            {
                utility.SetDoorOpened(isOpen);
            }
            if (!isOpen)
            {
                utility.SetIsDoorLocked(true);
            }
            RecordDoor(isOpen);
        }
    }
}
