using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public enum IndicatorColor
    {
        DarkBlue,
        Amber,
    }

    public enum IndicatorPattern
    {
        Default,
        On,
        Steady,
        Slow,
    }

    /// <summary>
    /// The instrument's status indicator: the colour and the pattern that the status bar and the
    /// self diagnosis set. No device of the program drives a lamp, so the state is kept here for
    /// the views to show.
    /// </summary>
    public class IndicatorController : ViewModelBase
    {
        private IndicatorColor color = IndicatorColor.DarkBlue;
        private IndicatorPattern pattern = IndicatorPattern.Default;

        public IndicatorColor Color => this.color;

        public IndicatorPattern Pattern => this.pattern;

        public void SetIndicator(IndicatorColor color, IndicatorPattern pattern)
        {
            this.color = color;
            this.pattern = pattern;
            this.RaisePropertyChanged("Color");
            this.RaisePropertyChanged("Pattern");
        }
    }
}
