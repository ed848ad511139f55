using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// The incubators of the handling unit: the stage's, and the collection side's (the sample
    /// rack).
    /// </summary>
    public enum IncubatorType
    {
        Stage,
        Collection,
    }

    /// <summary>
    /// Gives the cleaning function of the handling unit's incubator of a type. The function is the
    /// one the incubator's device offers (IIncubatorFunction).
    /// </summary>
    public class IncubatorFunctionSelector
    {
        private readonly IStageIncubator stageIncubator;
        private readonly ISampleRackUnit sampleRackUnit;

        /// <param name="systemSetting">the system setting (no incubator's function here reads it)</param>
        public IncubatorFunctionSelector(IStageIncubator stageIncubator, ISampleRackUnit sampleRackUnit, SystemSetting systemSetting)
        {
            this.stageIncubator = stageIncubator;
            this.sampleRackUnit = sampleRackUnit;
        }

        /// <summary> The incubator's cleaning function (null: the device offers none) </summary>
        public IIncubatorFunction Get(IncubatorType type)
        {
            return (type == IncubatorType.Stage ? (object)this.stageIncubator : this.sampleRackUnit) as IIncubatorFunction;
        }
    }
}
