/*
 * Backs the timelapse panel with a view model over a TimelapsSetting. It covers a base interval
 * and iteration count with interval-change events, and a Fast mode governed by FPS and total
 * period. The owner sets TimelapsConditionAlias, MeasurementSettingAlias, MeasurementStatus and
 * the delegate fields before calling Initialize, because most members read Source, SourceChannel
 * or the status. Edits to TotalPeriod or UseFPS run ChangeFPS, which weighs device, storage and
 * timepoint limits, may force the FPS checkbox, posts a dialog and rewrites FPS. Event edits keep
 * Source.TimelapsEventList and ChangeIntervalEvents in the same order and recompute each event's
 * PastTime and DurationSpan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using Welbetor.LS.ICM.Model.Primitive;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;

namespace Welbetor.LS.ICM.Model.ViewModels.R104
{  
    /// <summary>
    /// Notifications go through ViewModelBase.RaisePropertyChanged with literal property names, so
    /// renaming a property means updating every string that names it, including those in the
    /// owner's bindings.
    /// </summary>
    public class TimelapseConditionViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null until the TimelapsConditionAlias setter runs; Source reads its Target, so
        /// almost every member needs it assigned first.
        /// </summary>
        AliasObject<TimelapsSetting> timelapseConditionAlias = null;
        /// <summary>
        /// Invoked with the new type by the TimelapseSelectType setter, Initialize and
        /// SourceReloaded; the empty default lets those calls run without a null check.
        /// </summary>
        public Action<Welbetor.LS.ICM.Models.ModelData.Schema.R104.ETimelapseSelectType> TimelapseSelectTypeChanged = delegate(Welbetor.LS.ICM.Models.ModelData.Schema.R104.ETimelapseSelectType tmode) { };
        /// <summary>
        /// Called only when HasFPSError actually flips, so the owner can requery command
        /// availability.
        /// </summary>
        public Action UpdateCanExcute = () => { };
        /// <summary>
        /// Queried by CalcDeviceFPS for the channel's hardware frame rate; if it throws, the
        /// exception is logged and the fallback of 5 fps is used instead.
        /// </summary>
        public Func<Channel, double> GetDeviceMaxFPS = (Channel ch) => { return 0; };
        /// <summary>
        /// Read on every SourceChannel access; when it yields null, ChangeFPS and CheckFPSError
        /// skip all Fast-mode calculations.
        /// </summary>
        public Func<Channel> SourceChannelDelg = delegate() { return null; };
        /// <summary>
        /// First argument asks the owner to recompute exposure time from the new FPS; second gives
        /// the rounding direction. Both are false for TotalPeriod and Iteration changes.
        /// </summary>
        public Action<bool, bool> SelectedIterationChanged = delegate(bool isUpdateExposureTime, bool isUpperExposureTime) { };
        string waningMessageOfChangingFPSbuf = string.Empty;
        /// <summary>
        /// Backing field for UseFPSEnabled, which only ChangeFPS writes through its setter.
        /// </summary>
        bool useFpsEnabled = true;
        /// <summary>
        /// Device-limited FPS ceiling, replaced by ChangeFPS through MaxDeviceFPS; FPSPresiseMax
        /// takes the smaller of this and MaxSystemFPS.
        /// </summary>
        decimal maxDeviceFps = 20;
        /// <summary>
        /// Spinner formatting state, switched by ChangeFpsOfDecimalPlacesAndSmallChange to 0 places
        /// and a step of 1 at 20 fps and above.
        /// </summary>
        private decimal _decimalPlaces = 1;
        private decimal _smallChange = 0.1m;
        /// <summary>
        /// Upper FPS bound outside accelerated mode; the accelerated bound below replaces it when
        /// GetCanFast100Timelaps is true.
        /// </summary>
        private const decimal max_setting_fps = 20;
        private const decimal max_setting_fast_fps = 99.925469123781355m;

        /// <summary>
        /// While true, ChangeFPS skips its whole recomputation and only refreshes HasFPSError.
        /// </summary>
        bool isSusppendFPSChange = false;
        /// <summary>
        /// Set for the duration of ChangeFPS so FPS writes made there pass false as the
        /// exposure-update flag to SelectedIterationChanged.
        /// </summary>
        bool isSusppendUpdateExposureTime = false;
        /// <summary>
        /// A NumberTrigger change raised by the wrapper held here does not schedule a re-sort in
        /// ChangeIntervalEvent_PropertyChanged.
        /// </summary>
        ChangeIntervalEvent ratestSender = null;

        /// <summary>
        /// Wrappers mirroring Source.TimelapsEventList index for index; Add, Remove and the sort
        /// edit both collections together.
        /// </summary>
        ObservableCollection<ChangeIntervalEvent> changeIntervalEvents = new ObservableCollection<ChangeIntervalEvent>();

        public TimelapseConditionViewModel()
        {
            // Hooks the collection so every wrapper added later gets its PropertyChanged routed to
            // ChangeIntervalEvent_PropertyChanged.
            ChangeIntervalEvents.CollectionChanged += new NotifyCollectionChangedEventHandler(ChangeIntervalEvents_CollectionChanged);
        }


        /// <summary>
        /// タイムラプス設定情報へのアクセス
        /// </summary>
        public AliasObject<TimelapsSetting> TimelapsConditionAlias
        {
            get
            {
                return this.timelapseConditionAlias;
            }
            set
            {
                this.timelapseConditionAlias = value;
                // Rebuilds the wrappers from the new setting's event list, which reads Source, so
                // a null value cannot be assigned here.
                this.CreateChangeIntervalEvents();
            }
        }

        public TimelapsSetting Source
        {
            get
            {
                // Resolved through the alias on each read, so a retargeted alias is seen at once
                // without rebinding.
                return this.TimelapsConditionAlias.Target;
            }
        }

        #region 加速タイムラプス用

        /// <summary>
        /// タイムラプスタイプ選択（加速タイムラプスか）
        /// </summary>
        bool isSelectionTimelapseType;
        public bool IsSelectionTimelapseType
        {
            // Only stored and announced; nothing in this view model reads it.
            set { isSelectionTimelapseType = value; RaisePropertyChanged("IsSelectionTimelapseType"); }
            get { return isSelectionTimelapseType; }
        }

        public ETimelapseSelectType TimelapseSelectType
        {
            get { return Source.TimelapseSelectType; }
            set
            {
                // The type is stored before the notifications and the owner callback, so handlers
                // reading TimelapseSelectType see the new value.
                Source.TimelapseSelectType = value;
                RaisePropertyChanged("TimelapseSelectType");
                RaisePropertyChanged("IsFPSSettingEnabled");
                TimelapseSelectTypeChanged(value);

                // Recomputed here because CheckFPSError reports an error only in Fast mode, so
                // switching type can set or clear it.
                HasFPSError = CheckFPSError();
            }
        }

        /// <summary>
        /// 加速タイムラプスを変更できるか
        /// MD固定のため常にTrue
        /// </summary>
        public bool IsEnabledTimelapseSelect { get { return true; } }

        /// <summary>
        /// 加速タイムラプス使用をするか
        /// </summary>
        bool isUsingFastTimeLapseEnabled;
        public bool IsUsingFastTimeLapseEnabled
        {
            get { return isUsingFastTimeLapseEnabled; }
            // One of the three conditions of GetCanFast100Timelaps; changing it recomputes nothing
            // by itself, so callers run ChangeFPS or Initialize afterwards.
            set { this.isUsingFastTimeLapseEnabled = value; this.RaisePropertyChanged("IsUsingFastTimeLapseEnabled"); }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize()
        {
            // Pushes the stored type to the owner and records whether accelerated mode applies;
            // needs the alias and the channel delegate already set.
            TimelapseSelectTypeChanged(this.Source.TimelapseSelectType);
            // Stores the accelerated-mode result on the setting so later readers of Is100FPS see
            // the current state.
            this.Source.Is100FPS = this.GetCanFast100Timelaps();
        }

        Channel SourceChannel
        {
            get
            {
                // Evaluates the delegate each time, so repeated reads within one method can return
                // different channels if the owner changes it.
                return this.SourceChannelDelg();
            }
        }

        /// <summary>
        /// FPS换算露光时间
        /// </summary>
        /// <param name="isUpper">换大还是换小</param>
        /// <returns>露光时间</returns>
        public int GetExposureTime(bool isUpper = false)
        {
            // Uses the stored FPS; with the default isUpper false it floors outside accelerated
            // mode and rounds up in accelerated mode.
            return GetExposureTime(this.FPS, isUpper, this);
        }

        // H/W全力 add ST
        /// <summary>
        /// FPS换算露光时间
        /// </summary>
        /// <param name="fps">FPSの値</param>
        /// <param name="isUpper">换大还是换小</param>
        /// <param name="thisVM">自己のVM（staticを使ったのはオーバーロード定義したらうざかったから）</param>
        /// <returns>露光时间</returns>
        public static int GetExposureTime(decimal fps, bool isUpper, TimelapseConditionViewModel thisVM)
        {
            int result;

            // The rounding directions are swapped between modes. At 3 fps, 1000/3 is 333.3 ms: in
            // accelerated mode isUpper gives 333 and otherwise 334; outside it isUpper gives 334
            // and otherwise 333. Any fps at or below 0 yields 0.
            if (thisVM.GetCanFast100Timelaps())
            {
                result = isUpper ?
                     fps > 0 ? (int)Math.Floor(1000 / fps) : 0
                   : fps > 0 ? (int)Math.Ceiling(1000 / fps) : 0;
            }
            else if (isUpper)
            {
                result = fps > 0 ? (int)Math.Ceiling(1000 / fps) : 0;
            }
            else
            {
                result = fps > 0 ? (int)Math.Floor(1000 / fps) : 0;
            }

            return result;
        }
        // H/W全力 add ED

        /// <summary>
        /// FPS の露光時間[ms](1 フレームの時間を切り捨てた値。FPS が 0 以下なら 0)
        /// </summary>
        public static int GetExposureTime(decimal fps)
        {
            // Always rounds down: 7 fps gives 1000/7 = 142.857, so 142 ms; 0 or negative gives 0.
            return fps > 0 ? (int)Math.Floor(1000 / fps) : 0;
        }

        /// <summary>
        /// 露光时间最大值
        /// </summary>
        /// <returns></returns>
        public int GetMaxExposure()
        {
            // Both paths give 10000, so the result does not depend on the timelapse type.
            var result = 10000;

            if (this.TimelapseSelectType == ETimelapseSelectType.Fast)
            {
                result = 10000;
            }
            return result;
        }

        /// <summary>
        /// 露光时间最小值
        /// </summary>
        /// <returns></returns>
        public int GetMinExposure()
        {
            var result = 50;

            // The lower bound drops from 50 to 10 only when GetCanFast100Timelaps holds;
            // StrMinExposure shows the same value.
            if (this.GetCanFast100Timelaps())
            {
                result = 10;
            }

            return result;
        }
        /// <summary>
        /// show message dialog or not
        /// </summary>
        public bool SuppressMessageWindow { get; set; }
        /// <summary>
        /// 通过硬件FPS值计算可设定FPS值
        /// 并依据硬件限制设置UseFPSEnabled
        /// </summary>
        Decimal CalcDeviceFPS(ref bool fpsContrlSwDisabled, ref bool usefpsControl, ref string detailMsg, out decimal maxFPS)
        {
            // Returns 5 and leaves the flags untouched unless a channel exists and the type is
            // Fast; only then is the hardware rate fetched and passed through CheckFPS.
            Decimal devcieFPS = 5;
            // The cap passed out here is also CheckFPS's starting device value, since maxFPS goes
            // to it by reference.
            maxFPS = GetCanFast100Timelaps() ? max_setting_fast_fps : max_setting_fps;
            detailMsg = string.Empty;
            if (this.SourceChannel != null && this.TimelapseSelectType == ETimelapseSelectType.Fast)
            {
                // When the camera disallows FPS setting, the disable flag is reset to false here;
                // CheckFPS can still set it again.
                if (!this.IsFPSSettingEnabled)
                {
                    fpsContrlSwDisabled = false;
                }

                // Fallback used when GetDeviceMaxFPS throws; the error is logged and the
                // calculation continues with 5 fps.
                var fps = (double)devcieFPS;
                try
                {
                    fps = GetDeviceMaxFPS(this.SourceChannel);
                }
                catch(Exception ex)
                {
                    Provider.Current.WriteLog(new HandledException()
                    {
                        Information = "CalcDeviceFPS error",
                        InnerException = ex
                    });
                }
                devcieFPS = CheckFPS(fps, ref detailMsg, ref fpsContrlSwDisabled, ref usefpsControl, ref maxFPS);
            }
            return devcieFPS;
        }

        private decimal CheckFPS(double fps, ref string detailMsg, ref bool fpsContrlSwDisabled, ref bool usefpsControl, ref decimal maxDeviceFPS)
        {
            // Starts from the system cap received by reference; with binning other than 1 it stays
            // there, so only the system cap limits the device value.
            var devcieFPS = (double)maxDeviceFPS;
            var systemMaxFPS = GetCanFast100Timelaps() ? max_setting_fast_fps : max_setting_fps;
            // At binning 1 the device rate is estimated from image size. With stitching and
            // stitched-image writing on, NaX and NaY are treated as percentages: 50 and 50 give
            // 2500/10000 = 0.25. Outside accelerated mode, with a camera size ratio of 1, that
            // gives 5/0.25 = 20 fps.
            if (SourceChannel.CameraSetting.Binning == 1)
            {
                var stitchP = this.MeasurementSettingAlias.Target.Wells.StitchParameter;
                var ratio = ImagingProtocolProvider.GetCameraSizeRatio(SourceChannel.CameraSetting.Camera);
                var stitRatio = 1d;
                if (stitchP.IsStitchEnabled && stitchP.IsWritingStitchedImageEnabled) stitRatio = (double)(stitchP.NaX * stitchP.NaY) / Math.Pow(100, 2); //100=100% / 2=２次元
                devcieFPS = GetCanFast100Timelaps() ? GetFPSBaseValue(fps, systemMaxFPS, stitRatio) : 5 / (stitRatio * ratio);
            }

            // Clamps the estimate to the system cap; the result goes back to the caller as the
            // reachable maximum.
            maxDeviceFPS = ((decimal)devcieFPS < systemMaxFPS) ? (decimal)devcieFPS : systemMaxFPS;
            if(this.UseFPS)
            {
                // Only in the UseFPS pass is the hardware rate itself also a ceiling.
                maxDeviceFPS = ((decimal)fps < maxDeviceFPS) ? (decimal)fps : maxDeviceFPS;
            }
            // When the reachable maximum is below the hardware rate, the switch is disabled and
            // forced to IsFPSSettingEnabled, with binning and trimming advice shown only when FPS
            // setting is allowed.
            if (maxDeviceFPS < (decimal)fps)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Please do either or both of the following items to turn off FPS mode.");
                sb.AppendLine("1. To increase binning number in \"Detail\" expander.");
                sb.Append("2. To check \"Save as trimmed image\" and decrease trimming percentage from \"Option\" -> \"Trimming Parameter\" on menu bar.");
                detailMsg = this.IsFPSSettingEnabled ? sb.ToString() : "";
                fpsContrlSwDisabled = true;
                //#Bug#40648
                usefpsControl = IsFPSSettingEnabled;
            }
            // The rate tested below is the hardware rate clipped to the device estimate, which is
            // not yet clipped to the system cap.
            fps = Math.Min(fps, devcieFPS);

            // Below FPSMin (0.1) the switch is disabled and forced off, and FPSMin is returned;
            // the message text names the channel's exposure.
            if ((decimal)fps < FPSMin)
            {
                detailMsg = this.IsFPSSettingEnabled ? 
                    "Exposure time [" + SourceChannel.LightSource.Exposure + "ms] is too long in FPS mode.\nPlease set shorter exposure time."
                    : "";

                fpsContrlSwDisabled = true;
                usefpsControl = false;
                return FPSMin;
            }
            else if (MaxSystemFPS < CalcUIFPS(Source.UseFPS, fps))
            {
                detailMsg = this.IsFPSSettingEnabled ?    
                    "Please set Total Period less than " + (Math.Floor(GetMaxTimepointCount() / (double)CalcUIFPS(Source.UseFPS, fps)) + 1).ToString("0") + "s to activate \"FPS checkbox\"."
                    : "";

                fpsContrlSwDisabled = true;
                //#Bug#40648
                usefpsControl = IsFPSSettingEnabled;
                return MaxSystemFPS;
            }
            else
            {
                return (decimal)fps;
            }
        }

        /// <summary>
        /// 监控总时间（１／ｔ）和ＦＰＳ使用开关，变更Ｆｐｓ设定值
        /// </summary>
        public void ChangeFPS()
        {
            // Stays set until the end of the method, covering the FPS writes below; it is cleared
            // even when the Fast block is skipped.
            this.isSusppendUpdateExposureTime = true; //露光時間のタイムラプス間隔自動変更抑止
            // Runs only for Fast mode with a channel; otherwise only HasFPSError is refreshed.
            if (this.SourceChannel != null && this.TimelapseSelectType == ETimelapseSelectType.Fast && !this.isSusppendFPSChange)
            {
                bool buffUseFps, devFpsCntSwD, usefpsControl, devFpsCntSwD1, usefpsControl1;
                string detailMsg = string.Empty, detailMsg1 = string.Empty;
                decimal maxDevcieFps1, maxDevcieFps;

                // Source.UseFPS is flipped for two passes because CheckFPS and CalcUIFPS branch on
                // it; the saved value is restored after both.
                buffUseFps = Source.UseFPS; //tmp
                Source.UseFPS = true;
                devFpsCntSwD = false;
                usefpsControl = false;
                this.CalcDeviceFPS(ref devFpsCntSwD, ref usefpsControl, ref detailMsg, out maxDevcieFps);
                
                Source.UseFPS = false;
                devFpsCntSwD1 = false;
                usefpsControl1 = false;
                // The device FPS kept is the one from the UseFPS-off pass; it becomes the FPS when
                // the checkbox ends up off.
                var devcieFPS = this.CalcDeviceFPS(ref devFpsCntSwD1, ref usefpsControl1, ref detailMsg1, out maxDevcieFps1);
                
                bool fpsContrlSwDisabled = false;
                bool atFpsContrlSwDisabled = false;
                string message = string.Empty;

                // The UseFPS-off pass wins when it disables the switch; the UseFPS-on pass is used
                // only when it alone does.
                if (devFpsCntSwD || devFpsCntSwD1)
                {
                    if (devFpsCntSwD1)  //true by FPS unused
                    {
                        fpsContrlSwDisabled = devFpsCntSwD1;
                        atFpsContrlSwDisabled = usefpsControl1;
                        message = detailMsg1;
                    }
                    else if (devFpsCntSwD)
                    {
                        fpsContrlSwDisabled = devFpsCntSwD;
                        atFpsContrlSwDisabled = usefpsControl;
                        message = detailMsg;
                    }
                }
                Source.UseFPS = buffUseFps;

                // A dialog is due only if the switch's enabled state or the checkbox value would
                // change, and the chosen pass produced text.
                bool isShowMessage = ((UseFPSEnabled != !fpsContrlSwDisabled) || (Source.UseFPS != atFpsContrlSwDisabled)) && !string.IsNullOrEmpty(message);
                bool isshowAutoChgMsg = false;
                var sb = new StringBuilder();
                // When the switch is disabled and the forced value differs from the current
                // checkbox, the checkbox is changed here and the dialog says which way.
                if (fpsContrlSwDisabled && Source.UseFPS != atFpsContrlSwDisabled)
                {
                    if (atFpsContrlSwDisabled)
                    {
                        sb.AppendLine("\"FPS checkbox\" automatically turns ON.");
                    }
                    else
                    {
                        sb.AppendLine("\"FPS checkbox\" automatically turns OFF.");
                    }
                    isshowAutoChgMsg = true;
                    Source.UseFPS = atFpsContrlSwDisabled;
                    RaisePropertyChanged("UseFPS");
                }
                isShowMessage = isShowMessage && !SuppressMessageWindow;
                // The dialog is posted through the dispatcher, so it opens after the current
                // change completes; it appends the "disabled" line only when no automatic ON/OFF
                // line was written.
                var dispatchAction = new Action(() => 
                {
                    if (isShowMessage)
                    {
                        if (!isshowAutoChgMsg)
                        {
                            sb.AppendLine("\"FPS checkbox\" is disabled.");
                        }
                        sb.Append(message);
                        MessageBox.Show(Application.Current.MainWindow, sb.ToString(), "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                });
                Application.Current.Dispatcher.BeginInvoke(dispatchAction);

                // The UseFPSEnabled setter also ANDs in IsFPSSettingEnabled, so this cannot enable
                // the switch on a camera that disallows FPS setting.
                UseFPSEnabled = !fpsContrlSwDisabled;
                // The ceiling is taken from the pass matching the final checkbox state; setting it
                // announces FPSMax.
                MaxDeviceFPS = Source.UseFPS ? maxDevcieFps : maxDevcieFps1; //ハード装置制限最大値

                // H/W全力 ADD ST
                decimal fpsPreMax = 0;

                // With the checkbox on, the current FPS is kept but capped by FPSPresiseMax; with
                // it off, the device rate from the off pass is capped instead.
                if (Source.UseFPS)
                {
                    fpsPreMax = FPS <= FPSPresiseMax ? FPS : FPSPresiseMax;
                }
                else
                {
                    fpsPreMax = devcieFPS <= FPSPresiseMax ? devcieFPS : FPSPresiseMax;
                }

                // In accelerated mode the uncapped precise value is stored separately in
                // FPSPresise, and the UI value goes through SetFPS without the exposure callback
                // path.
                if (GetCanFast100Timelaps())
                {
                    this.Source.Is100FPS = true;
                    this.Source.FPSPresise = fpsPreMax;
                    this.SetFPS(CalcUIFPS(Source.UseFPS, (double)fpsPreMax), false);
                }
                else
                {
                    // Outside accelerated mode the FPS setter runs; it still calls
                    // SelectedIterationChanged, but with the update flag false because the
                    // suspension flag is set.
                    this.FPS = CalcUIFPS(Source.UseFPS, (double)fpsPreMax);
                }
                // H/W全力 ADD ED

            }

            // Refreshed after every call, since a new TotalPeriod or checkbox state changes
            // FPSPresiseMax or the UseFPS condition.
            HasFPSError = CheckFPSError();

            this.isSusppendUpdateExposureTime = false; //露光時間のタイムラプス間隔自動変更抑止
        }

        /// <summary>
        /// 物理最大值和对应FPS值计算
        /// </summary>
        decimal CalcUIFPS(bool useFps, double fps, bool ignore = false)
        {
            decimal uIFPS = 0;
            // With UseFPS the value is floored to one decimal: 12.37 gives 12.3.
            if (useFps)
            {
                uIFPS = GetDecimalFloor(fps);
            }
            else
            {
                if(!ignore)
                {
                    // Without ignore, rates above 20 round to whole numbers and others to one
                    // decimal, then floor: 12.37 gives 12.4 and 25.6 gives 26.
                    int decimals = (fps > 20) ? 0 : 1;
                    uIFPS = GetDecimalFloor(Math.Round(fps, decimals, MidpointRounding.ToEven));
                }
                else
                {
                    // The ignore path rounds up to a whole number, so 12.37 gives 13;
                    // CheckFPSError uses it in accelerated mode.
                    uIFPS = (decimal)Math.Ceiling(fps);
                }
            }
            return uIFPS;
        }

        bool CheckFPSError()
        {
            bool isFPSError = false;
            // Only Fast mode with the checkbox off and a channel can be in error, because only
            // then does FPS follow from exposure.
            if (this.TimelapseSelectType == ETimelapseSelectType.Fast && !UseFPS && SourceChannel != null)
            {
                if(GetCanFast100Timelaps())
                {
                    // Error when the whole-number ceiling of FPSPresiseMax is below the rate the
                    // exposure needs: 40 ms needs 25 fps, so a ceiling of 20.3 (rounded up to 21)
                    // fails.
                    decimal curMinUIFPS = CalcUIFPS(UseFPS, 1000.0 / (double)SourceChannel.LightSource.Exposure, true);
                    isFPSError = CalcUIFPS(UseFPS, (double)FPSPresiseMax, true) < curMinUIFPS;                                       
                }
                else
                {
                    // Here the raw ceiling is compared with the rounded rate: 300 ms gives 3.333,
                    // shown as 3.3, so FPSPresiseMax below 3.3 is an error.
                    decimal curMinUIFPS = CalcUIFPS(UseFPS, 1000.0 / (double)SourceChannel.LightSource.Exposure);
                    isFPSError = FPSPresiseMax < curMinUIFPS;
                }
            }            
            return isFPSError;
        }
        
        /// <summary>
        /// デバイスが加速対応 かつ FPS指定 の場合に時限タイムラプスが加速可能かを返す
        /// </summary>
        /// <returns></returns>
        public bool GetCanFast100Timelaps()
        {
            // The conditions short-circuit left to right, so the channel's camera is read only
            // when IsUsingFastTimeLapseEnabled is true.
            return (this.IsUsingFastTimeLapseEnabled && SourceChannel.CameraSetting.Camera.IsFastTimelaps && this.TimelapseSelectType == ETimelapseSelectType.Fast);
        }

        int GetMaxTimepointCount()
        {
            // The same 9999 bound divides TotalPeriod in MaxSystemFPS, TotalPeriodMax and the
            // TotalPeriod setter.
            return MAX_TIMEPOINT_COUNT;
        }

        /// <summary>
        /// 加速タイムラプス時の保存速度と転送時間よりFPS基準値を算出
        /// </summary>
        double GetFPSBaseValue(double fps, decimal cnstMaxFps, double ratio)
        {
            // Only called from CheckFPS at binning 1, so bin2 is 1 on that path; the incoming fps
            // is overwritten below.
            decimal storageSpeed = 50;
            var bin2 = SourceChannel.CameraSetting.Binning * SourceChannel.CameraSetting.Binning;
            var hPix = SourceChannel.CameraSetting.Camera.DeviceEffectiveHorizontalPixels_pixel;
            var vPix = SourceChannel.CameraSetting.Camera.DeviceEffectiveVerticalPixels_pixel;
            var maxSecond = TotalPeriod.TotalSeconds;
            // Bytes per image at two bytes per pixel, scaled by the stitch ratio.
            var imageSize = hPix * vPix * 2d / bin2 * ratio;
            var storedSize = (double)storageSpeed * 1000d * 1000d * maxSecond;
            var minTransferTime = 6.666666666666667;
            // Transfer time grows linearly from 6.667 ms. For 2000×1000 pixels it is 8.333/1e6 ×
            // 2e6 + 6.667 = 23.333 ms, so transferFps is about 42.9.
            var transferTime = (15d - minTransferTime) / 1000000d * (hPix * vPix / bin2 * ratio) + minTransferTime;
            var transferFps = 1d / (transferTime / 1000d);
            // For that image (4e6 bytes) and a 100 s period, storedSize is 5e9 and fps is (15e9 +
            // 5e9)/4e6/100 = 50; the smaller transfer rate of 42.9 is returned.
            fps = (15000000000d + storedSize) / imageSize / maxSecond;
            fps = transferFps < fps ? transferFps : fps;
            return fps;
        }

        /// <summary>
        /// タイムラプス時間（１／ｔ）最大値
        /// </summary>
        public TimeSpan TotalPeriodMax
        {
            get
            {
                //TimeSpanの日付の上限は9999日で近似値。
                if(this.GetCanFast100Timelaps())
                {
                    // In accelerated mode the precise FPS is used: at 20 fps, 9999/20 = 499.95
                    // rounds to 500 s. Otherwise the displayed FPS is floored, giving 499 s.
                    return TimeSpan.FromSeconds((double)GetDecimalFloor(Math.Round(9999d / (double)Source.FPSPresise)));
                }
                
                return TimeSpan.FromSeconds(Math.Floor(9999.0 / (double)this.FPS));
            }
        }

        /// <summary>
        /// タイムラプス時間（１／ｔ）
        /// </summary>
        public TimeSpan TotalPeriod
        {
            get
            {
                return Source.TotalPeriod;
            }

            set
            {
                // A zero period, or one longer than 9999/0.1 = 99990 s, is ignored silently
                // without any notification.
                if (value.TotalSeconds == 0 || (decimal)(9999 / value.TotalSeconds) < this.FPSMin)
                {
                    return;
                }
                Source.TotalPeriod = value;

                //FPS設定によりTimelaps情報更新
                ChangeFPS();

                RaisePropertyChanged("FastIteration");
                RaisePropertyChanged("EstimatedTimeOfOneTimeLapse");
                RaisePropertyChanged("TotalImagesSize");
                RaisePropertyChanged("TotalImagesNum");
                RaisePropertyChanged("IsDataSizeOverStrage");
                // Passes false for the exposure update, since a period change alters only the FPS
                // path, which ChangeFPS has already handled.
                SelectedIterationChanged(false, false);
            }
        }

        /// <summary>
        /// FPS設定による時限タイムラプス時間指定チェック可否
        /// </summary>
        public bool UseFPSEnabled
        {
            get { return this.useFpsEnabled; }
            set
            {
                // Cannot become true while the camera disallows FPS setting.
                this.useFpsEnabled = this.IsFPSSettingEnabled && value;
                RaisePropertyChanged("UseFPSEnabled");
            }
        }

        /// <summary>
        /// FPS設定による時限タイムラプス時間指定チェック
        /// </summary>
        public bool UseFPS
        {
            get { return Source.UseFPS; }
            set
            {
                // The value is masked like UseFPSEnabled, and ChangeFPS may then flip it again to
                // match device limits.
                Source.UseFPS = this.IsFPSSettingEnabled && value;
                RaisePropertyChanged("UseFPS");

                //FPS設定により時限タイムラプス時間指定チェック状態変更
                ChangeFPS();
            }
        }

        decimal MaxDeviceFPS
        {
            get
            {
                return maxDeviceFps;
            }
            set
            {
                maxDeviceFps = value;
                // Announces FPSMax rather than its own name, because FPSMax is derived from this
                // value through FPSPresiseMax.
                RaisePropertyChanged("FPSMax");
            }
        }

        public bool IsFPSSettingEnabled
        {
            get
            {
                // With no channel this reports true, so FPS controls stay enabled until a camera
                // says otherwise.
                return this.SourceChannel == null || !this.SourceChannel.CameraSetting.Camera.IsFPSSettingDisabled;
            }
        }

        /// <summary>
        /// FPS最大值（ＵＩ表示用文字列）
        /// </summary>
        public string StrMaxFPS
        {
            get
            {
                // The accelerated cap is shown rounded up, so 99.92… displays as 100.
                return GetCanFast100Timelaps() ? ((int)Math.Ceiling(max_setting_fast_fps)).ToString() : max_setting_fps.ToString(); //Ｕｄｒｅ素由来
            }
        }

        /// <summary>
        /// 最小露光時間文字列取得（UI表示用）
        /// </summary>
        public string StrMinExposure
        {
            get
            {
                return this.GetMinExposure().ToString();
            }
        }
        /// <summary>
        /// 指定少数切捨指定
        /// OCX値上丸め問題により、ROUNDDOWN相当のロジック追加
        /// </summary>
        /// <param name="val">処理対象の数値</param>
        /// <param name="decimals">少数指定</param>
        /// <returns></returns>
        static private decimal GetDecimalFloor(double val, double decimals = 1)
        {
            // Floors to the given decimals: 3.79 with one decimal gives 37.9, floored to 37, then
            // 3.7. Zero, negative, NaN and infinite input all return 0.
            var valBuf = Math.Pow(10, decimals);
            if (!(val > 0) || double.IsInfinity(val)) return 0;
            return (decimal)(Math.Floor(val * valBuf) / valBuf);
        }

        /// <summary>
        /// 物理最大サンプリング（Ｆｐｓ）取得
        /// 時限タイムラプスより、取得可能とする
        /// </summary>
        decimal MaxSystemFPS
        {
            get
            {
                // Highest rate that keeps the timepoint count within 9999 over TotalPeriod: a 500
                // s period gives 19.998.
                return (decimal)(9999.0 / this.TotalPeriod.TotalSeconds);
            }
        }

        /// <summary>
        /// 物理最小サンプリング取得
        /// </summary>
        public decimal FPSMin
        {
            get 
            { 
                return 0.1m/*OCX値下限計算用(厳密でない)*/; 
            }
        }

        public decimal DecimalPlaces
        {
            get { return _decimalPlaces; }
            set
            {
                // This setter raises no notification; ChangeFpsOfDecimalPlacesAndSmallChange
                // announces the change itself.
                _decimalPlaces = value;
            }
        }
        public decimal SmallChange
        {
            get { return _smallChange; }
            set
            {
                _smallChange = value;
            }
        }

        /// <summary>
        /// 最大サンプリング（Ｆｐｓ）（取得誤差含みUI表示不可）
        /// </summary>
        decimal FPSPresiseMax
        {
            get 
            {
                // The smaller of the timepoint limit and the device limit, kept unrounded for the
                // checks and for ChangeFPS.
                return this.MaxSystemFPS <= this.MaxDeviceFPS ? this.MaxSystemFPS : this.MaxDeviceFPS;
            }
        }

        /// <summary>
        /// 最大サンプリング（Ｆｐｓ）
        /// FPSPresiseMax値を整形
        /// </summary>
        public decimal FPSMax
        {
            get
            {
                // Rounded with the current checkbox state, so the displayed maximum can differ
                // from FPSPresiseMax by up to one decimal step.
                return CalcUIFPS(Source.UseFPS, (double)FPSPresiseMax);
            }
        }

        /// <summary>
        /// FPS値，露光時間より，現在ＦＰＳ近似値算出
        /// </summary>
        /// <param name="exposure"></param>
        /// <returns></returns>
        decimal CalcNearyFPS(int exposure)
        {
            // Converts an exposure in milliseconds back to a display rate: 33 ms gives 30.30,
            // shown as 30 with the checkbox off; 0 ms gives infinity, which maps to 0.
            return CalcUIFPS(this.UseFPS, 1.0 / exposure * 1000);
        }

        /// <summary>
        /// TimelapseSelectTypeがFPSの場合、
        /// FPS指定する時限タイムラプス時間
        /// </summary>
        public decimal FPS
        {
            get { return Source.FPS; }
            set
            {
                // In accelerated mode the value is snapped through SetFPS and the rest of this
                // setter is skipped.
                if (GetCanFast100Timelaps())
                {
                    SetFPS(value, true);
                    return;
                }

                // Lowering FPS counts as upper, which outside accelerated mode rounds exposure up.
                var isUpper = Source.FPS > value;
                var beforeExposure = GetExposureTime(Source.FPS, isUpper, this);
                var afterExposure = GetExposureTime(value, isUpper, this);
                var changeExposure = beforeExposure == afterExposure ? false : true;

                Source.FPS = value;
                RaisePropertyChanged("FPS");
                RaisePropertyChanged("IsFPSSettingEnabled");
                RaisePropertyChanged("TotalPeriodMax");
                RaisePropertyChanged("CycleTime");
                RaisePropertyChanged("FastIteration");
                RaisePropertyChanged("EstimatedTimeOfOneTimeLapse");
                RaisePropertyChanged("TotalImagesSize");
                RaisePropertyChanged("TotalImagesNum");
                RaisePropertyChanged("IsDataSizeOverStrage");

                // The owner is asked to follow the exposure only in Fast mode with the checkbox
                // off, outside ChangeFPS, and when the rounded exposure actually changed.
                var updR104LightSetting = changeExposure && !this.isSusppendUpdateExposureTime && this.TimelapseSelectType == ETimelapseSelectType.Fast && !this.UseFPS;
                SelectedIterationChanged(updR104LightSetting, isUpper);
            }   
        }

        private void ChangeFpsOfDecimalPlacesAndSmallChange(decimal fps)
        {
            // At or above 20 the spinner shows whole numbers stepping by 1; below that, one
            // decimal stepping by 0.1. Each property is announced only when it changes.
            var dp = fps >= (decimal)20 ? 0 : 1;
            if(dp != DecimalPlaces)
            {
                DecimalPlaces = dp;
                RaisePropertyChanged("DecimalPlaces");
            }

            var ch = fps >= (decimal)20 ? 1 : 0.1m;
            if(ch != SmallChange)
            {
                SmallChange = ch;
                RaisePropertyChanged("SmallChange");
            }
        }

        // H/W全力 ADD ST
        /// <summary>
        /// FPSをセットする処理
        /// </summary>
        /// <param name="value"></param>
        /// <param name="isFromUI"></param>
        private void SetFPS(decimal value, bool isFromUI = true)
        {
            if (isFromUI)
            {
                // Here raising FPS counts as upper, which in accelerated mode floors exposure.
                var isUpper = Source.FPS < value;
                var beforeExposure = GetExposureTime(Source.FPS, isUpper, this);
                var afterExposure = GetExposureTime(value, isUpper, this);
                var changeExposure = beforeExposure == afterExposure ? false : true;
                // Snaps the request to the rate its rounded exposure gives. From 25 to 30:
                // floor(1000/30) = 33 ms, and 1000/33 = 30.3, shown as 30. From 10 to 7:
                // ceiling(142.9) = 143 ms, giving 6.99, shown as 7.0.
                var nearFPS = CalcNearyFPS(afterExposure);

                ChangeFpsOfDecimalPlacesAndSmallChange(nearFPS);

                Source.FPS = nearFPS;
                RaisePropertyChanged("FPS");
                RaisePropertyChanged("IsFPSSettingEnabled");
                RaisePropertyChanged("TotalPeriodMax");
                RaisePropertyChanged("CycleTime");
                RaisePropertyChanged("FastIteration");
                RaisePropertyChanged("EstimatedTimeOfOneTimeLapse");
                RaisePropertyChanged("TotalImagesSize");
                RaisePropertyChanged("TotalImagesNum");
                RaisePropertyChanged("IsDataSizeOverStrage");

                //FPSを変更したとき時間指定タイムラプスを更新させないため
                var updR104LightSetting = changeExposure && !this.isSusppendUpdateExposureTime && this.TimelapseSelectType == ETimelapseSelectType.Fast && !this.UseFPS;
                SelectedIterationChanged(updR104LightSetting, isUpper);
            }
            else
            {
                // Values computed by ChangeFPS are stored as given, and the owner gets no
                // SelectedIterationChanged call.
                ChangeFpsOfDecimalPlacesAndSmallChange(value);

                Source.FPS = value;
                RaisePropertyChanged("FPS");
                RaisePropertyChanged("IsFPSSettingEnabled");
                RaisePropertyChanged("TotalPeriodMax");
                RaisePropertyChanged("CycleTime");
                RaisePropertyChanged("FastIteration");
                RaisePropertyChanged("EstimatedTimeOfOneTimeLapse");
                RaisePropertyChanged("TotalImagesSize");
                RaisePropertyChanged("TotalImagesNum");
                RaisePropertyChanged("IsDataSizeOverStrage");
            }
        }
        // H/W全力 ADD ED

        /// <summary>
        /// タイムラプスの１タイムポイント毎の時間（１／Ｆｐｓ）取得
        /// </summary>
        public TimeSpan CycleTime
        {
            get 
            {
                if (this.GetCanFast100Timelaps())
                {
                    // In accelerated mode the cycle comes from the precise FPS: 20 fps gives
                    // 1000/20 = 50 ms. Otherwise it is the exposure derived from FPS.
                    return TimeSpan.FromMilliseconds((double)GetDecimalFloor(Math.Round(1000d / (double)Source.FPSPresise)));
                }
                
                return TimeSpan.FromMilliseconds(this.GetExposureTime());
            }
        }

        /// <summary>
        /// 高速化のタイムラプス回数
        /// </summary>
        public int FastIteration
        {
            // Read-only here; the FPS and TotalPeriod setters announce it because the setting
            // derives it from them.
            get { return Source.FastIteration; }
        }

        /// <summary>
        /// ＦＰＳ設定誤差判定Ｆｌｇ
        /// </summary>
        bool hasFPSError = false;
        /// <summary>
        /// ＦＰＳ設定誤差判定Ｆｌｇ取得（UI用）
        /// </summary>
        public bool HasFPSError
        {
            get 
            {
                return hasFPSError; 
            }
            set
            {
                // PropertyChanged is raised on every set, but the owner's UpdateCanExcute runs
                // only on a real change.
                var hasChanged = (this.hasFPSError != value);
                hasFPSError = value;
                RaisePropertyChanged("HasFPSError");
                if(hasChanged)
                {
                    UpdateCanExcute();
                }
            }
        }

        #endregion

        #region Property

        AliasObject<ImagingProtocol> measurementSettingAlias;
        /// <summary>
        /// Read by CheckFPS for stitch parameters and by the estimate properties; it must be set
        /// before those are used.
        /// </summary>
        public AliasObject<ImagingProtocol> MeasurementSettingAlias
        {
            get
            {
                return this.measurementSettingAlias;
            }
            set
            {
                this.measurementSettingAlias = value;
            }
        }

        const int MAX_TIMEPOINT_COUNT = 9999;

        /// <summary>
        /// Called after the setting's contents are replaced: rebuilds the wrappers, recomputes
        /// durations, reports the select type, then announces the FPS-related properties.
        /// </summary>
        public void SourceReloaded(object sender, EventArgs args)
        {
            RaisePropertyChanged("Interval");
            RaisePropertyChanged("Iteration");
            RaisePropertyChanged("DurationSpan");

            CreateChangeIntervalEvents();
            this.UpdatePastTimes();

            RaisePropertyChanged("IsSelectionTimelapseType");
            RaisePropertyChanged("TimelapseSelectType");
            TimelapseSelectTypeChanged(TimelapseSelectType);

            RaisePropertyChanged("UseFPS");
            RaisePropertyChanged("FPS");
            RaisePropertyChanged("FPSMax");
            RaisePropertyChanged("IsFPSSettingEnabled");
            RaisePropertyChanged("TotalPeriod");
            RaisePropertyChanged("TotalPeriodMax");
            RaisePropertyChanged("CycleTime");
            RaisePropertyChanged("FastIteration");
        }

        public TimeSpan Interval
        {
            get { return this.Source.Interval; }
            set
            {
                this.Source.Interval = value;
                RaisePropertyChanged("Interval");
                this.UpdatePastTimes();
                RaisePropertyChanged("EstimatedTimeOfOneTimeLapse");
            }
        }

        /// <summary>
        /// Changing the count reshapes DurationSpan and the estimates but not the exposure, hence
        /// the false flags.
        /// </summary>
        public int Iteration
        {
            get { return this.Source.Iteration; }
            set
            {
                this.Source.Iteration = value;
                RaisePropertyChanged("Iteration");
                this.UpdatePastTimes();
                RaisePropertyChanged("TotalImagesSize");
                RaisePropertyChanged("TotalImagesNum");
                RaisePropertyChanged("IsDataSizeOverStrage");
                SelectedIterationChanged(false, false);
            }
        }

        public int Iteration_Min
        {
            get
            {
                // While paused, iterations cannot be set at or below the current timepoint: cursor
                // T = 5 gives a minimum of 6.
                if(this.MeasurementStatus.Status == EMeasurementStatus.Paused)
                {
                    return AppModel.CurrentInstance.MeasurementContextViewModel.FootPrintCursor.T + 1;
                }
                return 1;
            }
        }



        TimeSpan durationSpan;
        public TimeSpan DurationSpan
        {
            get
            {
                return this.durationSpan;
            }
            set
            {
                // Written by UpdatePastTimes; a direct write is overwritten on the next event or
                // interval change.
                this.durationSpan = value;
                RaisePropertyChanged("DurationSpan");
            }
        }


        /// <summary>
        /// 自動焦点を使用するか
        /// </summary>
        public bool IsAutoFocusUnitMounted { get; set; }

        /// <summary>
        /// ソフトフォーカス間隔取得／設定
        /// </summary>
        public ESoftFocusFrequency SoftFocusFrequency
        {
            get { return this.Source.SoftFocusFrequency; }
            // Passes straight through to the setting with no change notification.
            set { this.Source.SoftFocusFrequency = value; }
        }
        #endregion

        #region IsIdle関連
        StatusManager<EMeasurementStatus> measurementStatus;
        public StatusManager<EMeasurementStatus> MeasurementStatus
        {
            get
            {
                return measurementStatus;
            }

            // Subscribes to status changes on each assignment; the IsIdle-related properties read
            // this field, so it must be set before they are bound.
            set
            {
                measurementStatus = value;
                measurementStatus.SatusChanged += measurementStatus_SatusChanged;
            }
        }

        void measurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            RaisePropertyChanged("IsIdleAndPause");
            RaisePropertyChanged("IsIdle");
            RaisePropertyChanged("Iteration_Min");
            RaisePropertyChanged("IsEnabledEditInterval");
            // Idle unlocks every event; Paused locks events at or before the measuring job's
            // current timepoint, so completed changes cannot be edited.
            if (this.measurementStatus.Status == EMeasurementStatus.Idle)
            {
                UnLockChangeIntervalEvent();
            }
            else if(this.measurementStatus.Status == EMeasurementStatus.Paused)
            {
                LockChangeIntervalEvent(AppModel.CurrentInstance.MeasurementContextViewModel.FootPrintCursor.T);
            }
        }

        public bool IsIdleAndPause
        {
            get { return this.measurementStatus.Status == EMeasurementStatus.Idle || this.measurementStatus.Status == EMeasurementStatus.Paused; }
        }

        public bool IsIdle
        {
            get { return this.measurementStatus.Status == EMeasurementStatus.Idle; }
        }
        #endregion

        #region EstimateIndexes

        public bool IsEnabledEditInterval
        {
            get
            {
                // While paused, editing is allowed only if there are no change events, since
                // events may already be partly locked.
                return this.measurementStatus.Status == EMeasurementStatus.Idle
                || (this.measurementStatus.Status == EMeasurementStatus.Paused && this.ChangeIntervalEvents.Count == 0);
            }
        }

        public int TotalImagesNum
        {
            // Each estimate is recomputed from the whole protocol on every read;
            // UpdateEstimateIndexes or the setters trigger the reads.
            get { return EstimateIndexCalculater.GetTotalImagesNum(this.MeasurementSettingAlias.Target); }
        }

        public string TotalImagesSize
        {
            get
            {
                var withUnitText = SIValue.GetFormedText(EstimateIndexCalculater.GetTotalImagesSize_byte(MeasurementSettingAlias.Target));
                // Joins the number and unit parts returned by SIValue.GetFormedText into one
                // display string.
                return withUnitText.Item1 + withUnitText.Item2;
            }
        }

        public TimeSpan EstimatedTimeOfOneTimeLapse
        {
            get { return EstimateIndexCalculater.GetEstimatedTimeOfOneTimeLapse(MeasurementSettingAlias.Target, IsAutoFocusUnitMounted); }
        }

        public bool IsDataSizeOverStrage
        {
            get { return !EstimateIndexCalculater.IsEnoughStorageFree(this.MeasurementSettingAlias.Target, AppModel.CurrentInstance.Experiment); }
        }

        public void UpdateEstimateIndexes()
        {
            UpdatePastTimes();
            RaisePropertyChanged("TotalImagesNum");
            RaisePropertyChanged("TotalImagesSize");
            RaisePropertyChanged("EstimatedTimeOfOneTimeLapse");
            RaisePropertyChanged("IsDataSizeOverStrage");
        }
        
        public RelayCommand updateEstimateIndexesCommand;
        public ICommand UpdateEstimateIndexesCommand
        {
            get
            {
                if (updateEstimateIndexesCommand == null)
                {
                    // Created on first access and reused, so the binding always gets the same
                    // command instance.
                    updateEstimateIndexesCommand = new RelayCommand(this.UpdateEstimateIndexes);
                }
                return updateEstimateIndexesCommand;
            }
        }
        #endregion

        #region ChangeIntervalEvent

        public void CreateChangeIntervalEvents()
        {
            // Each Add below raises CollectionChanged, which subscribes the new wrapper; durations
            // are recomputed once at the end.
            this.ChangeIntervalEvents.Clear();
            foreach (TimelapsEvent evt in this.Source.TimelapsEventList)
            {
                this.ChangeIntervalEvents.Add(new ChangeIntervalEvent(evt));
                
            }
            UpdatePastTimes();
        }

        void ChangeIntervalEvents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Detaches old items and attaches new ones. A same-item replace from the sort detaches
            // and reattaches the same wrapper, leaving one subscription.
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    (item as ChangeIntervalEvent).PropertyChanged -= ChangeIntervalEvent_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    (item as ChangeIntervalEvent).PropertyChanged += ChangeIntervalEvent_PropertyChanged;
                }
            }
        }

        void ChangeIntervalEvent_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A NumberTrigger edit re-sorts later through the dispatcher, so the edit finishes
            // first; the sort recomputes durations itself.
            if (e.PropertyName == ChangeIntervalEvent.NumberTriggerPropertyName && this.ratestSender != sender as ChangeIntervalEvent)
            {
                var dispatchAction = new Action(() =>
                {
                    SortChangeIntervalEventsByNumber();
                });
                Application.Current.Dispatcher.BeginInvoke(dispatchAction);
                return;
            }
            // PastTime changes are excluded because UpdatePastTimes writes PastTime on every
            // wrapper, which would otherwise re-enter this handler.
            if (e.PropertyName != ChangeIntervalEvent.PastTimePropertyName)
            {
                UpdatePastTimes();
            }
        }

        public ObservableCollection<ChangeIntervalEvent> ChangeIntervalEvents
        {
            get
            {
                return this.changeIntervalEvents;
            }
            set
            {
                // Swapping the collection keeps the CollectionChanged subscription made in the
                // constructor on the previous one.
                this.changeIntervalEvents = value;
            }
        }

        ChangeIntervalEvent selectedEvent;
        public ChangeIntervalEvent SelectedEvent
        {
            get { return selectedEvent; }
            set 
            {
                selectedEvent = value;
                RaisePropertyChanged("SelectedEvent");
            }
        }

        #region AddCommand
        public ICommand Add
        {
            get
            {
                if (addCommand == null)
                {
                    addCommand = new AddCommand(this);
                }

                return addCommand;
            }
        }

        public ICommand addCommand;

        class AddCommand : ICommand
        {
            private TimelapseConditionViewModel viewModel;

            public AddCommand(TimelapseConditionViewModel viewModel)
            {
                this.viewModel = viewModel;
                // Raises CanExecuteChanged on every property change of the view model, so the
                // limit is rechecked often.
                this.viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // Adding is allowed only while fewer than ten events exist.
                return this.viewModel.ChangeIntervalEvents.Count < 10;
            }

            public event EventHandler CanExecuteChanged = delegate { };

            void ViewModel_Changed(object sender, EventArgs e)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }

            public void Execute(object parameter)
            {
                TimelapsEvent lastEvt = null;
                // The new event triggers one timepoint after the last in the list, or at timepoint
                // 2 if none exist. It copies that event's interval, or the base interval.
                // Last-at-5 with 2 min gives a new event at 6 with 2 min.
                if (this.viewModel.Source.TimelapsEventList.Count() > 0)
                {
                    lastEvt = this.viewModel.Source.TimelapsEventList.Last();
                }
                var trigger = lastEvt != null ? lastEvt.NumberTrigger + 1 : 2;
                var interval = lastEvt != null ? lastEvt.ChangingInterval : this.viewModel.Source.Interval;
                TimelapsEvent evt = new TimelapsEvent { ChangingInterval = interval, NumberTrigger = trigger };
                // Both lists receive the event at the end, keeping them index-aligned as the sort
                // expects.
                this.viewModel.Source.TimelapsEventList.Add(evt);
                this.viewModel.ChangeIntervalEvents.Add(new ChangeIntervalEvent(evt));
                this.viewModel.UpdatePastTimes();
            }
        }
        #endregion

        #region RemoveCommand

        public ICommand Remove
        {
            get
            {
                if (removeCommand == null)
                {
                    removeCommand = new RemoveCommand(this);
                }

                return removeCommand;
            }
        }

        public ICommand removeCommand;

        class RemoveCommand : ICommand
        {
            private TimelapseConditionViewModel viewModel;

            public RemoveCommand(TimelapseConditionViewModel viewModel)
            {
                this.viewModel = viewModel;
                this.viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // Locked events, those at or before the paused timepoint, cannot be removed.
                return this.viewModel.ChangeIntervalEvents.Count() > 0 && this.viewModel.SelectedEvent != null && this.viewModel.SelectedEvent.IsEditable;
            }

            public event EventHandler CanExecuteChanged = delegate { };

            void ViewModel_Changed(object sender, EventArgs e)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }

            public void Execute(object parameter)
            {
                // 選択されたイベントを削除
                if (this.viewModel.Source.TimelapsEventList.Count() > 0)
                {
                    // The setting's event and its wrapper are removed together; SelectedEvent
                    // still refers to the removed wrapper afterwards.
                    this.viewModel.Source.TimelapsEventList.Remove(this.viewModel.SelectedEvent.Source);
                    this.viewModel.ChangeIntervalEvents.Remove(this.viewModel.SelectedEvent);

                }
                this.viewModel.UpdatePastTimes();
            }
        }
        #endregion
        public static TimeSpan GetDucationAndUpdateChangeIntervalEventTime(
            TimeSpan interval,
            int iteration,
            IEnumerable<ChangeIntervalEvent> variableTimeList)
        {
            // Without events the duration is interval × iteration: 10 s × 10 = 100 s.
            var d = new TimeSpan(interval.Ticks * iteration);

            if (variableTimeList.Count() > 0)
            {
                var remain = variableTimeList.OrderBy(variableTime => variableTime.NumberTrigger);
                var fether = remain.First();
                // An event at timepoint 1 sets the interval from the start; otherwise the base
                // interval runs until the first trigger.
                var nowInterval = fether.NumberTrigger > 1 ? interval.Ticks : fether.Interval.Ticks;
                var prevNum = 1;

                ulong pastTimes = 0;
                foreach (var variableTime in remain)
                {
                    // Elapsed time to an event's timepoint accumulates the previous interval over
                    // the skipped timepoints; the result is stored as the event's PastTime.
                    var missIte = (variableTime.NumberTrigger - prevNum);
                    pastTimes = pastTimes + (ulong)((long)nowInterval * missIte);

                    variableTime.PastTime = new TimeSpan((long)pastTimes);

                    prevNum = variableTime.NumberTrigger;
                    nowInterval = variableTime.Interval.Ticks;

                    // Only events within the iteration count change the duration. With a 10 s base
                    // interval and 10 iterations, an event at 4 with 30 s gives 3×10 + 7×30 = 240
                    // s.
                    if (prevNum <= iteration)
                    {
                        var missIte2 = (iteration - prevNum + 1);
                        d = new TimeSpan((long)(pastTimes + (ulong)((long)nowInterval * missIte2)));
                    }
                }
            }
            return d;
        }

        public void UpdatePastTimes()
        {
            // Writes DurationSpan and, as a side effect, PastTime on each wrapper.
            this.DurationSpan = TimelapseConditionViewModel.GetDucationAndUpdateChangeIntervalEventTime(this.Interval, this.Iteration, this.ChangeIntervalEvents);
        }

        private void SortChangeIntervalEventsByNumber()
        {
            // Triggers are made strictly increasing from 2 upward: sorted 1, 3, 3 become 2, 3, 4.
            var bufEvts = this.ChangeIntervalEvents.OrderBy(evt => evt.NumberTrigger).ToList();
            var num = 0;
            var prevNum = 1;
            foreach (var ev in bufEvts)
            {
                if (ev.NumberTrigger <= prevNum)
                {
                    ev.NumberTrigger = prevNum + 1;
                }
                // Written back by index into both collections so Source.TimelapsEventList follows
                // the same order as the wrappers.
                this.ChangeIntervalEvents[num] = ev;
                this.Source.TimelapsEventList[num] = ev.Source;
                ++num;
                prevNum = ev.NumberTrigger;
            }

            this.UpdatePastTimes();
        }


        /// <summary>
        /// [For Pause] Lock ChangeTimelapseSetting Events
        /// </summary>
        /// <param name="timePoint">Current Timepoint of the measuring job.</param>
        public void LockChangeIntervalEvent(int timePoint)
        {
            foreach(var changeIntervalEvent in this.ChangeIntervalEvents)
            {
                // Only events after the current timepoint stay editable: at timepoint 5 an event
                // at 5 is locked and one at 6 is not.
                changeIntervalEvent.IsEditable = changeIntervalEvent.NumberTrigger > timePoint;
            }
        }

        /// <summary>
        /// Unlock All ChangeTimelapseSetting Events
        /// </summary>
        public void UnLockChangeIntervalEvent()
        {
            foreach (var changeIntervalEvent in this.ChangeIntervalEvents)
            {
                // Runs when the status returns to Idle, making every event editable again.
                changeIntervalEvent.IsEditable = true;
            }
        }
        #endregion Timepoint
    }
}
