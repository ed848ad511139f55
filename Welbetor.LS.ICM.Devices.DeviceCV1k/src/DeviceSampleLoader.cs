using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 試料の出し入れ。Z を上げてから、ステージをローダー位置(試料扉が開く)または測定位置へ動かす。
    /// </summary>
    public class DeviceSampleLoader : ISampleLoadable
    {
        public IStage DeviceStage { get; set; }

        public IZMotor DeviceZMotor { get; set; }

        /// <summary>What the sample door went through since the history was last cleared.</summary>
        private DoorHistory doorHistory = DoorHistory.None;

        public virtual void Exec(bool isOpen)
        {
            DeviceZMotor.SetPos(IZMotor_Pos.UP);
            DeviceStage.SetPos(0, isOpen ? IStage_Pos.Loader1 : IStage_Pos.Measurement);
            RecordDoor(isOpen);
        }

        /// <summary>
        /// The door is moved by Exec only, so its history is what Exec did: Opened once it was
        /// opened (also when it was closed again), Closed when it was only closed.
        /// </summary>
        public DoorHistory GetSampleDoorOpenHistory(bool clear)
        {
            var history = this.doorHistory;
            if (clear)
            {
                this.doorHistory = DoorHistory.None;
            }
            return history;
        }

        protected void RecordDoor(bool isOpen)
        {
            if (isOpen || this.doorHistory == DoorHistory.None)
            {
                this.doorHistory = isOpen ? DoorHistory.Opened : DoorHistory.Closed;
            }
        }
    }
}
