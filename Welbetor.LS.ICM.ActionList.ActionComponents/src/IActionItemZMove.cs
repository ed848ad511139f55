using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// The settings every absolute Z move takes from the action list maker.
    /// </summary>
    public interface IActionItemZMove
    {
        bool DoZBackLashControl { get; set; }
        int ZBackDistance_pulse { get; set; }
        ZMotorModel ZMotorModel { get; set; }
        StageModel StageModel { get; set; }
        IZMotor DeviceZMotor { get; set; }
        FootPrintCursor FootPrintCursor { get; set; }
        ZSetting ZSetting { get; set; }
    }
}
