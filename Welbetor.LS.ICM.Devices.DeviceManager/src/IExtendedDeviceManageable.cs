using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// A device manager with the CQV's extended devices. The ICM's DeviceICMManager implements it
    /// with the stand-ins of the extended devices (no file of this program drives one: they answer
    /// as not mounted), so the callers reach its gas mixer and temperature devices through it; the
    /// CV1000's DeviceManager does not implement it.
    /// </summary>
    public interface IExtendedDeviceManageable : IDeviceManageable
    {
        IWaterImmersionLens DeviceWaterImmersionLens { get; }
        ISystemUtility DeviceSystemUtility { get; }
        ITemperatureControlSensor DeviceTemperatureContorolSensor { get; }
        ITemperatureControlHeater DeviceTemperatureControlHeater { get; }
        ITemperatureControlBoard DeviceTemperatureControlBoard { get; }
        IFilterWheelExtended DeviceFWExtended { get; }
        IDiskRefuge DeviceDiskRefuge { get; }
        IWaterSupply DeviceWaterSupply { get; }
        ISolenoidValve DeviceSolenoidValve { get; }
        ICoolingFan DeviceCoolingFan { get; }
    }
}
