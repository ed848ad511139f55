// Stand-ins for the CQV's extended devices, which no file of this program drives: 008's
// DeviceICMManager creates them. Each answers as a device that is not mounted: its states read
// "not there" (no lens unit, sensors off, no error, no fan fault, temperatures not found), and
// its commands move nothing. Only the members that the program calls are here.
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;

namespace Welbetor.LS.ICM.Devices.StandIn
{
    /// <summary>The water immersion lens unit, not mounted.</summary>
    public class WaterImmersionLensUnit : IWaterImmersionLens
    {
        public WILCondition GetSetupState() => WILCondition.NotExist;

        public void SetSetupState(WILCondition state)
        {
        }

        public void SetAutoSetupState(OnOff state)
        {
        }

        /// <summary>No lens of a unit that is not mounted waits to be pulled from the water.</summary>
        public WILState GetState(WIL unit) => WILState.Connected;

        public void SetActionMode(WIL unit, WILActionMode mode)
        {
        }
    }

    /// <summary>The sensors and error registers (the CQV's system utility, the handling unit's utility), not mounted.</summary>
    public class SystemUtility : ISystemUtility, IHandlingUtility
    {
        public OnOff GetDigitalSensorState(DigitalSensor sensor) => OnOff.Off;

        public int GetErrorID(int index) => 0;

        public bool GetAirBubbles() => false;

        public OnOff GetDigitalSensorStatus(DigitalSensorID id) => OnOff.Off;

        public float GetAnalogSensorStatus(AnalogSensorID id) => 0;

        public DoorHistory GetDoorHistory(CoverDoorCh doorCh) => DoorHistory.None;

        public void SetDoorHistory(CoverDoorCh doorCh, DoorHistory history)
        {
        }
    }

    /// <summary>The temperature control board with its sensors and heaters, not mounted: no sensor is found.</summary>
    public class TemperatureControlBoard : ITemperatureControlSensor, ITemperatureControlHeater, ITemperatureControlBoard
    {
        public float GetCurrentTemp(ThermoSensorID sensor, out EThermoSensorStatus status)
        {
            status = EThermoSensorStatus.NotFound;
            return 0;
        }

        public float GetActualTargetTemp(AnalogHeaterID heater) => 0;
    }

    /// <summary>The extended filter wheel, not mounted: nothing moves.</summary>
    public class ExtendedFilterWheel : IFilterWheelExtended
    {
        public bool IsCachedFilterWheelPosition { get; set; }

        public void SetPos(IFilterWheelCH ch, int position)
        {
        }
    }

    /// <summary>The CSU disk refuge, not mounted: nothing moves.</summary>
    public class DiskRefuge : IDiskRefuge
    {
        public void SetPosition(CSUDiskRefugePosition position)
        {
        }
    }

    /// <summary>
    /// The water supply of the humidifiers, not mounted: no humidifier asks for water, and a pump
    /// started has nothing to pump, so it is done at once.
    /// </summary>
    public class WaterSupply : IWaterSupply
    {
        public IncubationUnit GetPumpUpRequiredUnits() => IncubationUnit.None;

        public IncubationUnit GetPumpOutRequiredUnits() => IncubationUnit.None;

        public void StartPump(IncubationUnit units, bool pumpUp)
        {
        }

        public decimal GetPumpProgress() => 100;

        public void StopPump()
        {
        }

        public void SetAutoControl(IncubationUnit units)
        {
        }
    }

    /// <summary>The solenoid valves (the CQV's, the handling unit's), not mounted: no valve opens.</summary>
    public class SolenoidValve : ISolenoidValve, IHandlingSolenoidValve
    {
        public void SetWaterLine(IncubationUnit units)
        {
        }

        public void SetPosition(SolenoidValveCh ch, OnOff state)
        {
        }
    }

    /// <summary>The cooling fans (the CQV's, the handling unit's), not mounted: none reports a fault.</summary>
    public class CoolingFan : ICoolingFan, IHandlingCoolingFan
    {
        public bool GetFanErrorStatus(ETCCoolingFanChNum ch) => false;

        public CoolingFanStatus GetStatus(CoolingFanCh ch) => CoolingFanStatus.NotConnected;
    }
}
