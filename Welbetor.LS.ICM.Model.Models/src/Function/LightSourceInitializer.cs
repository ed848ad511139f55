using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.Function
{
    /// <summary>
    /// Brings every light source of the equipment into its starting state: shutters closed, each
    /// fitted laser switched on (IsStart) or off at its default power, the bright field lamp off
    /// with its default intensity, and laser enhancement off where the machine has it (the protocol
    /// sets it afterwards).
    /// </summary>
    public class LightSourceInitializer
    {
        public IBeam DeviceBeam { get; set; }

        public IBrightField DeviceBF { get; set; }

        public IUtility DeviceUtility { get; set; }

        public LightSourceList LightSourceList { get; set; }

        public bool HasLaserEnhancement { get; set; }

        public bool IsStart { get; set; }

        public void InitializeAllLightSource()
        {
            foreach (ILightSource source in this.LightSourceList)
            {
                if (source is Laser)
                {
                    InitializeLaser((Laser)source);
                }
                else if (source is Lamp)
                {
                    this.DeviceBF.SetPower(0);
                    this.DeviceBF.SetIntensity(this.IsStart ? (int)(source.Power.Default + 0.5m) : 0);
                }
            }
            if (this.HasLaserEnhancement)
            {
                this.DeviceBeam.SetLaserEnhancement(0);
            }
        }

        /// <summary>
        /// A laser that the utility board reports as not fitted is left alone.
        /// </summary>
        private void InitializeLaser(Laser laser)
        {
            int index = laser.LightSourceIndex;
            int laserType = this.DeviceUtility.GetLaserType(index);
            if (this.DeviceUtility.IsLaserNone(laserType))
            {
                return;
            }
            this.DeviceBeam.SetSH(index, 0);
            if (this.DeviceUtility.IsLegacyTypeLaser(laserType))
            {
                this.DeviceBeam.SetPower(index, this.IsStart ? 2 : 0);
            }
            else
            {
                this.DeviceBeam.SetIntensity(index, this.IsStart ? (float)laser.Power.Default : 0f);
            }
        }
    }
}
