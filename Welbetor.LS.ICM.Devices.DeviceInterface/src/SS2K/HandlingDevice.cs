namespace Welbetor.LS.ICM.Devices.DeviceInterface.SS2K
{
    /// <summary>
    /// The device functions of the handling (cell sampler) unit. No file of this program drives a
    /// handling unit or creates an implementation: without one the program runs with the unit not
    /// mounted (the cell sampler's IHandlingAccessor is null).
    /// </summary>
    public interface IHandlingDeviceFunctions
    {
        /// <summary>The unit's gas mixer.</summary>
        IGasMixer GasMixer { get; }

        /// <summary>The unit's stage incubator.</summary>
        IStageIncubator StageIncubator { get; }
    }

    /// <summary>
    /// The handling unit as the equipment status reads it (the device manager of the unit).
    /// Nothing in this program creates one.
    /// </summary>
    public interface IHandlingDeviceManageable
    {
        /// <summary>The unit's gas mixer.</summary>
        IGasMixer GasMixer { get; }
    }

    /// <summary>
    /// The state of the handling unit's trash can (waste container); the handling equipment
    /// status implements it. No caller here reads through the interface.
    /// </summary>
    public interface ITrashCanStatus
    {
    }
}
