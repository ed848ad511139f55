using System;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The water supply of the incubators' humidifiers: pumps water into (pump up) or out of
    /// (pump out) the humidifiers of the chosen incubation units, one run at a time, and hands the
    /// units to the supplier's automatic level control. The devices are asked for through the
    /// getters each time, so a reconnected device is used.
    /// </summary>
    public class WaterFlowController
    {
        private readonly Func<IWaterLineValve> getSolenoidValveState;
        private readonly Func<IWaterSupplier> getWaterSupply;
        private readonly Func<IAirBubbleSensor> getUtility;
        private readonly WaterSupplierInfo waterSupplierInfo;
        private CancellationTokenSource running;

        public WaterFlowController(Func<IWaterLineValve> getSolenoidValveState, Func<IWaterSupplier> getWaterSupply, Func<IAirBubbleSensor> getUtility, WaterSupplierInfo waterSupplierInfo)
        {
            this.getSolenoidValveState = getSolenoidValveState;
            this.getWaterSupply = getWaterSupply;
            this.getUtility = getUtility;
            this.waterSupplierInfo = waterSupplierInfo;
        }

        /// <summary>The units whose humidifier is short of water.</summary>
        public IncubationUnit PumpUpRequiredUnits => this.getWaterSupply().GetPumpUpRequiredUnits();

        /// <summary>The units whose humidifier still holds water.</summary>
        public IncubationUnit PumpOutRequiredUnits => this.getWaterSupply().GetPumpOutRequiredUnits();

        /// <summary>Whether air bubbles were in the line when last read (UpdateAirBubbles).</summary>
        public bool IsAirBubblesWarning { get; private set; }

        /// <summary>No pump up or pump out is running.</summary>
        public bool IsIdle => this.running == null;

        public void UpdateAirBubbles()
        {
            this.IsAirBubblesWarning = this.getUtility().GetAirBubbles();
        }

        public Task PumpUpAsync(IncubationUnit targets, IProgress<decimal> progress = null) => PumpAsync(targets, true, progress);

        public Task PumpOutAsync(IncubationUnit targets, IProgress<decimal> progress = null) => PumpAsync(targets, false, progress);

        /// <summary>The units keep their water level by themselves from now (None: none).</summary>
        public void AutoControlOn(IncubationUnit targets)
        {
            this.getWaterSupply().SetAutoControl(targets);
        }

        /// <summary>
        /// Stops a running pump (its task ends as canceled) and closes the water lines; when the
        /// program closes (closingActions) the automatic level control is switched off too.
        /// </summary>
        public void StopAll(bool closingActions)
        {
            this.running?.Cancel();
            this.getWaterSupply().StopPump();
            this.getSolenoidValveState().SetWaterLine(IncubationUnit.None);
            if (closingActions)
            {
                this.getWaterSupply().SetAutoControl(IncubationUnit.None);
            }
        }

        /// <summary>
        /// Opens the units' water lines and runs the pump until it reports 100 %, reading its
        /// progress every PumpPollingMilliseconds; the lines are closed again at the end.
        /// </summary>
        private Task PumpAsync(IncubationUnit targets, bool pumpUp, IProgress<decimal> progress)
        {
            var cancellation = new CancellationTokenSource();
            this.running = cancellation;
            return Task.Run(() =>
            {
                try
                {
                    this.getSolenoidValveState().SetWaterLine(targets);
                    this.getWaterSupply().StartPump(targets, pumpUp);
                    decimal percent;
                    do
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        Thread.Sleep(this.waterSupplierInfo.PumpPollingMilliseconds);
                        percent = this.getWaterSupply().GetPumpProgress();
                        progress?.Report(percent);
                    }
                    while (percent < 100);
                    this.getSolenoidValveState().SetWaterLine(IncubationUnit.None);
                }
                finally
                {
                    if (this.running == cancellation)
                    {
                        this.running = null;
                    }
                }
            }, cancellation.Token);
        }
    }

    /// <summary>
    /// The CQV's water flow: the same control through the CQV's extended devices (its water
    /// supply, solenoid valve and system utility).
    /// </summary>
    public class WaterFlowControllerCQV : WaterFlowController
    {
        public WaterFlowControllerCQV(Func<IWaterLineValve> getSolenoidValveState, Func<IWaterSupplier> getWaterSupply, Func<IAirBubbleSensor> getUtility, WaterSupplierInfo waterSupplierInfo)
            : base(getSolenoidValveState, getWaterSupply, getUtility, waterSupplierInfo)
        {
        }
    }
}
