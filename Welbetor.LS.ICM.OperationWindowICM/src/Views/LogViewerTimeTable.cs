/*
 * Row types for a log viewer. LogViewerTimeTable, LogViewerTemperature and LogViewerSeriesTable
 * are bindable selection rows with an IsLoad flag. The last two take a callback at construction
 * and run it each time IsLoad is set, so ticking a row can redraw the temperature view or the
 * chart. The remaining classes are plain data holders without change notification, one for each
 * kind of log record.
 */
using GalaSoft.MvvmLight;
using System;
using System.Windows.Forms.DataVisualization.Charting;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class LogViewerTimeTable : ViewModelBase
    {
        private bool isLoad;
        public bool IsLoad
        {
            get { return isLoad; }
            set
            {
                isLoad = value;
                RaisePropertyChanged(nameof(IsLoad));
            }
        }

        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                RaisePropertyChanged(nameof(FileName));
            }
        }
    }

    public class LogViewerTemperature : ViewModelBase
    {
        /// <summary>
        /// The IsLoad setter invokes this without a null check, so the constructor must receive a
        /// non-null action.
        /// </summary>
        private Action ShowTemprature;
        public LogViewerTemperature(Action action)
        {
            ShowTemprature = action;
        }
        private bool isLoad;
        public bool IsLoad
        {
            get { return isLoad; }
            set
            {
                isLoad = value;
                // This runs after the field is stored and before the change notification, so the
                // callback already reads the new IsLoad value. It also runs when the value is set
                // to what it already was.
                ShowTemprature();
                RaisePropertyChanged(nameof(IsLoad));
            }
        }

        private int number;
        public int Number
        {
            get { return number; }
            set
            {
                number = value;
            }
        }
        private string target;
        public string Target
        {
            get { return target; }
            set
            {
                target = value;
                RaisePropertyChanged(nameof(Target));
            }
        }
    }

    public class LogViewerSeriesTable : ViewModelBase
    {
        private Action ShowGraph;
        public LogViewerSeriesTable(Action action)
        {
            ShowGraph = action;
        }
        /// <summary>
        /// Holds a Windows Forms DataVisualization chart series. Because it is an auto-property,
        /// replacing it raises no change notification.
        /// </summary>
        public Series Series { get; set; }
        private bool isLoad;
        public bool IsLoad
        {
            get { return isLoad; }
            set
            {
                isLoad = value;
                // Uses the same ordering as LogViewerTemperature, so the graph callback sees the
                // stored value before listeners are notified, even when the value did not change.
                ShowGraph();
                RaisePropertyChanged(nameof(IsLoad));
            }
        }
        private string target;
        public string Target
        {
            get { return target; }
            set
            {
                target = value;
                RaisePropertyChanged(nameof(Target));
            }
        }
    }

    public class LogViewerTemperatureData
    {
        public DateTime Time { get; set; }
        public int Number { get; set; }
        public double Temp { get; set; }

        /// <summary>
        /// Each field is prefixed by a space, giving one line of the form " Time=... Number=3
        /// Temp=21.5". Time uses the 24-hour yyyy-MM-dd HH:mm:ss pattern, and Number and Temp use
        /// the current culture's formatting.
        /// </summary>
        public override string ToString()
        {
            return
                $" Time={Time.ToString("yyyy-MM-dd HH:mm:ss")}" +
                $" Number={Number.ToString()}" +
                $" Temp={Temp.ToString()}";
        }
    }
    public class LogViewerHandleException
    {
        public string Kind { get; set; }
        public string Time { get; set; }
        public string Information { get; set; }
        public string Exception { get; set; }
    }
    public class LogViewerComLog
    {
        public string Time { get; set; }
        public string Dir { get; set; }
        public string Command { get; set; }
        public override string ToString()
        {
            // Only Command is shown when this record is displayed as text, for example in a list
            // without an item template.
            return Command;
        }
    }
    public class LogViewerOperationLog
    {
        public string Time { get; set; }
        public string Information { get; set; }
    }
    public class LogViewerTraceLogData
    {
        public string Time { get; set; }
        public string Value { get; set; }
    }
    public class LogViewerAFData
    {
        public DateTime Time { get; set; }
        public int StageX { get; set; }
        public int StageY { get; set; }
        public int ZStart { get; set; }
        public int ZEnd_EXECMODE2 { get; set; }
        public int AFGetResult { get; set; }
    }
}
