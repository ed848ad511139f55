/*
 * Controls the microscope adjustment hardware through the injected device manager: XY stage jogs
 * and well-to-well moves, Z motor moves checked against per-lens upper limits, objective revolver
 * and filter wheel changes, light sources on and off, and the CSU run/stop. Each command is a
 * RelayCommand created lazily on first access and cached in its field. After a move, the motor
 * positions are read back into bound properties, the lens marker's canvas position is recomputed,
 * and the camera may be snapped. Well centres, stage centre and the selected lens are set by Init,
 * which runs only from a successful CheckConnection. Until then the well centres stay zero, so the
 * well checks and the Z limit lookup work against the origin.
 */
namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using Welbetor.LS.ICM.AdjustmentTool.View;
    using Welbetor.LS.ICM.Devices.DeviceManager;
    using Welbetor.LS.ICM.Devices.DeviceInterface;
    using Welbetor.LS.ICM.Devices.DevicesCommunication;
    using Welbetor.LS.ICM.Models.ModelData.Schema;

    public class CommandServiceViewModel : ViewModelBase, IComPortChangable
    {
        /// <summary>
        /// Called by CameraSnap to take the picture; its bool result is ignored, and when it is
        /// null no snap is taken, though the lights are still toggled around the gap.
        /// </summary>
        public Func<bool> CameraSnapBase { get; set; }

        public IDeviceManageable DeviceManager { get; set; }

        /// <summary>
        /// Jog step in pulses applied by XYMove and XYMoveCanExcute, and replaced by
        /// RatioChangeCommand. With the default 100, "RightUp" moves X by +100 and Y by +100.
        /// </summary>
        private int ratio = 100;

        /// <summary>
        /// Stage centre pulses read from DeviceUtility motors 1 and 2; set in Init and refreshed on
        /// every DrawLensPosition.
        /// </summary>
        private int stageCenterX;

        private int stageCenterY;

        /// <summary>
        /// The well centres are derived from the stage centre in Init: well 1 sits 370000 pulses
        /// left of it, well 2 on it, well 3 385000 pulses right of it, and all share the centre Y.
        /// </summary>
        private int well1CenterX;

        private int well1CenterY;

        private int well2CenterX;

        private int well2CenterY;

        private int well3CenterX;

        private int well3CenterY;

        /// <summary>
        /// Radius of the circular well 1, and half-width in X of the rectangular wells 2 and 3.
        /// </summary>
        private int dis1 = 40000;

        /// <summary>
        /// Half-height in Y of the rectangular wells 2 and 3; well 1 does not use it.
        /// </summary>
        private int dis2 = 30000;

        /// <summary>
        /// 装置構成の対物レンズ(位置は並び順)、蛍光フィルタ(フィルタホイールの位置)、光源を選択肢にする。
        /// </summary>
        public CommandServiceViewModel(EquipmentConfiguration config, IDeviceManageable deviceManager, AdjustmentTool.Model.CommandServiceSetting setting)
        {
            this.DeviceManager = deviceManager;
            this.setting = setting;
            // Maps each lens name to its Z upper limit in pulses. A null name becomes the empty
            // key, which GetZMoveLimit uses as the fallback for lenses with no entry of their own.
            // Two entries with the same name make ToDictionary throw ArgumentException, and the
            // constructor fails.
            this.zMoveLimitDic = setting.ZMoveLimitList.ToDictionary(item => item.LensName ?? string.Empty, item => item.Limit_pulse);
            // Index is the 1-based list order, and GetCurrentObjectLens matches it against the
            // revolver position. Reading LensChangeCommand here creates and caches that command,
            // so every lens button shares one instance.
            this.ObjectiveLensSources = config.ObjectiveLenses.Select((lens, i) => new RadioButtonData
            {
                Name = lens.ProductInformation.Name,
                Index = i + 1,
                ObjectiveLens = lens,
                Command = this.LensChangeCommand,
            }).ToList();
            // Index here is the filter wheel position itself, not the list order, and every button
            // shares the cached FilterWheelCommand.
            this.FilterSources = config.EmissionFilters.Select(filter => new RadioButtonData
            {
                Name = filter.Name,
                Index = filter.FilterWheelPosition,
                Command = this.FilterWheelCommand,
            }).ToList();
            // IsLaser decides whether the start and stop commands drive the source through
            // DeviceBeam by its index or through the single DeviceBF channel.
            this.LightSources = config.LightSourceList.Select(source => new LightSourceData
            {
                Name = source.Name,
                Index = source.LightSourceIndex,
                IsLaser = source is Laser,
            }).ToList();
        }

        #region Property

        private bool isEnableMonterControl = false;

        /// <summary>
        /// Holds the result of HasJig, refreshed by Init and XYMoveAmangWells. Well-to-well moves
        /// and the Z limit lookup both require it to be true.
        /// </summary>
        public bool IsEnableMonterControl
        {
            get { return isEnableMonterControl; }
            set
            {
                isEnableMonterControl = value;
                this.RaisePropertyChanged("IsEnableMonterControl");
            }
        }

        /// <summary>
        /// Last stage X pulse read back from the device. XYMoveCanExcute and GetZMoveLimit use this
        /// cached value rather than asking the stage again.
        /// </summary>
        private int xMoterOutput;

        public int XMoterOutput
        {
            get { return xMoterOutput; }
            set
            {
                xMoterOutput = value;
                this.RaisePropertyChanged("XMoterOutput");
            }
        }

        private int yMoterOutput;

        public int YMoterOutput
        {
            get { return yMoterOutput; }
            set
            {
                yMoterOutput = value;
                this.RaisePropertyChanged("YMoterOutput");
            }
        }

        /// <summary>
        /// Absolute Z target in pulses used by ZMoveCommand; only that command reads it.
        /// </summary>
        private int zMoterInput;

        public int ZMoterInput
        {
            get { return zMoterInput; }
            set
            {
                zMoterInput = value;
                this.RaisePropertyChanged("ZMoterInput");
            }
        }

        /// <summary>
        /// Last Z pulse read back from the motor. ZMovePlusCommand adds its step to this value to
        /// predict the target it checks against the limit.
        /// </summary>
        private int zMoterOutput;

        public int ZMoterOutput
        {
            get { return zMoterOutput; }
            set
            {
                zMoterOutput = value;
                this.RaisePropertyChanged("ZMoterOutput");
            }
        }

        /// <summary>
        /// Set by DrawLensPosition from the stage offset, at one canvas unit per 10000 pulses.
        /// </summary>
        private double lensPosRectangelCanvasLeft;

        public double LensPosRectangelCanvasLeft
        {
            get { return lensPosRectangelCanvasLeft; }
            set
            {
                lensPosRectangelCanvasLeft = value;
                this.RaisePropertyChanged("LensPosRectangelCanvasLeft");
            }
        }

        private double lensPosRectangelCanvasTop;

        public double LensPosRectangelCanvasTop
        {
            get { return lensPosRectangelCanvasTop; }
            set
            {
                lensPosRectangelCanvasTop = value;
                this.RaisePropertyChanged("LensPosRectangelCanvasTop");
            }
        }

        //RadioButtonData
        private List<RadioButtonData> objectiveLensSources;

        /// <summary>
        /// These lists are filled once in the constructor and their setters raise no change
        /// notification, so replacing a list later does not refresh the bindings.
        /// </summary>
        public List<RadioButtonData> ObjectiveLensSources
        {
            get { return objectiveLensSources; }
            set
            {
                objectiveLensSources = value;
            }
        }

        private List<LightSourceData> lightSources;

        public List<LightSourceData> LightSources
        {
            get { return lightSources; }
            set
            {
                lightSources = value;
            }
        }

        private List<RadioButtonData> filterSources;

        public List<RadioButtonData> FilterSources
        {
            get { return filterSources; }
            set
            {
                filterSources = value;
            }
        }

        /// <summary>
        /// When true, LensChangeCommand remaps the requested revolver position through
        /// GetLensMaintenancePosition.
        /// </summary>
        private bool isLensMaintenance = false;
        public bool IsLensMaintenance
        {
            get { return isLensMaintenance; }
            set
            {
                isLensMaintenance = value;
                this.RaisePropertyChanged("IsLensMaintenance");
            }
        }

        /// <summary>
        /// Snap状態を示す。
        /// Snap機能を使用中は true, それ以外には false を指定する。
        /// </summary>
        private bool isSnap = false;
        /// <summary>
        /// When true, CameraSnap switches the light sources on before the snap and all of them off
        /// afterwards.
        /// </summary>
        public bool IsSnap
        {
            get { return isSnap; }
            set
            {
                this.isSnap = value;
                this.RaisePropertyChanged("IsSnap");
            }
        }

        private bool isContinuous = false;
        public bool IsContinuous
        {
            get { return isContinuous; }
            set
            {
                this.isContinuous = value;
                this.RaisePropertyChanged("IsContinuous");
            }
        }

        /// <summary>
        /// Lens currently on the revolver, or null when its position matches no configured lens. It
        /// is refreshed by Init and LensChangeCommand, and a null value means GetZMoveLimit applies
        /// no limit.
        /// </summary>
        private ObjectiveLens SelectedObjectiveLens;

        #endregion

        #region Commands

        private RelayCommand<object> xyMoveCommand;
        public ICommand XYMoveCommand
        {
            get
            {
                if (this.xyMoveCommand != null)
                {
                    return this.xyMoveCommand;
                }
                else
                {
                    // The parameter is a direction name such as "LeftUp". The can-execute side
                    // predicts the position one step ahead and disables the button when that point
                    // lies outside all three wells.
                    this.xyMoveCommand = new RelayCommand<object>(
            (para) =>
            {
                string parameter = para.ToString();
                this.XYMove(parameter);
            },
            (para) =>
            {
                return this.XYMoveCanExcute(para.ToString());
            }
            );
                    return this.xyMoveCommand;
                }
            }
        }

        private RelayCommand<object> ratioChangeCommand;
        public ICommand RatioChangeCommand
        {
            get
            {
                if (this.ratioChangeCommand != null)
                {
                    return this.ratioChangeCommand;
                }
                else
                {
                    // The parameter must be integer text; Int32.Parse throws FormatException
                    // otherwise. The new step applies to the next jog and to the next can-execute
                    // check.
                    this.ratioChangeCommand = new RelayCommand<object>(
                        (para) =>
                        {
                                this.ratio = Int32.Parse(para.ToString());
                            },
                        (para) =>
                        {
                                return true;
                            }
                    );
                    return this.ratioChangeCommand;
                }
            }
        }

        private AdjustmentTool.Model.CommandServiceSetting setting;

        // Z Move Limit
        private Dictionary<string, int> zMoveLimitDic;

        private RelayCommand zMoveCommand;
        public ICommand ZMoveCommand
        {
            get
            {
                if (this.zMoveCommand != null)
                {
                    return this.zMoveCommand;
                }
                else
                {
                    // Moves Z to the absolute ZMoterInput only if the limit allows it, then reads
                    // the real position back and snaps; otherwise it only shows the limit message.
                    this.zMoveCommand = new RelayCommand(
                        () =>
                        {
                            if (this.IsZMoveEnabled(this.ZMoterInput))
                            {
                                this.DeviceManager.DeviceZMotor.SetMove(this.ZMoterInput);
                                this.ZMoterOutput = this.DeviceManager.DeviceZMotor.GetMove();
                                this.CameraSnap();
                            }
                            else
                            {
                                this.ShowZMoveLimitMessage();
                            }
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.zMoveCommand;
                }
            }
        }

        private RelayCommand<object> zMovePlusCommand;
        public ICommand ZMovePlusCommand
        {
            get
            {
                if (this.zMovePlusCommand != null)
                {
                    return this.zMovePlusCommand;
                }
                else
                {
                    // The relative step is checked as ZMoterOutput plus the step. For example,
                    // with an output of 5000, a step of 200 and a limit of 5100, the predicted
                    // 5200 is refused and the motor is not moved.
                    this.zMovePlusCommand = new RelayCommand<object>(
                        (para) =>
                        {
                            int plus = Int32.Parse(para.ToString());
                            if (this.IsZMoveEnabled(this.ZMoterOutput + plus))
                            {
                                this.DeviceManager.DeviceZMotor.SetMovePlus(plus);
                                this.ZMoterOutput = this.DeviceManager.DeviceZMotor.GetMove();
                                this.CameraSnap();
                            }
                            else
                            {
                                this.ShowZMoveLimitMessage();
                            }
                        },
                        (para) =>
                        {
                            return true;
                        }
                    );
                    return this.zMovePlusCommand;
                }
            }
        }

        private RelayCommand startLaserCommand; 
        public ICommand StartLaserCommand
        {
            get
            {
                if (this.startLaserCommand != null)
                {
                    return this.startLaserCommand;
                }
                else
                {
                    // Only checked sources are switched on. A laser gets its intensity first and
                    // then SH set to 1 for its index; a non-laser source sets DeviceBF intensity
                    // and then power 1.
                    this.startLaserCommand = new RelayCommand(
                        () =>
                        {
                            foreach (LightSourceData source in this.LightSources)
                            {
                                if (source.IsChecked)
                                {
                                    if (source.IsLaser)
                                    {
                                        this.DeviceManager.DeviceBeam.SetIntensity(source.Index, (float)source.Intensity);
                                        this.DeviceManager.DeviceBeam.SetSH(source.Index, 1);
                                    }
                                    else
                                    {
                                        this.DeviceManager.DeviceBF.SetIntensity(source.Intensity);
                                        this.DeviceManager.DeviceBF.SetPower(1);
                                    }                                    
                                }
                            }
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.startLaserCommand;
                }
            }
        }

        private RelayCommand stopLaserCommand;
        public ICommand StopLaserCommand
        {
            get
            {
                if (this.stopLaserCommand != null)
                {
                    return this.stopLaserCommand;
                }
                else
                {
                    // Switches off every source, whether checked or not, in the reverse order: SH
                    // or power to 0 first, then intensity to 0. DeviceBF is written once for each
                    // non-laser entry.
                    this.stopLaserCommand = new RelayCommand(
                        () =>
                        {
                            foreach (LightSourceData source in this.LightSources)
                            {
                                if (source.IsLaser)
                                {
                                    this.DeviceManager.DeviceBeam.SetSH(source.Index, 0);
                                    this.DeviceManager.DeviceBeam.SetIntensity(source.Index, 0);
                                }
                                else
                                {
                                    this.DeviceManager.DeviceBF.SetIntensity(0);
                                    this.DeviceManager.DeviceBF.SetPower(0);
                                }
                            }
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.stopLaserCommand;
                }
            }
        }

        private RelayCommand<int> filterWheelCommand;
        public ICommand FilterWheelCommand
        {
            get
            {
                if (this.filterWheelCommand != null)
                {
                    return this.filterWheelCommand;
                }
                else
                {
                    // Moves the filter wheel to the integer parameter as given, with no range
                    // check here.
                    this.filterWheelCommand = new RelayCommand<int>(
                        (para) =>
                        {
                            this.DeviceManager.DeviceFW.SetPos(para);
                        },
                        (para) =>
                        {
                            return true;
                        }
                    );
                    return this.filterWheelCommand;
                }
            }
        }

        private RelayCommand csuRUNCommand; 
        public ICommand CSURUNCommand
        {
            get
            {
                if (this.csuRUNCommand != null)
                {
                    return this.csuRUNCommand;
                }
                else
                {
                    this.csuRUNCommand = new RelayCommand(
                        () =>
                        {
                            this.DeviceManager.DeviceCSU.Run();
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.csuRUNCommand;
                }
            }
        }

        private RelayCommand csuStopCommand;
        public ICommand CSUStopCommand
        {
            get
            {
                if (this.csuStopCommand != null)
                {
                    return this.csuStopCommand;
                }
                else
                {
                    this.csuStopCommand = new RelayCommand(
                        () =>
                        {
                            this.DeviceManager.DeviceCSU.Stop();
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.csuStopCommand;
                }
            }
        }

        private RelayCommand moveStageTolensChangePositionCommand;
        public ICommand MoveStageToLensExChangePositionCommand
        {
            get
            {
                if (this.moveStageTolensChangePositionCommand != null)
                {
                    return this.moveStageTolensChangePositionCommand;
                }
                else
                {
                    // The stage move is wrapped in an Action and handed to WarningWindow, which is
                    // shown modally, so the motors are driven only through that window.
                    this.moveStageTolensChangePositionCommand = new RelayCommand(
                        () =>
                        {
                            string message = "Do you want to move stage for Lens change position? If so,  Please be careful!";
                            Action action = () =>
                            {
                                // Z is raised before the stage moves, and the Z readout is
                                // refreshed afterwards because SetPos(UP) changes it.
                                this.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.UP);
                                this.DeviceManager.DeviceStage.SetPos(0, IStage_Pos.LENS_EXCHANGE_POSITION);
                                this.ZMoterOutput = DeviceManager.DeviceZMotor.GetMove();
                            };

                            WarningWindow window = new WarningWindow(message, action)
                            {
                                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            };
                            window.ShowDialog();                            
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.moveStageTolensChangePositionCommand;
                }
            }
        }

        private RelayCommand moveStageToCenterPositionCommand;
        public ICommand MoveStageToCenterCommand
        {
            get
            {
                if (this.moveStageToCenterPositionCommand != null)
                {
                    return this.moveStageToCenterPositionCommand;
                }
                else
                {
                    // Same flow as the lens-exchange command, but it targets the
                    // EYEPIECE_CHANGE_POSITION and redraws the lens marker after the move.
                    this.moveStageToCenterPositionCommand = new RelayCommand(
                        () =>
                        {
                            string message = "Do you want to move stage for center position? If so,  Please be careful!";
                            Action action = () =>
                            {
                                this.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.UP);
                                this.DeviceManager.DeviceStage.SetPos(0, IStage_Pos.EYEPIECE_CHANGE_POSITION);
                                this.ZMoterOutput = DeviceManager.DeviceZMotor.GetMove();
                                this.DrawLensPosition();
                            };

                            WarningWindow window = new WarningWindow(message, action)
                            {
                                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            };
                            window.ShowDialog();
                        },
                        () =>
                        {
                            return true;
                        }
                    );
                    return this.moveStageToCenterPositionCommand;
                }
            }
        }

        private RelayCommand<int> lensChangeCommand;
        public ICommand LensChangeCommand
        {
            get
            {
                if (this.lensChangeCommand != null)
                {
                    return this.lensChangeCommand;
                }
                else
                {
                    // In maintenance mode the position is swapped: 1↔4, 2↔5, 3↔6. Z goes up before
                    // the revolver turns. The selected lens is then read back from the revolver,
                    // so in maintenance mode pressing lens 1 selects the lens whose Index is 4.
                    this.lensChangeCommand = new RelayCommand<int>(
                        (param) =>
                        {
                            int finalPosition = param;
                            if (this.IsLensMaintenance)
                            {
                                finalPosition = this.GetLensMaintenancePosition(finalPosition);
                            }
                            this.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.UP); // Zインプット初期化
                            this.DeviceManager.DeviceMSRevolver.SetPos(finalPosition);
                            this.ZMoterOutput = this.DeviceManager.DeviceZMotor.GetMove();
                            this.SelectedObjectiveLens = this.GetCurrentObjectLens();
                        },
                        (param) =>
                        {
                            return true;
                        }
                    );
                    return this.lensChangeCommand;
                }
            }
        }

        #endregion

        #region Event Or Method

        /// <summary>
        /// Moves the stage to an offset from a well centre. posX is added and posY subtracted, so
        /// for well 2 with (1000, 500) the target is (centreX + 1000, centreY − 500). Any
        /// wellNumber other than 1 or 2 uses well 3's centre. The move is made only when the target
        /// lies inside some well; otherwise the stage is not moved and no snap is taken.
        /// </summary>
        public void XYMoveAmangWells(int wellNumber, int posX, int posY)
        {
            // Only an attachment status that reads exactly 111111 allows the move; any other
            // status stops here with a message box.
            this.IsEnableMonterControl = this.HasJig();
            if (!this.isEnableMonterControl)
            {
                System.Windows.MessageBox.Show("It can't move stage because of Inserting Jig holder.");
                return;
            }

            // The current well is judged from a fresh stage reading, not from the cached outputs.
            var moveinfo = this.DeviceManager.DeviceStage.GetMove(0);
            this.XMoterOutput = moveinfo[0];
            this.YMoterOutput = moveinfo[1];

            Func<int, int, int> IsInWell = (xPos, yPos) =>
            {
                return this.IsInWell1(xPos, yPos) ? 1 : this.IsInWell2(xPos, yPos) ? 2 : this.IsInWell3(xPos, yPos) ? 3 : 0;
            };

            // Well 1 is tested first, then 2, then 3. A result of 0 means the stage is outside
            // every well, and the method aborts.
            var t_currWellNum = IsInWell(this.XMoterOutput, this.YMoterOutput);
            if (t_currWellNum == 0)
            {
                System.Windows.MessageBox.Show("Error");
                return;
            }

            bool shouldPosAdj = false;
            int zMovePulse = 0;

            // ウェルの間を移動する場合はZAUTOを非活性にしてから実行する
            if (wellNumber != t_currWellNum)
            {
                shouldPosAdj = true;
                // The Z pulse is saved before ZAUTO_OFF so that it can be restored once the stage
                // has reached the other well.
                zMovePulse = this.DeviceManager.DeviceZMotor.GetMove();
                this.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.ZAUTO_OFF);
                this.ZMoterOutput = DeviceManager.DeviceZMotor.GetMove();
            }


            // Both centre coordinates come from the same well choice, so a wellNumber outside 1 to
            // 3 maps to well 3 for X and Y alike.
            var t_center = wellNumber == 1 ? this.well1CenterX : wellNumber == 2 ? this.well2CenterX : this.well3CenterX;
            var t_center_Y = wellNumber == 1 ? this.well1CenterY : wellNumber == 2 ? this.well2CenterY : this.well3CenterY;
            var t_movingPosX = t_center + posX;
            var t_movingPosY = t_center_Y - posY;
            // IsInWell checks against all three wells, so a target that falls inside any well
            // passes, not just one inside the requested well.
            if (IsInWell(t_movingPosX, t_movingPosY) > 0)
            {
                this.DeviceManager.DeviceStage.SetMove(0, t_movingPosX, t_movingPosY);

                var t_nowMove = this.DeviceManager.DeviceStage.GetMove(0);
                this.XMoterOutput = t_nowMove[0];
                this.YMoterOutput = t_nowMove[1];

                this.DrawLensPosition();

                // Zモーター位置調整
                // ウェルの間を移動した場合はZAUTOを活性にしてから実行する
                if (shouldPosAdj)
                {
                    // The saved Z is checked at the new stage position, which was just read back,
                    // so the limit applies only if the stage now sits in well 2.
                    if (this.IsZMoveEnabled(zMovePulse))
                    {
                        this.DeviceManager.DeviceZMotor.SetMove(zMovePulse);
                        this.ZMoterOutput = DeviceManager.DeviceZMotor.GetMove();
                    }
                    else
                    {
                        this.ShowZMoveLimitMessage();
                    }
                }

                // カメラをスナップする
                this.CameraSnap();
            }
        }

        /// <summary>
        /// Returns null when the revolver position matches no Index. Indices are i+1 and therefore
        /// unique, so SingleOrDefault never finds two matches.
        /// </summary>
        public ObjectiveLens GetCurrentObjectLens()
        {
            var t_pos = this.DeviceManager.DeviceMSRevolver.GetPos();
            var t_radio = this.ObjectiveLensSources.SingleOrDefault(item => item.Index == t_pos);
            ObjectiveLens lens = null;
            if (t_radio != null)
            {
                lens = t_radio.ObjectiveLens;
            }
            return lens;
        }

        /// <summary>
        /// Must run before any well check or Z limit lookup. It fixes the well centres relative to
        /// the stage centre read from the device at connection time.
        /// </summary>
        private void Init()
        {
            this.IsEnableMonterControl = this.HasJig();
            this.stageCenterX = this.DeviceManager.DeviceUtility.GetMotorPosPulse(1, 1);
            this.stageCenterY = this.DeviceManager.DeviceUtility.GetMotorPosPulse(2, 1);

            // For example, with a stage centre X of 1000000, well 1 is at 630000, well 2 at
            // 1000000 and well 3 at 1385000.
            this.well1CenterX = this.stageCenterX - 370000;
            this.well1CenterY = this.stageCenterY;

            this.well2CenterX = this.stageCenterX;
            this.well2CenterY = this.stageCenterY;

            this.well3CenterX = this.stageCenterX + 385000;
            this.well3CenterY = this.stageCenterY;
            this.SelectedObjectiveLens = this.GetCurrentObjectLens();
            this.ZMoterOutput = this.DeviceManager.DeviceZMotor.GetMove();
        }

        #region Device

        /// <summary>
        /// Reads attachment 2's status. Zero gives false, and otherwise the value is padded to six
        /// digits and compared with "111111", so only the value 111111 gives true; 11111 becomes
        /// "011111" and gives false.
        /// </summary>
        private bool HasJig()
        {
            string readStatus = null;

            var status = this.DeviceManager.DeviceAttachment.GetType(2);
            if (status == 0)
            {
                readStatus = null;
            }
            else
            {
                readStatus = status.ToString("D6");
            }
            return readStatus != null && readStatus == "111111";
        }

        /// <summary>
        /// When IsSnap is true the lights are on only for the snap. The stop step switches off
        /// every source, including ones that were on before the snap.
        /// </summary>
        private void CameraSnap()
        {
            if (this.IsSnap)
            {
                this.StartLaserCommand.Execute(null);
            }
            if (this.CameraSnapBase != null)
            {
                this.CameraSnapBase();
            }
            if (this.IsSnap)
            {
                this.StopLaserCommand.Execute(null);
            }
        }

        #endregion

        #region Control xy position

        /// <summary>
        /// An unknown or null direction leaves the step at 0, but SetMovePlus, the read-back, the
        /// redraw and the snap still run. Positive Y means "Up".
        /// </summary>
        private void XYMove(string parameter)
        {
            var currRatioX = 0;
            var currRatioY = 0;

            if (parameter != null)
            {
                if (parameter.ToString() == "LeftUp")
                {
                    currRatioX -= this.ratio;
                    currRatioY += this.ratio;
                }
                else if (parameter.ToString() == "Up")
                {
                    currRatioY += this.ratio;
                }
                else if (parameter.ToString() == "RightUp")
                {
                    currRatioX += this.ratio;
                    currRatioY += this.ratio;
                }
                else if (parameter.ToString() == "Left")
                {
                    currRatioX -= this.ratio;
                }
                else if (parameter.ToString() == "Right")
                {
                    currRatioX += this.ratio;
                }
                else if (parameter.ToString() == "LeftDown")
                {
                    currRatioX -= this.ratio;
                    currRatioY -= this.ratio;
                }
                else if (parameter.ToString() == "Down")
                {
                    currRatioY -= this.ratio;
                }
                else if (parameter.ToString() == "RightDown")
                {
                    currRatioX += this.ratio;
                    currRatioY -= this.ratio;
                }
            }

            // The relative move is sent without a well check here; that check is done only by the
            // command's can-execute side.
            this.DeviceManager.DeviceStage.SetMovePlus(0, currRatioX, currRatioY);
            var t_nowMove = this.DeviceManager.DeviceStage.GetMove(0);
            this.XMoterOutput = t_nowMove[0];
            this.YMoterOutput = t_nowMove[1];

            this.DrawLensPosition();

            //カメラをスナップする
            this.CameraSnap();
        }

        /// <summary>
        /// Uses the same direction table as XYMove, and the two must stay in step. The prediction
        /// starts from the cached XMoterOutput and YMoterOutput, not from a live stage reading.
        /// </summary>
        private bool XYMoveCanExcute(string parameter)
        {
            var t_ratioX = 0;
            var t_ratioY = 0;

            if (parameter != null)
            {
                if (parameter.ToString() == "LeftUp")
                {
                    t_ratioX -= this.ratio;
                    t_ratioY += this.ratio;
                }
                else if (parameter.ToString() == "Up")
                {
                    t_ratioY += this.ratio;
                }
                else if (parameter.ToString() == "RightUp")
                {
                    t_ratioX += this.ratio;
                    t_ratioY += this.ratio;
                }
                else if (parameter.ToString() == "Left")
                {
                    t_ratioX -= this.ratio;
                }
                else if (parameter.ToString() == "Right")
                {
                    t_ratioX += this.ratio;
                }
                else if (parameter.ToString() == "LeftDown")
                {
                    t_ratioX -= this.ratio;
                    t_ratioY -= this.ratio;
                }
                else if (parameter.ToString() == "Down")
                {
                    t_ratioY -= this.ratio;
                }
                else if (parameter.ToString() == "RightDown")
                {
                    t_ratioX += this.ratio;
                    t_ratioY -= this.ratio;
                }
            }

            // For example, with X at well 2's centre, a step of 100 and "Right", the predicted X
            // is centre + 100, which lies inside well 2's ±40000 band.
            var t_predictedPosX = this.XMoterOutput + t_ratioX;
            var t_predictedPosY = this.YMoterOutput + t_ratioY;

            var flg1 = this.IsInWell1(t_predictedPosX, t_predictedPosY);
            var flg2 = this.IsInWell2(t_predictedPosX, t_predictedPosY);
            var flg3 = this.IsInWell3(t_predictedPosX, t_predictedPosY);

            return flg1 || flg2 || flg3;
        }

        private bool IsInWell1(int tmpX, int tmpY)
        {
            // Circular test with radius dis1 and strict inequality. Math.Pow works on doubles, so
            // squared offsets such as 370000² do not overflow int. For example, dx = dy = 30000
            // gives 1.8e9, which is not below 1.6e9, so the point is outside.
            return Math.Pow((tmpX - this.well1CenterX), 2) + Math.Pow((tmpY - this.well1CenterY), 2) < Math.Pow(this.dis1, 2);
        }

        private bool IsInWell2(int tmpX, int tmpY)
        {
            // Open rectangle of 80000 by 60000 pulses around the centre; points exactly on the
            // edge count as outside.
            return tmpX > this.well2CenterX - this.dis1 && tmpX < this.well2CenterX + this.dis1 && tmpY > this.well2CenterY - this.dis2 && tmpY < this.well2CenterY + this.dis2;
        }

        private bool IsInWell3(int tmpX, int tmpY)
        {
            return tmpX > this.well3CenterX - this.dis1 && tmpX < this.well3CenterX + this.dis1 && tmpY > this.well3CenterY - this.dis2 && tmpY < this.well3CenterY + this.dis2;
        }

        /// <summary>
        /// レンズの位置を特定
        /// </summary>
        private void DrawLensPosition()
        {
            // The stage centre is re-read on every redraw, so the marker always tracks the current
            // centre reading, while the well centres keep the values fixed in Init.
            stageCenterX = this.DeviceManager.DeviceUtility.GetMotorPosPulse(1, 1);
            stageCenterY = this.DeviceManager.DeviceUtility.GetMotorPosPulse(2, 1);

            var stageMovements = this.DeviceManager.DeviceStage.GetMove(0);
            this.XMoterOutput = stageMovements[0];
            this.YMoterOutput = stageMovements[1];

            // Offsets are in pulses from the stage centre; the marker uses one canvas unit per
            // 10000 pulses.
            var deviffX = (double)(this.XMoterOutput - this.stageCenterX);
            var deviffY = (double)(this.YMoterOutput - this.stageCenterY);

            // Y is negated because canvas Top grows downward. For example, with X at centre +
            // 370000 the marker's Left is 37 + 60 − 1 = 96, and at the centre it is 59 Left and 19
            // Top.
            this.LensPosRectangelCanvasLeft = (deviffX / 10000) + 60 - 1;
            this.LensPosRectangelCanvasTop = (-deviffY / 10000) + 20 - 1;
        }

        /// <summary>
        /// Swaps the first three revolver positions with the last three. Any input outside 1 to 6
        /// gives 0.
        /// </summary>
        private int GetLensMaintenancePosition(int i)
        {
            int num = 0;
            if (i == 1)
            {
                num = 4;
            }
            if (i == 2)
            {
                num = 5;
            }
            if (i == 3)
            {
                num = 6;
            }
            if (i == 4)
            {
                num = 1;
            }
            if (i == 5)
            {
                num = 2;
            }
            if (i == 6)
            {
                num = 3;
            }
            return num;
        }

        #endregion

        #region Z Move Limit

        /// <summary>
        /// Returns a limit only when a lens is selected, jig control is enabled, and the cached
        /// stage position lies inside well 2. An exact lens-name entry wins, the empty-name entry
        /// serves as the default, and otherwise the result is null, meaning no limit.
        /// </summary>
        private int? GetZMoveLimit()
        {
            int? limit = null;
            var lens = this.SelectedObjectiveLens;
            if (lens != null)
            {
                if (this.IsEnableMonterControl && this.IsInWell2(this.XMoterOutput, this.YMoterOutput))
                {
                    string name = string.Empty;
                    bool contains = false;
                    if (this.zMoveLimitDic.ContainsKey(lens.ProductInformation.Name))
                    {
                        name = lens.ProductInformation.Name;
                        contains = true;
                    }
                    else if (this.zMoveLimitDic.ContainsKey(string.Empty))
                    {
                        name = string.Empty;
                        contains = true;
                    }
                    if (contains)
                    {
                        limit = zMoveLimitDic[name];
                    }
                }                
            }
            return limit;
        }

        /// <summary>
        /// The limit is inclusive. With a limit of 5000, a target of 5000 is allowed and 5001 is
        /// refused. A null limit allows any pulse.
        /// </summary>
        private bool IsZMoveEnabled(int testPulse)
        {
            bool enabled = false;
            var limit = this.GetZMoveLimit();
            if (limit != null)
            {
                // 上限を指定
                if (testPulse <= limit.Value)
                {
                    enabled = true;
                }
            }
            else
            {
                // 上限なし
                enabled = true;
            }
            return enabled;
        }

        /// <summary>
        /// Looks the limit up again so the message can quote it; if the lookup now returns null,
        /// only the first line is shown.
        /// </summary>
        private void ShowZMoveLimitMessage()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("It has been reached the upper limit of moving the z-motor.");
            var limit = this.GetZMoveLimit();
            if (limit != null)
            {
                builder.AppendLine("The upper limit pulse is " + limit.Value + ".");
            }
            // The dialog is owned by the main window, so it stays modal over the whole
            // application.
            MessageBox.Show(App.Current.MainWindow, builder.ToString(), "Z Move Limit", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        #endregion

        #endregion


        #region IComPortChangable 実装

        /// <summary>
        /// Reopens the shared serial device only when it is closed, so calling Open twice is
        /// harmless.
        /// </summary>
        public void Open()
        {
            if (!this.DeviceManager.RemoteDevice.IsOpened)
            {
                this.DeviceManager.RemoteDevice.ReOpen();
            }
        }

        public void Close()
        {
            if (this.DeviceManager.RemoteDevice.IsOpened)
            {
                this.DeviceManager.RemoteDevice.Close();
            }
        }

        /// <summary>
        /// GetSystemVersion serves as the probe command. Only on success are Init and the marker
        /// redraw run, which is the one place the well centres get computed.
        /// </summary>
        public bool CheckConnection()
        {
            ComPortChecker checker = new ComPortChecker()
            {
                SerialDevice = this.DeviceManager.RemoteDevice,
                TryCommunication = () =>
                {
                    this.DeviceManager.DeviceUtility.GetSystemVersion();
                },
            };

            if (checker.CheckConnection())
            {
                this.Init();
                DrawLensPosition();
                return true;
            }

            return false;
        }

        #endregion
    }
}
