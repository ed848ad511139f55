// Stand-in for the handling (cell sampler) unit, which no file of this program drives: 028's
// CellSamplerViewModel creates it as its IHandlingAccessor. It answers as a unit that is not
// mounted: its gas mixer's port is not open and its channels report "not connected", its sensors
// read off, its Peltier controller does not conduct, the tips cannot be checked, and its
// commands (moves, valves, pumps, cleaning) do nothing. Only the members that the program calls
// are here.
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.StandIn
{
    /// <summary>The handling unit, not mounted, with its device functions.</summary>
    public class HandlingUnit : IHandlingDeviceAccessor, IHandlingDeviceManageable
    {
        private readonly HandlingGasMixer gasMixer = new HandlingGasMixer();
        private readonly Incubator incubator = new Incubator();

        public IHandlingDeviceFunctions Function => this;

        public IHandlingGasMixer GasMixer => this.gasMixer;

        public IStageIncubator StageIncubator => this.incubator;

        public ISampleRackUnit SampleRackUnit => this.incubator;

        public IHandlingFlowController FlowController => this.gasMixer;

        public IHandlingSolenoidValve SolenoidValve { get; } = new SolenoidValve();

        public IHandlingAttachment Attchment { get; } = new SampleRackAttachment();

        public IHandlingUtility Utility { get; } = new SystemUtility();

        public IHandlingCoolingFan CoolingFan { get; } = new CoolingFan();

        public IHandlingPeltierController PeltierController { get; } = new PeltierController();

        public IWaterSupplier WaterSupplier { get; } = new WaterSupply();

        public CoverDoorPosition GetCoverSensor(CoverDoorCh doorCh) => CoverDoorPosition.CLOSE_Position;

        public void MoveOnPosition(DispenserXPosition x, DispenserYPosition y)
        {
        }

        public void MoveOnObservationPosition()
        {
        }

        public string CheckTips(EHandlingSampleContainerType holder) => "The handling unit is not mounted: the tips cannot be checked.";
    }

    /// <summary>The unit's gas mixer and gas flow controller: the port is not open.</summary>
    public class HandlingGasMixer : IHandlingGasMixer, IHandlingFlowController
    {
        private const string Not_Connected = "Not connected";

        public bool IsOpen => false;

        public bool IsDummy => false;

        /// <summary>No port opens: the mixer is not mounted.</summary>
        public void Connect(string portName = null)
        {
        }

        public void Disconnect()
        {
        }

        public object GetDevice() => null;

        public string GetVersion() => Not_Connected;

        public List<float> GetCO2Conc(int ch) => new List<float>();

        public OnOff GetConcentrationAutoCtrlState() => OnOff.Off;

        public void SetConcentrationAutoCtrlState(OnOff state)
        {
        }

        public void SetTargetConcentration(float concentration_percent)
        {
        }

        public void SetTargetFlowRate(float flowRate)
        {
        }

        public void SetCO2Pump(OnOff state)
        {
        }

        public void SetCO2Conc(float concentration_percent, float flow_mlPerMin)
        {
        }

        public float GetCO2Conc() => 0;

        public string GetGasMixerStatus(GasMixerControllerCh ch) => Not_Connected;

        public void SetFlow(GasMixerFlowCh ch, float flow_mlPerMin)
        {
        }
    }

    /// <summary>The unit's incubators (the stage's, the sample rack's): nothing to read, nothing cleaned.</summary>
    public class Incubator : IStageIncubator, ISampleRackUnit, IIncubatorFunction
    {
        public float GetCurrentCo2() => 0;

        public int GetDaData(EStageIncubatorDaCtrlChNum ch) => 0;

        public int GetPumpOn() => 0;

        public void SetMFCTarget(int value)
        {
        }

        public void SetCo2Target(float co2)
        {
        }

        public void Clean()
        {
        }
    }

    /// <summary>The sample rack's attachment sensors: no attachment anywhere.</summary>
    public class SampleRackAttachment : IHandlingAttachment
    {
        public int GetSampleRackType(SampleRackType place) => 0;
    }

    /// <summary>The Peltier controller: off, not conducting, not connected.</summary>
    public class PeltierController : IHandlingPeltierController
    {
        public OnOff GetAutoControl() => OnOff.Off;

        public PeltierStatus GetStatus() => PeltierStatus.NotConnected;

        public OnOff GetConduction() => OnOff.Off;
    }
}
