using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.CellSamplerToolInterface
{
    /// <summary>
    /// Access to the handling unit: its device functions and its cover sensors. No file of this
    /// program drives the unit: the cell sampler creates its stand-in (stubs/Devices).
    /// </summary>
    public interface IHandlingDeviceAccessor
    {
        /// <summary>The unit's device functions.</summary>
        IHandlingDeviceFunctions Function { get; }

        /// <summary>Where the cover door of a channel is.</summary>
        CoverDoorPosition GetCoverSensor(CoverDoorCh doorCh);

        /// <summary>Moves the dispenser to the position.</summary>
        void MoveOnPosition(DispenserXPosition x, DispenserYPosition y);

        /// <summary>Moves the dispenser back to the observation position.</summary>
        void MoveOnObservationPosition();

        /// <summary>Looks at each tip of the holder for the sample it took up; says what was found, or why not.</summary>
        string CheckTips(EHandlingSampleContainerType holder);
    }

    /// <summary>
    /// The environment (temperature, CO2, humidity) monitor the cell sampler tool reads; the
    /// equipment status implements it. No caller here reads through the interface.
    /// </summary>
    public interface IEnvironmentMonitor
    {
    }
}
