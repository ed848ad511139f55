/*
 * Declares what a device manager exposes: one getter per device object, and model objects for the
 * filter wheel, selected channel, stage, Z motor, pinhole disk, beam and MS revolver. Setup goes
 * through CreateDeviceObjects, which takes the serial link and a dummy-device flag, and
 * InitDeviceModelObjects and InitDeviceModelStage, which take the equipment configuration.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public interface IDeviceManageable
    {
        DeviceXXX DeviceXXX { get; }
        RemoteDeviceSerial RemoteDevice { get; }
        IFilterWheel DeviceFW { get; }
        IStage DeviceStage { get; }
        IZMotor DeviceZMotor { get; }
        ICSU DeviceCSU { get; }
        IBeam DeviceBeam { get; }
        IBrightField DeviceBF { get; }
        IMSRevolver DeviceMSRevolver { get; }
        IStageIncubator DeviceStageIncubator { get; }
        ITemperature DeviceTemperatureControl { get; }

        ITemperature2 DeviceTemperatureControl2 { get; }

        ITopStageHeater DeviceTopTopStageHeater { get; }

        /// <summary>The time-out of a device command once connected [ms].</summary>
        int DefaultCommandTimeOutMs { get; }

        IUtility DeviceUtility { get; }
        IUtilityBox DeviceUtilityBox { get; }
        ILaserPowerMonitor DeviceLaserPowerMonitor { get; }
        IAF DeviceAF { get; }
        IAttachment DeviceAttachment { get; }
        ISampleLoadable DeviceSampleLoader { get; }
        IGasMixer DeviceGasMixer { get; }
        FilterWheelModel FilterWheelModel { get; }
        SelectedChannelModel SelectedChannelModel { get; }
        StageModel StageModel { get; }
        ZMotorModel ZMotorModel { get; }
        PinholeDiskModel PinholeDiskModel { get; }
        BeamModel BeamModel { get; }
        MSRevolverModel MSRevolverModel { get; }

        /// <summary>
        /// When isDefaultDummyDevice is true, the implementation decides which devices become
        /// dummies.
        /// </summary>
        void CreateDeviceObjects(RemoteDeviceSerial remote, bool isDefaultDummyDevice);
        void ConnectOtherDevice();
        IEnumerable<ISerialDevice> GetOtherDevices();
        /// <summary>
        /// Same as the parameterless overload, but takes a Type to select which other devices are
        /// returned.
        /// </summary>
        IEnumerable<ISerialDevice> GetOtherDevices(Type targetType);
        void InitDeviceModelObjects(EquipmentConfiguration eqConf);
        /// <summary>
        /// Takes a channel number and a raw command, and returns the reply as a string.
        /// </summary>
        string GetParameterFromDeviceXXX(int ch, string command);

        /// <summary>
        /// Stage setup is a separate call because it also needs the auto-focus retry parameter,
        /// which InitDeviceModelObjects does not take.
        /// </summary>
        void InitDeviceModelStage(EquipmentConfiguration eqConf, AutoFocusRetryParameter autoFocusRetry);
    }
}
