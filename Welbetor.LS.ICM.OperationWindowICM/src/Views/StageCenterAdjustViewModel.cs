/*
 * Holds the editable state for stage-center adjustment: a stage center position in motor pulses
 * plus one row of XY and Z pulse offsets per objective lens. The constructor reads those offsets
 * from the device utility by revolver position, and each lens is listed only if its read succeeds.
 * Commands capture live stage and Z motor positions into the center or into the CurrentSource row,
 * but nothing is written to the device until StageCenterAdjustOKCommand runs. That command also
 * converts pulses to mm and µm for the lens models and saves. On close, RestoreLensesObserveOrign
 * reverts Z origins from backups unless IsOKCommand was set.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class StageCenterAdjustViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region member

        /// <summary>
        /// Device handles taken from the shared device manager: utility reads and writes per-lens
        /// offsets and center pulses, while stage and zMotor report current positions.
        /// </summary>
        IUtility utility;
        IStage stage;
        IZMotor zMotor;

        /// <summary>
        /// One row per objective lens whose offsets were read, in ObjectiveLenses order; lenses
        /// that failed to read are absent.
        /// </summary>
        public ObservableCollection<StageCenterAdjust> adjustSources = new ObservableCollection<StageCenterAdjust>();
        /// <summary>
        /// Center position in pulses: loaded from the device in the constructor, replaced by
        /// PosAdjustPreCommand, and written back only by the OK command.
        /// </summary>
        int stageCenterOriginX;
        int stageCenterOriginY;
        StageCenterAdjust currentSource;
        /// <summary>
        /// Readout values for TestReadCommand; nothing else reads them.
        /// </summary>
        int testX;
        int testY;
        int testZ;
        int testOFFX;
        int testOFFY;
        #endregion
        #region Constructor
        public StageCenterAdjustViewModel(MeasurementViewModel measurementViewModel)
        {
            utility = MainViewModel.Current.DeviceManager.DeviceUtility;
            stage = MainViewModel.Current.DeviceManager.DeviceStage;
            zMotor = MainViewModel.Current.DeviceManager.DeviceZMotor;

            var lensPositionTP = MainViewModel.Current.SystemSetting.ZPositions.LensPositionTeachingParameter;

            foreach (var item in measurementViewModel.ObjectiveLenses)
            {
                // Every lens gets the teaching Z origin before its offsets are read, so this also
                // applies to lenses skipped after a read failure.
                item.ObserveOrignAbs_mm = lensPositionTP.TeachingZOrigin;
            
            
            
                StageCenterAdjust adjust = new StageCenterAdjust();
                adjust.Source = item.Source;

                // On a RemoteDeviceBaseCommandException the error is logged and shown, and
                // continue leaves the lens out of AdjustSources, so neither the OK command nor the
                // restore ever touches it.
                try
                {
                    adjust.AdjustValueX = utility.GetObjLensOffsetX(adjust.Source.RevolverPosition.Value);
                    adjust.AdjustValueY = utility.GetObjLensOffsetY(adjust.Source.RevolverPosition.Value);
                    adjust.AdjustValueZ = utility.GetObjLensObsPlus(adjust.Source.RevolverPosition.Value);
                }
                catch (RemoteDeviceBaseCommandException e)
                {
                    Provider.Current.WriteLog(new HandledException { InnerException = e, Information = "Objective lens rom read error." + item.ProductName + ", Ch." + item.RevolverPositionNumber.ToString() });
                    MessageBox.Show("#" + item.RevolverPositionNumber.ToString() + ": " + item.ProductName + Resources.MSG_StageCenterAdjust_ObjectiveLensMSG + Environment.NewLine + e.Message, Resources.MSG_StageCenterAdjust_ObjectiveLens, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    continue;
                }

                // Rows share the view model's command instances, and those commands act on
                // CurrentSource rather than on the row that holds them.
                adjust.AdjustPreXYCommand = this.AdjustPreXYCommand;
                adjust.AdjustPreZCommand = this.AdjustPreZCommand;
                // The Z value as read from the device; AdjustPreZCommand changes AdjustValueZ but
                // never this field, so a cancelled dialog restores from the device value.
                adjust.BackUPAdjustValueZ = adjust.AdjustValueZ;
                AdjustSources.Add(adjust);
            }
            // Uses the same axis index 1 that the OK command passes to SetMotorPosPulse.
            StageCenterOriginX = utility.GetMotorPosPulse(MotorAxis.X, 1);
            StageCenterOriginY = utility.GetMotorPosPulse(MotorAxis.Y, 1);
        }

        #endregion

        #region property

        public ObservableCollection<StageCenterAdjust> AdjustSources
        {
            get { return adjustSources; }
            set { adjustSources = value; }
        }

        public int StageCenterOriginX
        {
            get { return stageCenterOriginX; }
            set
            {
                stageCenterOriginX = value;
                RaisePropertyChanged("StageCenterOriginX");
            }
        }

        public int StageCenterOriginY
        {
            get { return stageCenterOriginY; }
            set
            {
                stageCenterOriginY = value;
                RaisePropertyChanged("StageCenterOriginY");
            }
        }

        public StageCenterAdjust CurrentSource
        {
            get { return currentSource; }
            set
            {
                currentSource = value;
                RaisePropertyChanged("CurrentSource");
            }
        }

        public int TestX
        {
            get { return testX; }
            set
            {
                testX = value;
                RaisePropertyChanged("TestX");
            }
        }

        public int TestY
        {
            get { return testY; }
            set
            {
                testY = value;
                RaisePropertyChanged("TestY");
            }
        }

        public int TestZ
        {
            get { return testZ; }
            set
            {
                testZ = value;
                RaisePropertyChanged("TestZ");
            }
        }
        public int TestOFFX
        {
            get { return testOFFX; }
            set
            {
                testOFFX = value;
                RaisePropertyChanged("TestOFFX");
            }
        }

        public int TestOFFY
        {
            get { return testOFFY; }
            set
            {
                testOFFY = value;
                RaisePropertyChanged("TestOFFY");
            }
        }

        DelegateCommand posAdjustPreCommand;
        public ICommand PosAdjustPreCommand
        {
            get
            {
                if (posAdjustPreCommand == null)
                {
                    // Takes the current stage position as the new center, held in memory only
                    // until OK. It resets the first field of OneArea to 0,0; First throws if
                    // Fields is empty. It then converts pulses to mm, for example 20000 pulses at
                    // 0.5 µm per pulse gives 20000 × 0.5 / 1000 = 10 mm.
                    posAdjustPreCommand = new DelegateCommand(() =>
                    {
                        StageCenterOriginX = stage.GetMove(0)[0];
                        StageCenterOriginY = stage.GetMove(0)[1];


                        //XY指定を原点へ
                        var TargetField = MainViewModel.Current.MeasurementViewModel.OneArea.Fields.First<Field>();
                        TargetField.X = 0.0M;
                        TargetField.Y = 0.0M;

                        decimal MicronParPulse = FieldStageWrap.MicronParPulse;
                        Coord stageCenter_mm = new Coord();
                        stageCenter_mm.X = (decimal)StageCenterOriginX * MicronParPulse / 1000M;
                        stageCenter_mm.Y = (decimal)StageCenterOriginY * MicronParPulse / 1000M;

                        FieldStageWrap.StageCenter_mm = stageCenter_mm;

                        //マップ画面上の現在地を更新する
                        MainViewModel.Current.MeasurementViewModel.UpdateOneArea();

                    });
                }
                return posAdjustPreCommand;
            }
        }


        DelegateCommand adjustPreXYCommand;
        public ICommand AdjustPreXYCommand
        {
            get
            {
                if (adjustPreXYCommand == null)
                {
                    // Requires CurrentSource to be set, which the view does in FixedCurrentItem.
                    // Each offset is taken relative to the center, for example a stage at 20040
                    // with the center at 20000 gives 40 pulses; each axis calls GetMove
                    // separately.
                    adjustPreXYCommand = new DelegateCommand(() =>
                    {
                        currentSource.AdjustValueX = stage.GetMove(0)[0] - StageCenterOriginX;
                        currentSource.AdjustValueY = stage.GetMove(0)[1] - StageCenterOriginY;
                    });
                }
                return adjustPreXYCommand;
            }
        }

        DelegateCommand adjustPreZCommand;
        public ICommand AdjustPreZCommand
        {
            get
            {
                if (adjustPreZCommand == null)
                {
                    adjustPreZCommand = new DelegateCommand(() =>
                    {
                        // Stores the raw Z motor position, not a difference, because the Z value
                        // is an absolute observation origin.
                        currentSource.AdjustValueZ = zMotor.GetMove();
                    });
                }
                return adjustPreZCommand;
            }
        }

        DelegateCommand testReadCommand;
        public ICommand TestReadCommand
        {
            get
            {
                if (testReadCommand == null)
                {
                    testReadCommand = new DelegateCommand(() =>
                    {
                        // Display only: each GetMove call reads the stage again and nothing is
                        // written to the device.
                        TestX = stage.GetMove(0)[0];
                        TestY = stage.GetMove(0)[1];
                        TestZ = zMotor.GetMove();
                        TestOFFX = stage.GetMove(0)[0] - StageCenterOriginX;
                        TestOFFY = stage.GetMove(0)[1] - StageCenterOriginY;

                    });
                }
                return testReadCommand;
            }
        }

        DelegateCommand stageCenterAdjustOKCommand;
        public ICommand StageCenterAdjustOKCommand
        {
            get
            {
                if (stageCenterAdjustOKCommand == null)
                {
                    stageCenterAdjustOKCommand = new DelegateCommand(() =>
                    {
                        // Device writes come first: the center pulses, then each row's X, Y and Z
                        // values by revolver position.
                        utility.SetMotorPosPulse(MotorAxis.X, 1, StageCenterOriginX);
                        utility.SetMotorPosPulse(MotorAxis.Y, 1, StageCenterOriginY);

                        decimal MicronParPulse = FieldStageWrap.MicronParPulse;
                        decimal RealParPulse = ZPositionMotorWrap.MicronParPulse;

                        Coord stageCenter_mm = new Coord();
                        stageCenter_mm.X = (decimal)StageCenterOriginX * MicronParPulse / 1000M;
                        stageCenter_mm.Y = (decimal)StageCenterOriginY * MicronParPulse / 1000M;

                        FieldStageWrap.StageCenter_mm = stageCenter_mm;


                        //仮止めのObjectiveLensのオフセットをステージセンター位置をPが０のポジションとしてこの位置に最終化する
                        foreach (StageCenterAdjust adjust in AdjustSources)
                        {
                            utility.SetObjLensOffsetX(adjust.Source.RevolverPosition.Value, adjust.AdjustValueX);
                            utility.SetObjLensOffsetY(adjust.Source.RevolverPosition.Value, adjust.AdjustValueY);
                            utility.SetObjLensObsPlus(adjust.Source.RevolverPosition.Value, adjust.AdjustValueZ);

                            // Z pulses become mm and XY pulses become µm; for example 3000 Z
                            // pulses at 0.1 µm per pulse give 0.3 mm, and 40 X pulses at 0.5 µm
                            // per pulse give 20 µm.
                            adjust.Source.ObserveOrignAbs_mm = adjust.AdjustValueZ * RealParPulse / 1000M;

                            adjust.Source.OffsetX_um = adjust.AdjustValueX * MicronParPulse;

                            adjust.Source.OffsetY_um = adjust.AdjustValueY * MicronParPulse;
                        }

                        // The current lens's XY adjustment is copied from its Source, which the
                        // loop has just updated if that lens is in AdjustSources. The machine
                        // memory is then saved in MechanicalOrigin mode.
                        FieldStageWrap.CurrentLensXYAdjustment_um.X = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source.OffsetX_um;
                        FieldStageWrap.CurrentLensXYAdjustment_um.Y = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source.OffsetY_um;
                        //装置情報再保存

                        MainViewModel.Current.ActionListMaker.MakeSaveMemory(
                            MainViewModel.Current.EquipmentProvider.Config.MachineType, ESaveMemoryMode.MechanicalOrigin,
                            MainViewModel.Current.AppModel.EquipmentProvider.OptionUnits.IsTemperatureControlUnit).Exec();

                        // Resets the Z range center and the field overview position to zero, so
                        // later position displays start from the new stage center.
                        MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(0);


                        // 初期ステージ位置調整以降の全視野位置シミュレーション用
                        MainViewModel.Current.FieldOverViewModel.XPos_um = 0;
                        MainViewModel.Current.FieldOverViewModel.YPos_um = 0;
                    });
                }
                return stageCenterAdjustOKCommand;
            }
        }

        bool isOKCommand;
        /// <summary>
        /// A plain flag with no change notification; the view sets it before closing, and
        /// RestoreLensesObserveOrign reads it.
        /// </summary>
        public bool IsOKCommand
        {
            get { return isOKCommand; }
            set
            {
                isOKCommand = value;
            }
        }

        #endregion
        /// <summary>
        /// On cancel, each listed lens's Z origin is rebuilt from the device-read backup, for
        /// example 3000 pulses × 0.1 / 1000 = 0.3 mm. The Z range center is reset to zero in both
        /// cases.
        /// </summary>
        public void RestoreLensesObserveOrign()
        {
            if (!isOKCommand)
            {
                decimal RealParPulse = ZPositionMotorWrap.MicronParPulse;

                foreach (StageCenterAdjust adjust in AdjustSources)
                {
                    adjust.Source.ObserveOrignAbs_mm = adjust.BackUPAdjustValueZ * RealParPulse / 1000M;
                }
            }
            MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(0);
        }
    }
    /// <summary>
    /// One adjustable row per objective lens: pulse offsets bound to the UI, and an IsSettable flag
    /// that the view turns on only for the current lens.
    /// </summary>
    public class StageCenterAdjust : GalaSoft.MvvmLight.ViewModelBase
    {
        public ICommand AdjustPreXYCommand { get; set; }
        public ICommand AdjustPreZCommand { get; set; }
        public Models.ModelData.Schema.ObjectiveLens Source { get; set; }

        bool isSettable;
        public bool IsSettable
        {
            get { return isSettable; }
            set
            {
                isSettable = value;
                RaisePropertyChanged("IsSettable");
            }
        }
        int adjustValueX;
        public int AdjustValueX
        {
            get { return adjustValueX; }
            set
            {
                adjustValueX = value;
                RaisePropertyChanged("AdjustValueX");
            }
        }
        int adjustValueY;
        public int AdjustValueY
        {
            get { return adjustValueY; }
            set
            {
                adjustValueY = value;
                RaisePropertyChanged("AdjustValueY");
            }
        }
        int adjustValueZ;
        public int AdjustValueZ
        {
            get { return adjustValueZ; }
            set
            {
                adjustValueZ = value;
                RaisePropertyChanged("AdjustValueZ");
            }
        }
        int backUPAdjustValueZ;
        /// <summary>
        /// Set once in the constructor and never changed afterwards, so it stays the restore point
        /// for AdjustValueZ.
        /// </summary>
        public int BackUPAdjustValueZ
        {
            get { return backUPAdjustValueZ; }
            set { backUPAdjustValueZ = value; }
        }

        public string ObjectiveLensToViewStr
        {
            get
            {
                // Returns an empty string when no lens is attached, so the binding shows blank
                // text.
                if(Source == null)
                {
                    return "";
                }
                return Source.GetLensInfoString();
            }
        }
    }
}
