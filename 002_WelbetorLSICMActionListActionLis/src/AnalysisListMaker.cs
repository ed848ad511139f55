using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionListMaker
{
    /// <summary>
    /// The measurements the analysis works on: the one being recorded (set when the program
    /// starts) and the past one selected in the measurement list.
    /// </summary>
    public class AnalysisListMaker
    {
        public Measurement CurrentMeasurement { get; set; }

        public Measurement SelectedPastMeasurement { get; set; }
    }
}
