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

        public virtual void Exec(bool isOpen)
        {
            DeviceZMotor.SetPos(IZMotor_Pos.UP);
            DeviceStage.SetPos(0, isOpen ? IStage_Pos.Loader1 : IStage_Pos.Measurement);
        }
    }
}
