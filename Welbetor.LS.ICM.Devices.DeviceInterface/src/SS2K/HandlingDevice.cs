using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;

namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// The device functions of the handling (cell sampler) unit. No file of this program drives a
    /// handling unit: the cell sampler's IHandlingAccessor is a stand-in (stubs/Devices) that
    /// answers as a unit that is not mounted.
    /// </summary>
    public interface IHandlingDeviceFunctions
    {
        /// <summary>The unit's gas mixer.</summary>
        IHandlingGasMixer GasMixer { get; }

        /// <summary>The unit's stage incubator.</summary>
        IStageIncubator StageIncubator { get; }

        /// <summary>The sample rack (the collection side's incubator).</summary>
        ISampleRackUnit SampleRackUnit { get; }

        /// <summary>The gas flow controller of the CO2 lines.</summary>
        IHandlingFlowController FlowController { get; }

        /// <summary>The solenoid valves (CO2 and water lines).</summary>
        IHandlingSolenoidValve SolenoidValve { get; }

        /// <summary>The attachment sensors of the sample rack.</summary>
        IHandlingAttachment Attchment { get; }

        /// <summary>The unit's sensors and door history.</summary>
        IHandlingUtility Utility { get; }

        /// <summary>The cooling fans of the Peltier control.</summary>
        IHandlingCoolingFan CoolingFan { get; }

        /// <summary>The Peltier (temperature) controller.</summary>
        IHandlingPeltierController PeltierController { get; }
    }

    /// <summary>
    /// The handling unit as the equipment status reads it (the device manager of the unit).
    /// </summary>
    public interface IHandlingDeviceManageable : IHandlingDeviceFunctions
    {
        /// <summary>The water supplier of the humidifiers.</summary>
        IWaterSupplier WaterSupplier { get; }
    }

    /// <summary>
    /// The water supply of the incubators' humidifiers (the handling unit's or the CQV's).
    /// </summary>
    public interface IWaterSupplier
    {
        /// <summary>The units whose humidifier is short of water.</summary>
        IncubationUnit GetPumpUpRequiredUnits();

        /// <summary>The units whose humidifier still holds water.</summary>
        IncubationUnit GetPumpOutRequiredUnits();

        /// <summary>Starts pumping water into (pumpUp) or out of the units' humidifiers.</summary>
        void StartPump(IncubationUnit units, bool pumpUp);

        /// <summary>How far the running pump has come [%] (100: done).</summary>
        decimal GetPumpProgress();

        /// <summary>Stops the pump.</summary>
        void StopPump();

        /// <summary>The units whose humidifier keeps its water level by itself (None: none).</summary>
        void SetAutoControl(IncubationUnit units);
    }

    /// <summary>The valves that open the water line of an incubator.</summary>
    public interface IWaterLineValve
    {
        /// <summary>Opens the water lines of the units and closes the others.</summary>
        void SetWaterLine(IncubationUnit units);
    }

    /// <summary>The sensor of air bubbles in the water supply line.</summary>
    public interface IAirBubbleSensor
    {
        /// <summary>Whether air bubbles are in the line.</summary>
        bool GetAirBubbles();
    }
}

namespace Welbetor.LS.ICM.Devices.DeviceInterface.SS2K
{
    /// <summary>The handling unit's gas mixer (three mixing channels, the CO2 pump).</summary>
    public interface IHandlingGasMixer : IGasMixer
    {
        void SetCO2Pump(OnOff state);

        void SetCO2Conc(float concentration_percent, float flow_mlPerMin);

        float GetCO2Conc();

        /// <summary>The channel's status ("0": normal).</summary>
        string GetGasMixerStatus(GasMixerControllerCh ch);
    }

    /// <summary>The gas flow controller.</summary>
    public interface IHandlingFlowController
    {
        /// <summary>The controller's status ("0": normal).</summary>
        string GetGasMixerStatus(GasMixerControllerCh ch);

        void SetFlow(GasMixerFlowCh ch, float flow_mlPerMin);
    }

    /// <summary>The solenoid valves.</summary>
    public interface IHandlingSolenoidValve : IWaterLineValve
    {
        void SetPosition(SolenoidValveCh ch, OnOff state);
    }

    /// <summary>The attachment sensors of the sample rack.</summary>
    public interface IHandlingAttachment
    {
        /// <summary>The ID of the attachment at the place (0: none).</summary>
        int GetSampleRackType(SampleRackType place);
    }

    /// <summary>The unit's sensors and door history.</summary>
    public interface IHandlingUtility : IAirBubbleSensor
    {
        OnOff GetDigitalSensorStatus(DigitalSensorID id);

        float GetAnalogSensorStatus(AnalogSensorID id);

        DoorHistory GetDoorHistory(CoverDoorCh doorCh);

        void SetDoorHistory(CoverDoorCh doorCh, DoorHistory history);
    }

    /// <summary>The cooling fans.</summary>
    public interface IHandlingCoolingFan
    {
        CoolingFanStatus GetStatus(CoolingFanCh ch);
    }

    /// <summary>The Peltier controller.</summary>
    public interface IHandlingPeltierController
    {
        OnOff GetAutoControl();

        PeltierStatus GetStatus();

        OnOff GetConduction();
    }

    /// <summary>The sample rack of the collection side.</summary>
    public interface ISampleRackUnit
    {
    }

    /// <summary>
    /// The state of the handling unit's trash can (waste container); the handling equipment
    /// status implements it. No caller here reads through the interface.
    /// </summary>
    public interface ITrashCanStatus
    {
    }
}
