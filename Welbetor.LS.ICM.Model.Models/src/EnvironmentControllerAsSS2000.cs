using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The environment controller of an SS2000 handling unit's incubator: the Peltier controller
    /// and its cooling fans beside the temperature board, and the Peltier calibration. The
    /// provider (EnvironmentControllerProvidor) hands out plain EnvironmentControllers and no
    /// file of this program drives a handling unit, so nothing creates one: the equipment status
    /// takes its SS2000 branch only when a controller of this kind is handed in.
    /// </summary>
    public class EnvironmentControllerAsSS2000 : EnvironmentController
    {
        public EnvironmentControllerAsSS2000(EnvironmentControlParameter param) : base(param)
        {
        }

        /// <summary>The Peltier controller (null: not mounted).</summary>
        public IHandlingPeltierController PeltierControlDevice { get; set; }

        /// <summary>The Peltier's cooling fans (null: not mounted).</summary>
        public IHandlingCoolingFan CoolingFanDevice { get; set; }

        /// <summary>How long the Peltier's temperature is followed to estimate the sample's [s].</summary>
        public int PeltierTemperatureEstimateTimeRange { get; set; }

        /// <summary>The Peltier calibration in use (null: none).</summary>
        public ExpressionCalibration PeltierControllerCalibration { get; private set; }

        /// <summary>Takes the Peltier calibration of the environment calibration.</summary>
        public void SetEnvironmentCalibrationExpression(EnvironmentCalibration calibration)
        {
            this.PeltierControllerCalibration = calibration.PeltierControllerCalibration;
        }
    }
}
