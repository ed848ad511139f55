using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// A device manager with the CQV's extended devices. The program's DeviceManager does not
    /// implement it, so MainViewModel.ExtendedDeviceManager is null: the extended devices are not
    /// mounted.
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
