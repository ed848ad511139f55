using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Model.CellSamplerToolInterface
{
    /// <summary>
    /// The device functions of the handling (cell sampler) unit. No file of this program drives a
    /// handling unit or creates an implementation: without one the program runs with the unit not
    /// mounted (CellSamplerViewModel.IHandlingAccessor is null).
    /// </summary>
    public interface IHandlingDeviceFunctions
    {
        /// <summary>The unit's gas mixer.</summary>
        IGasMixer GasMixer { get; }

        /// <summary>The unit's stage incubator.</summary>
        IStageIncubator StageIncubator { get; }
    }

    /// <summary>
    /// Access to the handling unit: its device functions and its cover sensors. Handed in by the
    /// cell sampler tool; nothing in this program creates one.
    /// </summary>
    public interface IHandlingDeviceAccessor
    {
        /// <summary>The unit's device functions.</summary>
        IHandlingDeviceFunctions Function { get; }

        /// <summary>Where the cover door of a channel is.</summary>
        CoverDoorPosition GetCoverSensor(CoverDoorCh doorCh);
    }
}
