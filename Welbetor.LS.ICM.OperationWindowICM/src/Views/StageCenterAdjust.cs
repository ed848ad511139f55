/*
 * Backs a dialog for calibrating the stage centre and each objective lens's XY offset and Z
 * observation value, all read and written in motor pulses through the device utility. The
 * constructor reads the stored origin and per-lens values, builds one StageCenterAdjust row per
 * readable lens, and turns the autofocus option off while the dialog is open. Capture commands
 * copy live stage or Z positions into the origin or into the current row.
 * StageCenterAdjustOKCommand writes everything back, converts pulses into the lens model's
 * millimetre and micron fields and saves memory. RestoreLensesObserveOrign runs on close and
 * reverts observe origins unless OK was chosen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Renderer;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Logics;
using Welbetor.LS.ICM.Model.Models;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class StageCenterAdjustViewModel : ViewModelBase
    {

        /// <summary>
        /// Device interfaces are taken once from the shared device manager in the constructor, and
        /// every command reads positions through them.
        /// </summary>
        IUtility utility;
        IStage stage;
        IZMotor zMotor;

        /// <summary>
        /// Autofocus option state at construction, which the constructor then forces off; both the
        /// OK command and RestoreLensesObserveOrign put it back.
        /// </summary>
        private bool prevAfUnitMounted;

        public StageCenterAdjustViewModel(MeasurementViewModel measurementViewModel)
        {
            this.utility = MainViewModel.Current.DeviceManager.DeviceUtility;
            this.stage = MainViewModel.Current.DeviceManager.DeviceStage;
            this.zMotor = MainViewModel.Current.DeviceManager.DeviceZMotor;

            // Each lens's observe origin is first set to a machine-type value; for every lens that
            // gets a row, it is later overwritten by the OK command or by
            // RestoreLensesObserveOrign.
            foreach (var lens in measurementViewModel.ObjectiveLenses)
            {
                if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.ICM)
                {
                    lens.ObserveOrignAbs_mm = 16.8m;
                }
                else
                {
                    lens.ObserveOrignAbs_mm = 23m;
                }


                var stageCenterAdjust = new StageCenterAdjust { Source = lens.Source };
                try
                {
                    // All three values are read by revolver position; if any read fails, the lens
                    // is logged, reported in a warning box and skipped, so it gets no row and the
                    // OK command writes nothing for it.
                    stageCenterAdjust.AdjustValueX = utility.GetObjLensOffsetX(stageCenterAdjust.Source.RevolverPosition.Value);
                    stageCenterAdjust.AdjustValueY = utility.GetObjLensOffsetY(stageCenterAdjust.Source.RevolverPosition.Value);
                    stageCenterAdjust.AdjustValueZ = utility.GetObjLensObsPlus(stageCenterAdjust.Source.RevolverPosition.Value);
                }
                catch (RemoteDeviceBaseCommandException ex)
                {
                    var lgr = Provider.Current;
                    HandledException he = new HandledException();
                    he.InnerException = ex;
                    he.Information = "Objective lens rom read error." + lens.ProductName + ", Ch." + lens.RevolverPositionNumber;
                    lgr.WriteLog(he);

                    MessageBox.Show("#" + lens.RevolverPositionNumber.ToString() + ": " + lens.ProductName
                        + " is not found." + Environment.NewLine + ex.Message, "Objective Lens",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                // Every row shares the view model's two capture commands, which reading the
                // properties here creates on first access; they write into CurrentSource, not into
                // the row that holds them.
                stageCenterAdjust.AdjustPreXYCommand = this.AdjustPreXYCommand;
                stageCenterAdjust.AdjustPreZCommand = this.AdjustPreZCommand;
                // The Z value as read from the device is kept so that RestoreLensesObserveOrign
                // can rebuild the observe origin if the dialog closes without OK.
                stageCenterAdjust.BackUPAdjustValueZ = stageCenterAdjust.AdjustValueZ;
                AdjustSources.Add(stageCenterAdjust);
            }

            // Stored stage origin in pulses; the arguments 1 and 2 match the ones SetMotorPosPulse
            // uses for X and Y in the OK command.
            this.StageCenterOriginX = utility.GetMotorPosPulse(1, 1);
            this.StageCenterOriginY = utility.GetMotorPosPulse(2, 1);

            // The previous autofocus value is saved before it is switched off so it can be put
            // back when the dialog ends.
            this.prevAfUnitMounted = AppModel.CurrentInstance.EquipmentProvider.OptionUnits.IsAutoFocusUnit;
            AppModel.CurrentInstance.EquipmentProvider.OptionUnits.IsAutoFocusUnit = false;


        }


        /// <summary>
        /// Holds one row for each lens whose values were read; the view finds the current lens's
        /// row by comparing Source.
        /// </summary>
        public ObservableCollection<StageCenterAdjust> adjustSources = new ObservableCollection<StageCenterAdjust>();

        public ObservableCollection<StageCenterAdjust> AdjustSources
        {
            get { return this.adjustSources; }
            set { this.adjustSources = value; }
        }


        private int stageCenterOriginX;

        public int StageCenterOriginX
        {
            get { return this.stageCenterOriginX; }
            set
            {
                this.stageCenterOriginX = value;
                this.RaisePropertyChanged("StageCenterOriginX");
            }
        }

        private int stageCenterOriginY;

        public int StageCenterOriginY
        {
            get { return this.stageCenterOriginY; }
            set
            {
                this.stageCenterOriginY = value;
                this.RaisePropertyChanged("StageCenterOriginY");
            }
        }


        /// <summary>
        /// Row that the capture commands write into; it is null until the view sets it to the
        /// current objective lens's row.
        /// </summary>
        private StageCenterAdjust currentSource;

        public StageCenterAdjust CurrentSource
        {
            get { return this.currentSource; }
            set
            {
                this.currentSource = value;
                this.RaisePropertyChanged("CurrentSource");
            }
        }



        /// <summary>
        /// Diagnostic values filled by TestReadCommand: raw X, Y and Z positions, plus the XY
        /// offsets from the current origin.
        /// </summary>
        private int testX;

        public int TestX
        {
            get { return this.testX; }
            set
            {
                this.testX = value;
                this.RaisePropertyChanged("TestX");
            }
        }

        private int testY;

        public int TestY
        {
            get { return this.testY; }
            set
            {
                this.testY = value;
                this.RaisePropertyChanged("TestY");
            }
        }

        private int testZ;

        public int TestZ
        {
            get { return this.testZ; }
            set
            {
                this.testZ = value;
                this.RaisePropertyChanged("TestZ");
            }
        }
        private int testOFFX;

        public int TestOFFX
        {
            get { return this.testOFFX; }
            set
            {
                this.testOFFX = value;
                this.RaisePropertyChanged("TestOFFX");
            }
        }

        private int testOFFY;

        public int TestOFFY
        {
            get { return this.testOFFY; }
            set
            {
                this.testOFFY = value;
                this.RaisePropertyChanged("TestOFFY");
            }
        }




        private DelegateCommand posAdjustPreCommand;

        /// <summary>
        /// Captures the current stage position as the new origin in memory only; nothing reaches
        /// the device until the OK command writes it.
        /// </summary>
        public ICommand PosAdjustPreCommand
        {
            get
            {
                if (this.posAdjustPreCommand == null)
                    this.posAdjustPreCommand = new DelegateCommand(() =>
                {
                    // The first element of GetMove(0) is paired with X and the second with Y, the
                    // same convention the other capture commands use.
                    this.StageCenterOriginX = this.stage.GetMove(0)[0];
                    this.StageCenterOriginY = this.stage.GetMove(0)[1];

                    var oneArea = MainViewModel.Current.MeasurementViewModel.OneArea;
                    // First throws on an empty Fields collection; the first field is moved to 0,0
                    // before the area is refreshed.
                    var field = oneArea.Fields.First();
                    field.X = 0;
                    field.Y = 0;

                    // Pulses times microns per pulse gives microns, and dividing by 1000 gives
                    // millimetres; for example, with MicronParPulse at 0.1, an origin of 50000
                    // pulses gives 5 mm.
                    var micronParPulse = FieldStageWrap.MicronParPulse;
                    FieldStageWrap.StageCenter_mm = new Coord
                                                            {
                                                                X = StageCenterOriginX * micronParPulse / 1000,
                                                                Y = StageCenterOriginY * micronParPulse / 1000
                                                            };


                    MainViewModel.Current.MeasurementViewModel.UpdateOneArea();

                });

                return this.posAdjustPreCommand;

            }
        }








        private DelegateCommand adjustPreXYCommand;

        public ICommand AdjustPreXYCommand
        {
            get
            {
                if (this.adjustPreXYCommand == null)
                    this.adjustPreXYCommand = new DelegateCommand(() =>
                {
                    // Offsets are taken against the origin held at the time of capture, so a later
                    // PosAdjustPreCommand does not change rows captured earlier; for example,
                    // stage X 51200 with origin 50000 stores 1200. CurrentSource must already be
                    // set.
                    this.currentSource.AdjustValueX = this.stage.GetMove(0)[0] - this.StageCenterOriginX;
                    this.currentSource.AdjustValueY = this.stage.GetMove(0)[1] - this.StageCenterOriginY;

                });

                return this.adjustPreXYCommand;

            }
        }

        private DelegateCommand adjustPreZCommand;

        public ICommand AdjustPreZCommand
        {
            get
            {
                if (this.adjustPreZCommand == null)
                    this.adjustPreZCommand = new DelegateCommand(() =>
                {
                    // Stores the absolute Z motor position, not an offset from any origin, as the
                    // row's Z value.
                    this.currentSource.AdjustValueZ = this.zMotor.GetMove();

                });

                return this.adjustPreZCommand;

            }
        }


        private DelegateCommand testReadCommand;

        public ICommand TestReadCommand
        {
            get
            {
                if (this.testReadCommand == null)
                    this.testReadCommand = new DelegateCommand(() =>
                {
                    // GetMove is called again for each figure, so the five values come from
                    // separate reads.
                    this.TestX = this.stage.GetMove(0)[0];
                    this.TestY = this.stage.GetMove(0)[1];
                    this.TestZ = this.zMotor.GetMove();
                    this.TestOFFX = this.stage.GetMove(0)[0] - this.StageCenterOriginX;
                    this.TestOFFY = this.stage.GetMove(0)[1] - this.StageCenterOriginY;
                });

                return this.testReadCommand;

            }
        }

        private DelegateCommand stageCenterAdjustOKCommand;

        public ICommand StageCenterAdjustOKCommand
        {
            get
            {
                if (this.stageCenterAdjustOKCommand == null)
                    this.stageCenterAdjustOKCommand = new DelegateCommand(() =>
                    {
                        // The autofocus flag goes back to its saved state. The origin is then
                        // written in pulses, and StageCenter_mm is recomputed as in
                        // PosAdjustPreCommand.
                        AppModel.CurrentInstance.EquipmentProvider.OptionUnits.IsAutoFocusUnit = this.prevAfUnitMounted;

                        this.utility.SetMotorPosPulse(1, 1, StageCenterOriginX);
                        this.utility.SetMotorPosPulse(2, 1, StageCenterOriginY);


                        var micronParPulse = FieldStageWrap.MicronParPulse;
                        FieldStageWrap.StageCenter_mm = new Coord
                                                            {
                                                                X = StageCenterOriginX * micronParPulse / 1000,
                                                                Y = StageCenterOriginY * micronParPulse / 1000
                                                            };

                        // Each row's pulse values are written to the device by revolver position
                        // and converted for the lens model, Z to millimetres and X and Y to
                        // microns; with 0.1 micron per pulse, Z 200000 gives 20 mm and X 1200
                        // gives 120 µm.
                        foreach (var sca in AdjustSources)
                        {
                            this.utility.SetObjLensOffsetX(sca.Source.RevolverPosition.Value, sca.AdjustValueX);
                            this.utility.SetObjLensOffsetY(sca.Source.RevolverPosition.Value, sca.AdjustValueY);
                            this.utility.SetObjLensObsPlus(sca.Source.RevolverPosition.Value, sca.AdjustValueZ);

                            sca.Source.ObserveOrignAbs_mm = sca.AdjustValueZ * micronParPulse / 1000;
                            sca.Source.OffsetX_um = sca.AdjustValueX * micronParPulse;
                            sca.Source.OffsetY_um = sca.AdjustValueY * micronParPulse;
                        }
                        // This runs after the loop, so the offsets copied into the field-stage
                        // adjustment are the current lens's freshly converted ones.
                        FieldStageWrap.CurrentLensXYAdjustment_um.X = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source.OffsetX_um;
                        FieldStageWrap.CurrentLensXYAdjustment_um.Y = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source.OffsetY_um;


                        // Builds the save-memory action for this machine type, using the CQ1 mode
                        // and the temperature-control option flag, and runs it at once.
                        MainViewModel.Current.ActionListMaker.MakeSaveMemory(MainViewModel.Current.EquipmentProvider.Config.MachineType, Models.ModelData.Schema.ESaveMemoryMode.CQ1, MainViewModel.Current.AppModel.EquipmentProvider.OptionUnits.IsTemperatureControlUnit).Exec();

                        // After the new calibration, the Z range centre and the field overview
                        // position are reset to zero.
                        MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(decimal.Zero);
                        MainViewModel.Current.FieldOverViewModel.XPos_um = decimal.Zero;
                        MainViewModel.Current.FieldOverViewModel.YPos_um = decimal.Zero;
                    });

                return this.stageCenterAdjustOKCommand;

            }
        }


        /// <summary>
        /// The view sets this when a non-cancel button closes the dialog; it only gates
        /// RestoreLensesObserveOrign and raises no change notification.
        /// </summary>
        private bool isOKCommand;


        public bool IsOKCommand
        {
            get { return this.isOKCommand; }
            set
            {
                this.isOKCommand = value;
            }
        }


        /// <summary>
        /// Without OK, each row's observe origin is rebuilt from the Z value read at construction,
        /// at a fixed 0.1 micron per pulse; for example, 200000 pulses gives 20 mm. The autofocus
        /// flag and the Z range centre are reset in both cases.
        /// </summary>
        public void RestoreLensesObserveOrign()
        {
            if (!this.isOKCommand)
            {
                decimal micronParPulse = new decimal(0.1);
               foreach (var sca in this.AdjustSources)
                {
                    sca.Source.ObserveOrignAbs_mm = sca.BackUPAdjustValueZ * micronParPulse / 1000;
                }
            }

            AppModel.CurrentInstance.EquipmentProvider.OptionUnits.IsAutoFocusUnit = this.prevAfUnitMounted;
            MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(decimal.Zero);

        }

    }

    /// <summary>
    /// One row per objective lens, holding its working X, Y and Z pulse values, the shared capture
    /// commands and whether the row is currently editable.
    /// </summary>
    public class StageCenterAdjust : GalaSoft.MvvmLight.ViewModelBase
    {

        public ObjectiveLens Source { get; set; }

        public ICommand AdjustPreXYCommand { get; set; }

        public ICommand AdjustPreZCommand { get; set; }

        private bool isSettable;

        /// <summary>
        /// The view sets this true only on the row for the current objective lens and false on all
        /// the others.
        /// </summary>
        public bool IsSettable
        {
            get { return this.isSettable; }
            set
            {
                this.isSettable = value;
                this.RaisePropertyChanged("IsSettable");
            }
        }


        private int adjustValueX;

        public int AdjustValueX
        {
            get { return this.adjustValueX; }
            set
            {
                this.adjustValueX = value;
                this.RaisePropertyChanged("AdjustValueX");
            }
        }
        private int adjustValueY;

        public int AdjustValueY
        {
            get { return this.adjustValueY; }
            set
            {
                this.adjustValueY = value;
                this.RaisePropertyChanged("AdjustValueY");
            }
        }
        private int adjustValueZ;

        public int AdjustValueZ
        {
            get { return this.adjustValueZ; }
            set
            {
                this.adjustValueZ = value;
                this.RaisePropertyChanged("AdjustValueZ");
            }
        }
        private int backUPAdjustValueZ;

        /// <summary>
        /// Set once in the StageCenterAdjustViewModel constructor; it raises no change
        /// notification.
        /// </summary>
        public int BackUPAdjustValueZ
        {
            get { return this.backUPAdjustValueZ; }
            set
            {
                this.backUPAdjustValueZ = value;
            }
        }



    }
}
