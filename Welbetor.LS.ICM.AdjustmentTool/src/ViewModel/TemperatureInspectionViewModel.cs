/*
 * Runs the temperature inspection held by TemperatureInspectionModel on a background task and
 * turns its result into the Decision text shown to the user. The user can stop a run, or load a
 * saved CSV for the model to judge again. The view supplies the chart callbacks that the commands
 * invoke. The menu is locked for the length of a run. ActionRequestManager invokes an action at
 * most once per interval, and LastRequest invokes it regardless of the interval.
 */
namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using System.Windows.Forms.DataVisualization.Charting;
    using System.Windows.Forms;
    using Welbetor.LS.ICM.AdjustmentTool.Model;
    using Welbetor.LS.ICM.Devices.DeviceManager;
    using Welbetor.LS.ICM.Devices.DevicesCommunication;

    public class TemperatureInspectionViewModel : ViewModelBase, IComPortChangable
    {
        public TemperatureInspectionViewModel(IDeviceManageable device)
        {
            TemperatureInspectionModel = new TemperatureInspectionModel(device);
        }

        /// <summary>
        /// Invoked without a null check before a run and before a CSV read, so the view must assign
        /// it first.
        /// </summary>
        public Action InitChart { get; set; }

        public Action<List<Series>> UpdateChartReadingCSV { get; set; }

        public TemperatureInspectionModel TemperatureInspectionModel { get; set; }

        /// <summary>
        /// Starts as the current user's desktop folder.
        /// </summary>
        private string saveAsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        public string SaveAsDirectory
        {
            get { return this.saveAsDirectory; }
            set
            {
                this.saveAsDirectory = value;
                this.RaisePropertyChanged("SaveAsDirectory");
            }
        }

        /// <summary>
        /// Shows "--" before any run, "RUN" while the inspection runs, and then the mapped result
        /// text.
        /// </summary>
        private string decision = "--";
        public string Decision
        {
            get
            {
                return decision;
            }
            set
            {
                decision = value;
                this.RaisePropertyChanged("Decision");
            }
        }

        private RelayCommand runTemperatureInspection;
        public RelayCommand RunTemperatureInspection
        {
            get
            {
                if (this.runTemperatureInspection != null)
                {
                    return this.runTemperatureInspection;
                }
                else
                {
                    // The async lambda starts on the UI thread, so the updates to Decision after
                    // the await return to that thread.
                    this.runTemperatureInspection = new RelayCommand(
                        async () =>
                        {
                            AdjustmentToolViewModel.Current.LockMenuItem();
                            this.Decision = "RUN";
                            this.InitChart.Invoke();

                            // StartInspection runs on the thread pool so the UI stays responsive;
                            // the stop command can be pressed meanwhile.
                            var result = await Task.Run(() =>
                            {
                                return this.TemperatureInspectionModel.StartInspection();
                            });
                            // Each result value maps to fixed text; any value not listed falls
                            // through to "NG ".
                            if (result == TemperatureInspectionResult.OK)
                            {
                                this.Decision = "OK";
                            }
                            else if (result == TemperatureInspectionResult.UserStop)
                            {
                                this.Decision = "USER STOP";
                            }
                            else if (result == TemperatureInspectionResult.NG_FIRST)
                            {
                                this.Decision = "NG FIRST STAGE";
                            }
                            else if (result == TemperatureInspectionResult.NG_SECOND)
                            {
                                this.Decision = "NG SECOND STAGE";
                            }
                            else if (result == TemperatureInspectionResult.Exception)
                            {
                                this.Decision = "NG Firmware Error";
                            }
                            else if (result == TemperatureInspectionResult.Error)
                            {
                                this.Decision = "NG Temerature Error";
                            }
                            else
                            {
                                this.Decision = "NG ";
                            }

                            AdjustmentToolViewModel.Current.ReleaseMenuItem();
                        },
                        () => { return true; });
                    return this.runTemperatureInspection;
                }
            }
        }

        private RelayCommand stopTemperatureInspection;
        public RelayCommand StopTemperatureInspection
        {
            get
            {
                if (this.stopTemperatureInspection != null)
                {
                    return this.stopTemperatureInspection;
                }
                else
                {
                    // Calls StopInspection on the UI thread while StartInspection may still be
                    // running on the pool thread.
                    this.stopTemperatureInspection = new RelayCommand(
                        () =>
                        {
                            this.TemperatureInspectionModel.StopInspection();
                        },
                        () => { return true; });
                    return this.stopTemperatureInspection;
                }
            }
        }

        private RelayCommand readTemperatureInspection;
        public RelayCommand ReadTemperatureInspection
        {
            get
            {
                if (this.readTemperatureInspection != null)
                {
                    return this.readTemperatureInspection;
                }
                else
                {
                    // Uses the Windows Forms file dialog, starting in the desktop folder. Nothing
                    // happens unless the user confirms a file.
                    this.readTemperatureInspection = new RelayCommand(
                        () =>
                        {
                            OpenFileDialog openDialog = new OpenFileDialog();
                            openDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            openDialog.Filter = "CSVファイル(*.CSV;*.csv)|*.CSVl;*.csv";

                            if (openDialog.ShowDialog() == DialogResult.OK)
                            {
                                // Any exception from clearing the chart or reading the file is
                                // caught and shown as "Read_Error"; otherwise the model's bool
                                // decides between OK and NG.
                                try
                                {
                                    this.InitChart.Invoke();
                                    if (this.TemperatureInspectionModel.ReadCSVAndShowDicision(openDialog.FileName))
                                    {
                                        this.Decision = "OK";
                                    }
                                    else
                                    {
                                        this.Decision = "NG";
                                    }

                                }
                                catch
                                {
                                    this.Decision = "Read_Error";
                                }
                            }
                        },
                        () => { return true; });
                    return this.readTemperatureInspection;
                }
            }
        }

        #region Common Implement

        /// <summary>
        /// Works on the serial device owned by the model's DeviceManager and reopens it only when
        /// it is closed.
        /// </summary>
        public void Open()
        {
            if (!this.TemperatureInspectionModel.DeviceManager.RemoteDevice.IsOpened)
            {
                this.TemperatureInspectionModel.DeviceManager.RemoteDevice.ReOpen();
            }
        }

        public void Close()
        {
            if (this.TemperatureInspectionModel.DeviceManager.RemoteDevice.IsOpened)
            {
                this.TemperatureInspectionModel.DeviceManager.RemoteDevice.Close();
            }
        }

        /// <summary>
        /// Probes the port with GetSystemVersion and has no other side effect on success.
        /// </summary>
        public bool CheckConnection()
        {
            ComPortChecker checker = new ComPortChecker()
            {
                SerialDevice = this.TemperatureInspectionModel.DeviceManager.RemoteDevice,
                TryCommunication = () =>
                {
                    this.TemperatureInspectionModel.DeviceManager.DeviceUtility.GetSystemVersion();
                },
            };

            if (checker.CheckConnection())
            {
                return true;
            }
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Invokes RequestAction at most once per ActionInterval. Calls that come inside the interval
    /// are dropped rather than queued, and LastRequest invokes the action regardless of the
    /// interval.
    /// </summary>
    internal class ActionRequestManager
    {
        /// <summary>
        /// Public field with no locking; nothing happens while it is null.
        /// </summary>
        public Action RequestAction;

        /// <summary>
        /// アクションを起動する間隔を指定できる。
        /// 頻繁に呼び出されて、パフォーマンスが落ちるのを防ぐために使用。
        /// LastRequestを使えば、最後に送られてきた呼び出しが必ず実行される。
        /// </summary>
        public TimeSpan ActionInterval;

        private int requestCounter;
        private DateTime lastActDate; // Last Action Date

        /// <summary>
        /// Reset leaves ActionInterval at TimeSpan.MinValue, so until a real interval is set every
        /// Request invokes the action.
        /// </summary>
        public ActionRequestManager()
        {
            this.Reset();
        }

        /// <summary>
        /// アクションを起動依頼をする
        /// </summary>
        public void Request()
        {
            this.requestCounter++;

            if (this.RequestAction != null)
            {
                var now = DateTime.Now;
                // The first call always runs because lastActDate starts at MinValue. With a 100 ms
                // interval, requests at 0, 50 and 120 ms run the action at 0 and 120 ms and drop
                // the one at 50 ms.
                if (now - this.lastActDate > this.ActionInterval)
                {
                    this.RequestAction.Invoke();
                    this.lastActDate = now;
                }
            }
        }

        /// <summary>
        /// ラスト作業にする
        /// </summary>
        public void LastRequest()
        {
            // Ignores the interval and leaves lastActDate unchanged, so a Request right after it
            // can still run if the last throttled call was long enough ago.
            this.requestCounter++;
            if (this.requestCounter > 0 && this.RequestAction != null)
            {
                this.RequestAction.Invoke();
            }
        }

        /// <summary>
        /// 管理状態を初期化する
        /// </summary>
        private void Reset()
        {
            // Called only from the constructor; it clears the action and the timing state.
            this.RequestAction = null;
            this.ActionInterval = TimeSpan.MinValue;
            this.requestCounter = 0;
            this.lastActDate = DateTime.MinValue;
        }
    }

}
