/*
 * Keeps the viewer's navigation state (well, field, area, Z slice, time point and channel, each
 * with its maximum) and pushes it into a shared cursor, the child viewer view models and the image
 * reload. Changing a current index usually updates the cursor first; only when the value really
 * changes does it recompute dependent maxima, reset object data and call DataBaseAccess to reload
 * images. Maxima are recomputed from the measurement protocol whenever the well, field or area
 * changes, and a smaller maximum pulls the current index down while no measurement is running.
 * Setting Measurement, MeasurementContextViewModel, MeasurementPreviewData and ListBrightness
 * hands those objects on to the child viewers and moves event subscriptions. The display-mode
 * setters (ViewerMode, ViewZImageType, visibilities) also fan out to the child viewers.
 * MakeCursorInfo turns a mouse position and the shared brightness list into the status-bar text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {

        /// <summary>
        /// Builds the status text as a pixel position, a micrometre position and one brightness
        /// column per channel. The micrometre value is pixel × pixel size × binning ÷ the current
        /// total map magnification. For example, x = 100, paraX = 0.65, binning 2 and magnification
        /// 1 give 130. Every number is rounded to a whole value ("F0") and padded to 8 characters,
        /// which keeps the columns aligned as the cursor moves.
        /// </summary>
        private string MakeCursorInfo(double? mousePosX, double? mousePosY, double paraX, double paraY, double binningNumber)
        {
            //カーソル座標表示モード
            //カーソル座標表示と輝度値表示をひとまとめにして、画面ステータスバーに表示する。
            string strCurPosinfo = null;
            string strCurBrightnessInfo = null;

            if (mousePosX.HasValue && mousePosY.HasValue)
            {
                // Read once so both axes use the same zoom factor.
                double magnification = MapUISizeModel.TotalMagnification;

                strCurPosinfo = "("
                    + ((double)mousePosX.Value).ToString("F0").PadLeft(8)
                    + "," + ((double)mousePosY.Value).ToString("F0").PadLeft(8)
                    + ")[Pixel]   ("
                    + ((double)mousePosX.Value * paraX * binningNumber / magnification).ToString("F0").PadLeft(8)
                    + "," + ((double)mousePosY.Value * paraY * binningNumber / magnification).ToString("F0").PadLeft(8)
                    + ")[\u03bcm]     ";

                // Channels come in ListBrightness order. A channel with no value at the cursor
                // still gets a blank, fixed-width slot, so the columns after it do not shift.
                foreach (Brightness brightness in ListBrightness)
                {
                    if (brightness.BrightnessValue != null)
                    {
                        strCurBrightnessInfo += "  CH" + brightness.ChannelNumber + ":" + brightness.BrightnessValue.Value.ToString().PadLeft(8);

                    }
                    else
                    {
                        strCurBrightnessInfo += "  CH" + brightness.ChannelNumber + ":        ";
                    }

                }

            }
            else
            {
                // Without a cursor position every channel shows as blank, but the channel labels
                // stay in place.
                strCurPosinfo = "(----,----) [Pixel](----,-----) [\u03bcm])";

                foreach (Brightness brightness in ListBrightness)
                {
                    strCurBrightnessInfo += "  CH" + brightness.ChannelNumber + ":        ";
                }
            }

            // If ListBrightness is empty the brightness part stays null, and concatenation then
            // yields only the position part.
            return strCurPosinfo + strCurBrightnessInfo;
        }

        /// <summary>
        /// ViewerModeのプロパティを更新し、さらにViewModelのプロパティに反映させる
        /// </summary>
        public ViewerMode ViewerMode
        {
            get { return viewerMode; }
            // The new mode is copied to all five child viewers so they switch together. Nothing is
            // raised for this property itself.
            set
            {
                viewerMode = value;
                //Viewer ViewModelそれぞれにセットする
                LiveViewerViewModel.ViewerMode = value;
                ZstackViewerViewModel.ViewerMode = value;
                ChannelViewerViewModel.ViewerMode = value;
                AreaViewerViewModel.ViewerMode = value;
                WellPlateViewerViewModel.ViewerMode = value;
                // The tool command can be null before it is created. When it exists, its enabled
                // state is re-evaluated because it depends on the viewer mode.
                if (toolOperationCommand != null)
                {
                    toolOperationCommand.RaiseCanExecuteChanged();
                }

                // The report settings depend on both the mode and the measurement's report folder.
                // The folder is null when there is no measurement or recording items.
                string reportFolder = Measurement?.RecordingItems?.ReportFolder;
                UpdateReportPropertry(reportFolder);
            }
        }

        /// <summary>
        /// 「フィールド/エリア/Well plate」の選択(Thumbnailも含む)
        /// </summary>
        public ViewerTabSelection? TabSelection
        {
            get { return tabSelection; }
            set
            {
                tabSelection = value;
                RaisePropertyChanged("TabSelection");
                // A null selection is logged as the enum's zero value.
                Provider.Current.WriteLog(new OperationLog() { Information = "Viewer [" + (value ?? 0) + "] tab selected." });
            }
        }
        /// <summary>
        /// The highest selectable field number. Field indices are 1-based up to this value.
        /// </summary>
        public int F_Max
        {
            get { return f_Max; }
            set
            {
                f_Max = value;
                RaisePropertyChanged("F_Max");
                // The value is clamped through the F_Current setter, so a lower maximum also
                // reloads images. For example, F_Max = 3 with F_Current = 5 sets F_Current to 3.
                // During a running measurement the current field is left alone.
                if (IsMeasurementStatusIdelOrNull() && f_Max < f_Current) F_Current = f_Max;
            }
        }

        /// <summary>
        /// Returns true when there is no measurement view model (viewer-only start) or the
        /// measurement is idle or aborted. Every maximum clamp uses this test.
        /// </summary>
        private bool IsMeasurementStatusIdelOrNull()
        {
            if (MeasurementViewModel == null) return true;
            return MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idel || MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Aborted;
        }

        /// <summary>
        /// Unlike the other maxima, setting this does not clamp T_Current.
        /// </summary>
        public int T_Max
        {
            get { return t_Max; }
            set
            {
                t_Max = value;
                //ImageのExport機能の時間レンジの数値
                ImageExportSettingViewModel.TotalTimePointCount = MeasurementContextViewModel.LastTimePoint ?? t_Max;
                ImageExportSettingViewModel.FitTimepointRangeBeginToEnd.Execute(null); //IsEnabledのチェックのために実行する
                RaisePropertyChanged("T_Max");
            }
        }
        public int Z_Max
        {
            get { return z_Max; }
            set
            {
                z_Max = value;
                RaisePropertyChanged("Z_Max");
                // Same clamp rule as F_Max. The Z_Current setter reloads the image when the clamp
                // applies.
                if (IsMeasurementStatusIdelOrNull() && z_Max < z_Current) Z_Current = z_Max;
            }
        }

        /// <summary>
        /// A_Current is clamped the same way, and that also recomputes Z_Max for the new area.
        /// </summary>
        public int A_Max
        {
            get { return a_Max; }
            set
            {
                a_Max = value;
                RaisePropertyChanged("A_Max");
                if (IsMeasurementStatusIdelOrNull() && a_Max < a_Current)
                    A_Current = a_Max;
            }
        }

        /// <summary>
        /// No clamp is applied. W_Current indexes ListEnabledWells directly.
        /// </summary>
        public int W_Max
        {
            get { return w_Max; }
            set
            {
                w_Max = value;
                RaisePropertyChanged("W_Max");
            }
        }

        /// <summary>
        /// 計測・画像閲覧両方のSelectedItemには対応していないが特に大きな問題はないのでこのままにする
        /// </summary>
        private List<Well> ListEnabledWells
        {
            get
            {
                return MainViewModel.Current.WellAnalysisSelecterViewModel.ListEnabledWells;

            }
        }
        /// <summary>
        /// Row of the current well, taken from the enabled-well list in the W_Current setter.
        /// </summary>
        public int CurrentLow
        {
            get { return currentLow; }
            set
            {
                currentLow = value;
                RaisePropertyChanged("CurrentLow");
            }
        }

        public int CurrentCol
        {
            get { return currentCol; }
            set
            {
                currentCol = value;
                RaisePropertyChanged("CurrentCol");
            }
        }

        /// <summary>
        /// The minimum properties are read-only. The fields behind them are set elsewhere in the
        /// class.
        /// </summary>
        public int F_Min
        {
            get { return f_Min; }
        }

        public int T_Min
        {
            get { return t_Min; }
        }

        public int Z_Min
        {
            get { return z_Min; }
        }

        public int C_Min
        {
            get { return c_Min; }
        }


        public int W_Min
        {
            get { return w_Min; }
        }


        public int A_Min
        {
            get { return a_Min; }
        }

        #region Current

        /// <summary>
        /// F_Current
        /// </summary>
        public int F_Current
        {
            get { return f_Current; }
            set
            {
                // The cursor is updated even when the value is unchanged, so it always mirrors the
                // last requested index.
                cursor.FieldIndex = value;
                if (f_Current != value)
                {
                    f_Current = value;
                    // Z_Max is recomputed first because the Z range can differ per field. The
                    // images are then reloaded with the new range.
                    SetZMaxCurrentWellField();
                    ObjectDataReset();
                    DataBaseAccess();
                    // The well plate viewer is unlocked after a field change so it can follow the
                    // new selection.
                    WellPlateViewerViewModel.IsLock = false;
                    RaisePropertyChanged("F_Current");
                }
            }
        }

        /// <summary>
        /// T_Current
        /// </summary>
        public int T_Current
        {
            get { return t_Current; }
            set
            {
                // A time change resets object data and, when a listener is attached, refreshes the
                // well table and chart before the images are reloaded.
                cursor.TimePointIndex = value;
                if (t_Current != value)
                {
                    t_Current = value;
                    ObjectDataReset();
                    if (UpdateWellTableAndChar != null)
                    {
                        UpdateWellTableAndChar();
                    }
                    DataBaseAccess();
                    
                    RaisePropertyChanged("T_Current");
                }
            }
        }

        /// <summary>
        /// Z_Current
        /// </summary>
        public int Z_Current
        {
            get { return z_Current; }
            set
            {
                // A Z change only reloads images and unlocks the well plate viewer. The maxima are
                // not touched.
                cursor.Zindex = value;
                if (z_Current != value)
                {
                    z_Current = value;
                    DataBaseAccess();
                    WellPlateViewerViewModel.IsLock = false;
                    RaisePropertyChanged("Z_Current");
                }
            }
        }

        /// <summary>
        /// C_Current
        /// </summary>
        public int C_Current
        {
            get { return c_Current; }
            set
            {
                // A channel change only reloads images.
                cursor.ChannelNumber = value;
                if (c_Current != value)
                {
                    c_Current = value;
                    DataBaseAccess();
                    RaisePropertyChanged("C_Current");
                }
            }
        }

        /// <summary>
        /// A_Current
        /// </summary>
        public int A_Current
        {
            get { return a_Current; }
            set
            {
                // An area change recomputes Z_Max for the well/area pair before reloading.
                cursor.AreaIndex = value;
                if (a_Current != value)
                {
                    a_Current = value;
                    SetZMaxCurrentWellArea();
                    DataBaseAccess();
                    RaisePropertyChanged("A_Current");
                }
            }
        }

        /// <summary>
        /// 現在のW,Fの組み合わせから、ZMaxを決める。
        /// </summary>
        private void SetZMaxCurrentWellArea()
        {
            // For saved results, and for live Z-stack recordings, the slice count is read per well
            // and area from the protocol. Otherwise it comes from the current stack setting.
            if ((ViewerMode == ViewerMode.LiveViewing &&
                    (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.TimeSeriesZStack || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Zstack))
                || (ViewerMode == ViewerMode.MeasurementResult || ViewerMode == ViewerMode.MeasurementResultOffline))
            {
                //画像ベース
                this.Z_Max = this.MeasurementSetting.Protocol.GetZStackSlicesWellAreaIndex(this.W_Current, this.A_Current);
            }
            else
            {
                // With stacking off, only slice 1 exists, so both the maximum and the current
                // index are forced to 1.
                if (MeasurementContextViewModel.StackMode == StackMode.OFF)
                {
                    Z_Max = 1;
                    Z_Current = 1;
                }
                else
                {
                    // The sub-item for the current area overrides the protocol-wide Z setting. The
                    // protocol-wide setting is used when there is none.
                    MeasurementSettingSubItem subItem = MeasurementSetting.Protocol.GetSubItemByArea(MeasurementSetting.Protocol.CurrentArea);
                    if (subItem == null) //初期化(W,F,A=1のとき)
                    {
                        this.Z_Max = MeasurementSetting.Protocol.ZSetting.Slices;
                    }
                    else
                    {
                        this.Z_Max = subItem.ZSetting.Slices;
                    }
                }
            }

        }

        /// <summary>
        /// 現在のW,Fの組み合わせから、ZMaxを決める。
        /// 計測結果の表示方法でComboViewerオブジェクトが操作UIとして使われるエリアビューにて使用。
        /// 一枚の画像の複数holdingは運用対象外なのでここでは考えない。
        /// </summary>
        private void SetZMaxCurrentWellField()
        {
            // Same decision as SetZMaxCurrentWellArea, but keyed by well and field. In the
            // stack-off branch only Z_Max is set, and Z_Current follows through the Z_Max clamp
            // only when no measurement is running.
            if ((ViewerMode == ViewerMode.LiveViewing &&
                    (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.TimeSeriesZStack || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Zstack))
                || (ViewerMode == ViewerMode.MeasurementResult || ViewerMode == ViewerMode.MeasurementResultOffline))
            {
                //今回は画像を見てmaxをセットする
                this.Z_Max = this.MeasurementSetting.Protocol.GetZStackSlicesWellFieldIndex(this.W_Current, this.F_Current);
            }
            else
            {
                if (measurementContextViewModel.StackMode == StackMode.OFF)
                {
                    Z_Max = 1;
                }
                else
                {
                    MeasurementSettingSubItem subItem = MeasurementSetting.Protocol.GetSubItemByArea(MeasurementSetting.Protocol.CurrentArea);
                    if (subItem == null)
                    {
                        this.Z_Max = MeasurementSetting.Protocol.ZSetting.Slices;
                    }
                    else
                    {
                        this.Z_Max = subItem.ZSetting.Slices;
                    }
                }
            }

        }


        /// <summary>
        /// W_Current
        /// </summary>
        public int W_Current
        {
            get { return w_Current; }
            // The value is a 1-based position in ListEnabledWells, not a well number. For example,
            // 3 selects the third enabled well, whose Number (say 12) becomes W_Enabled_Current. A
            // value of 0 or above the list count makes the list index throw.
            set
            {
                //WからEnabled Well の番号に変換
                cursor.WellIndex = value;
                W_Enabled_Current = ListEnabledWells[value - 1].Number;
                cursor.WellNumber = W_Enabled_Current;

                // The 0-based array index is kept in step before the change check, so it is right
                // even when the well is unchanged.
                w_Current_ArrayIndex = value - 1;
                if (w_Current != value)
                {
                    w_Current = value;

                    // When every well shares one setting, the field and area maxima do not depend
                    // on the well and are not recomputed.
                    if (!MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
                    {
                        // 選択するWellIndexを変更したときに、FieldとAreaの最大値をWellに合わせて更新する
                        ChangeFAIndexByWIndex(value);
                    }

                    // The Area tab needs the Z range for the well/area pair; every other tab uses
                    // well/field.
                    if (TabSelection == ViewerTabSelection.Area)
                    {
                        this.SetZMaxCurrentWellArea();
                    }
                    else
                    {
                        this.SetZMaxCurrentWellField();
                    }

                    ObjectDataReset();
                    DataBaseAccess();
                }

                // Row, column and the two selection handlers run even when the well is unchanged,
                // so the plate UI and well table re-sync on every set.
                CurrentLow = ListEnabledWells[w_Current - 1].Row;
                CurrentCol = ListEnabledWells[w_Current - 1].Column;

                // The handlers receive the well number, not the list position.
                var handler = WellAnalysisUISelected;
                handler(W_Enabled_Current);

                var handler2 = WellTableWellUISelected;
                handler2(W_Enabled_Current);
                RaisePropertyChanged("W_Current");
                RaisePropertyChanged("W_Current_ArrayIndex");
            }
        }

        /// <summary>
        /// Public entry point to refresh the field and area maxima for the current well after
        /// outside changes.
        /// </summary>
        public void UpdateAreasFieldsMaxOnCurrentWell()
        {
            ChangeFAIndexByWIndex(w_Current);
        }

        /// <summary>
        /// Updates A_Max and F_Max from the well at 1-based position wIndex. Nothing happens during
        /// a running acquisition, or in live viewing without a Z-stack recording mode, or when
        /// wIndex exceeds the enabled-well count. All of this is checked only when a measurement
        /// view model exists.
        /// </summary>
        private void ChangeFAIndexByWIndex(int wIndex)
        {
            Console.WriteLine("W=" + wIndex);
            if (MeasurementViewModel == null || //Viewer画面のみ起動のとき
                    (MeasurementViewModel != null &&
                        (MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idel
                    || MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Aborted
                    || MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Server)
                    && (ViewerMode != ViewerMode.LiveViewing || measurementContextViewModel != null && (measurementContextViewModel.RecordingMode.Status == ERecordingMode.TimeSeriesZStack || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Zstack))
                    && ListEnabledWells != null && ListEnabledWells.Count >= wIndex)
                    )
            {
                // With shared settings, the single shared well supplies the counts. For Z-stack
                // recordings the protocol's own enabled wells are used; otherwise the UI's
                // enabled-well list is used.
                Well targetWell;
                //計測条件を見る、コンボビューアと詳細確認ビューの存在
                if (MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
                {
                    targetWell = MeasurementSetting.Protocol.Wells.SameSetting;
                }
                else
                {
                    if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.TimeSeriesZStack || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Zstack)//計測結果はそれそのものを見る
                    {
                        targetWell = MeasurementSetting.Protocol.EnabledWells[wIndex - 1];
                    }
                    else         //その他
                    {
                        targetWell = ListEnabledWells[wIndex - 1];
                    }
                }

                // A count of zero is ignored so the maximum never drops to 0. A lower A_Max can
                // pull A_Current down.
                if (targetWell.Areas.Count != A_Max && targetWell.Areas.Count > 0) A_Max = targetWell.Areas.Count;
                bool sameSettingAllWells = MeasurementSetting.Protocol.Wells.UsesSameSettingParWell;
                // The Thumbnail tab, when wells differ, uses the largest field count across all
                // wells so one range covers the whole thumbnail grid. Otherwise the target well's
                // own total is used.
                int fieldTotalCountWell = TabSelection == ViewerTabSelection.Thumbnail && !sameSettingAllWells ? measurement.ImagingProtocol.Protocol.Wells.GetFieldMaxCount() : targetWell.GetFieldsTotalCount();
                if (fieldTotalCountWell != F_Max && fieldTotalCountWell > 0)//グルーピングは一旦除外
                    F_Max = fieldTotalCountWell;
            }
        }

        /// <summary>
        /// 0-based companion to W_Current (W_Current − 1).
        /// </summary>
        public int W_Current_ArrayIndex
        {
            get { return w_Current_ArrayIndex; }
            set
            {
                w_Current_ArrayIndex = value;
                // The setter writes the backing field directly. It skips the W_Current setter, so
                // the cursor, enabled-well number, maxima and images are not updated. For example,
                // setting 4 makes W_Current report 5.
                w_Current = value + 1;
                RaisePropertyChanged("W_Current");
                RaisePropertyChanged("W_Current_ArrayIndex");
            }
        }


        /// <summary>
        /// W_Enabled_Current
        /// </summary>
        public int W_Enabled_Current
        {
            // The number of the selected enabled well, as opposed to its list position. It is kept
            // in the cursor too.
            get { return w_Enabled_Current; }
            set
            {
                cursor.WellNumber = value;
                w_Enabled_Current = value;
                RaisePropertyChanged("W_Enabled_Current");
            }
        }
        #endregion

        #region CursolOnImageData

        /// <summary>
        /// CursorInfomation
        /// </summary>
        public string CursorInfomation
        {
            get { return cursorInfomation; }
            set
            {
                cursorInfomation = value;
                RaisePropertyChanged("CursorInfomation");
            }
        }

        /// <summary>
        /// InfoImageMouseX
        /// </summary>
        public string InfoImageMouseX
        {
            get { return infoImageMouseX; }
            set
            {
                infoImageMouseX = value;
                RaisePropertyChanged("InfoImageMouseX");
            }
        }

        /// <summary>
        /// InfoImageMouseY
        /// </summary>
        public string InfoImageMouseY
        {
            get { return infoImageMouseY; }
            set
            {
                infoImageMouseY = value;
                RaisePropertyChanged("InfoImageMouseY");
            }
        }

        /// <summary>
        /// InfoTime
        /// </summary>
        public DateTime? InfoTime
        {
            get { return time; }
            set
            {
                time = value;
                RaisePropertyChanged("InfoTime");
                // MinValue marks a start time that is not yet known. The first non-null image time
                // after that becomes the measurement start time, and later times do not replace
                // it.
                if (MeasurementContextViewModel != null && MeasurementContextViewModel.MeasurementStartedTime == DateTime.MinValue)
                {
                    if (time.HasValue)
                    {
                        //値を反映する
                        MeasurementContextViewModel.MeasurementStartedTime = time.Value;
                    }
                }
            }
        }

        /// <summary>
        /// InfoPosX
        /// </summary>
        public string InfoPosX
        {
            get { return posX; }
            set
            {
                posX = value;
                RaisePropertyChanged("InfoPosX");
            }
        }

        /// <summary>
        /// InfoPosY
        /// </summary>
        public string InfoPosY
        {
            get { return posY; }
            set
            {
                posY = value;
                RaisePropertyChanged("InfoPosY");
            }
        }

        /// <summary>
        /// InfoPosZ
        /// </summary>
        public string InfoPosZ
        {
            get { return posZ; }
            set
            {
                posZ = value;
                RaisePropertyChanged("InfoPosZ");
            }
        }

        /// <summary>
        /// AutoViewFlag
        /// </summary>
        public bool AutoViewFlag
        {
            get { return autoViewFlag; }
            set
            {
                autoViewFlag = value;
                RaisePropertyChanged("AutoViewFlag");
            }
        }
        #endregion




        /// <summary>
        /// BF画像表示種類を指定する
        /// </summary>
        public ZImageType ViewZImageType
        {
            get { return viewZImageType; }
            set
            {
                // The change is detected before assignment so the reload below runs only when the
                // type really changes.
                bool needRefresh = viewZImageType != value;
                viewZImageType = value;
                RaisePropertyChanged("ViewZImageType");
                // Only the live, channel and area viewers receive the type; the Z-stack and well
                // plate viewers do not.
                LiveViewerViewModel.ViewZImageType = value;
                ChannelViewerViewModel.ViewZImageType = value;
                AreaViewerViewModel.ViewZImageType = value;
                if(needRefresh) DataBaseAccess();
            }
        }
        /// <summary>
        /// Slice images are allowed when the protocol is idle, when there is no output image info,
        /// or when the saved output contains slices.
        /// </summary>
        public bool IsEnableSlice
        {

            get
            {
                SaveImageFileInfo info = measurement ==null ? null : measurement.MeasurementContext.OutputImageInfo;

                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idel || info == null || info.ExistsSlice;
            }
        }

        /// <summary>
        /// MIP needs more than one slice unless the protocol is idle. For example, 1 slice during
        /// acquisition gives false. Missing output info counts as available.
        /// </summary>
        public bool IsEnableMIP
        {
            get
            {
                int slices = this.measurement == null ? 0 : this.measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices;
                SaveImageFileInfo info = measurement == null ? null : measurement.MeasurementContext.OutputImageInfo;
                return (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idel || (slices > 1 && (null == info || info.ExistsMIP)));
            }
        }

        public bool IsEnableSum
        {
            get
            {
                int slices = this.measurement == null ? 0 : this.measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices;
                SaveImageFileInfo info = measurement == null ? null : measurement.MeasurementContext.OutputImageInfo;

                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idel || (slices > 1 && (null == info || info.ExistsSUM));
            }
        }

        /// <summary>
        /// Uses what the saved files actually contain instead of the protocol-based checks.
        /// </summary>
        public void UpdateViewZImageType(SaveImageFileInfo imageInfo)
        {
            UpdateViewZImageType(imageInfo.ExistsSlice, imageInfo.ExistsMIP, imageInfo.ExistsSUM);
        }

        private void UpdateViewZImageType()
        {
            UpdateViewZImageType(IsEnableSlice, IsEnableMIP, IsEnableSum);
        }

        /// <summary>
        /// Keeps the current type while it is still allowed. Otherwise it falls back to the first
        /// allowed type in the order Slice, MIP, Sum. For example, MIP becoming unavailable with
        /// slices available switches to Slice and reloads. If none is allowed, the type is left
        /// unchanged.
        /// </summary>
        private void UpdateViewZImageType(bool isEnableSlice, bool isEnableMIP, bool isEnableSum)
        {
            if ((ViewZImageType == ZImageType.Slice && isEnableSlice) ||
                (ViewZImageType == ZImageType.MIP && isEnableMIP) ||
                (ViewZImageType == ZImageType.Sum && isEnableSum))
            {
                return;
            }

            ZImageType? zImageType = null;
            if (isEnableSlice) zImageType = ZImageType.Slice;
            else if (isEnableMIP) zImageType = ZImageType.MIP;
            else if (isEnableSum) zImageType = ZImageType.Sum;
            if (zImageType.HasValue) ViewZImageType = zImageType.Value;
        }

        /// <summary>
        /// EnableDataBase
        /// </summary>
        public bool EnableDataBase
        {
            get { return enableDataBase; }
            set
            {
                enableDataBase = value;
                RaisePropertyChanged("EnableDataBase");
            }
        }

        /// <summary>
        /// EnableDataBaseZ
        /// </summary>
        public bool EnableDataBaseZ
        {
            get { return enableDataBaseZ; }
            set
            {
                enableDataBaseZ = value;
                RaisePropertyChanged("EnableDataBaseZ");
            }
        }

        /// <summary>
        /// EnableDataBaseF
        /// </summary>
        public bool EnableDataBaseF
        {
            get { return enableDataBaseF; }
            set
            {
                enableDataBaseF = value;
                RaisePropertyChanged("EnableDataBaseF");
            }
        }

        /// <summary>
        /// EnableDataBaseMIP
        /// </summary>
        public bool EnableDataBaseMIP
        {
            get { return enableDataBaseMIP; }
            set
            {
                enableDataBaseMIP = value;
                RaisePropertyChanged("EnableDataBaseMIP");
            }
        }


        /// <summary>
        /// EnableDataBaseW
        /// </summary>
        public bool EnableDataBaseW
        {
            get { return enableDataBaseW; }
            set
            {
                enableDataBaseW = value;
                RaisePropertyChanged("EnableDataBaseW");
            }
        }

        //Viewer上コントロールの表示制御
        #region ControlUpdate
        /// <summary>
        /// FieldVisibility
        /// </summary>
        public Visibility FieldVisibility
        {
            get { return fieldVisibility; }
            set
            {
                fieldVisibility = value;
                RaisePropertyChanged("FieldVisibility");
            }
        }

        /// <summary>
        /// AreaVisibility
        /// </summary>
        public Visibility AreaVisibility
        {
            get { return areaVisibility; }
            set
            {
                areaVisibility = value;

                // Showing areas switches the navigation index from field to area, and hiding them
                // switches it back. Other index values are left as they are.
                if (areaVisibility == Visibility.Visible && ViewerIndex == ViewerIndex.F)
                {
                    ViewerIndex = ViewerIndex.A;
                }
                else if(areaVisibility == Visibility.Collapsed && ViewerIndex == ViewerIndex.A)
                {
                    ViewerIndex = ViewerIndex.F;
                }

                RaisePropertyChanged("AreaVisibility");
            }
        }

        public Visibility WellPlateVisibility
        {
            get { return wellPlateVisibility; }
            set
            {
                wellPlateVisibility = value;
                RaisePropertyChanged("WellPlateVisibility");
            }
        }

        public Visibility WellRowColVisibility
        {
            get { return wellRowColVisibility; }
            set
            {
                wellRowColVisibility = value;
                RaisePropertyChanged("WellRowColVisibility");
            }
        }

        /// <summary>
        /// The setter ignores its argument and always stores Collapsed.
        /// </summary>
        public Visibility WellPlateViewerVisibility
        {
            get { return wellPlateViewerVisibility; }
            set
            {
                wellPlateViewerVisibility = Visibility.Collapsed;
                RaisePropertyChanged("WellPlateViewerVisibility");
            }
        }

        public Visibility PastMapViewerVisibility
        {
            get { return pastMapViewerVisibility; }
            set
            {
                pastMapViewerVisibility = value;
                RaisePropertyChanged("PastMapViewerVisibility");
            }
        }

        public Visibility AreaViewerVisibility
        {
            get { return areaViewerVisibility; }
            set
            {
                areaViewerVisibility = value;
                RaisePropertyChanged("AreaViewerVisibility");
            }
        }

        /// <summary>
        /// Computed on each read and only Visible when the measurement has an analysis protocol set
        /// to analyse. No change notification is raised for it here.
        /// </summary>
        public Visibility RegionSettingControlVisibility
        {
            get
            {
                if (measurement != null && measurement.Protocol.Analysis.AnalysisProtocol != null
                                            && measurement.Protocol.Analysis.AnalysisProtocol.DoAnalyze)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        #endregion

        /// <summary>
        /// IsAnalysisEnabled
        /// </summary>
        public bool IsAnalysisEnabled
        {
            get { return isAnalysisEnabled; }
            set
            {
                isAnalysisEnabled = value;
                RaisePropertyChanged("IsAnalysisEnabled");
            }
        }

        /// <summary>
        /// Measurement
        /// ViewerModeがLiveViewingのときは、使用しない
        /// </summary>
        public Measurement Measurement
        {
            get { return measurement; }
            set
            {
                // Handlers are removed from the old measurement before it is replaced, so it stops
                // calling into this view model.
                if (measurement != null)
                {
                    measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent -= Analysis_UpdateObjectDetectSettingListEvent;
                    measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent -= Analysis_UpdateObjectLinkSettingEvent;
                    measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent -= Analysis_UpdateExcuteAnalysisFlagEvent;
                    measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent -= Analysis_UpdateAnalysisSequenceSettingEvent;
                }

                // Only the area, well plate and thumbnail viewers take the measurement.
                measurement = value;
                AreaViewerViewModel.Measurement = value;
                WellPlateViewerViewModel.Measurement = value;
                ThumbnailViewerViewModel.Measurement = value;
                // The measurement settings and the report folder are refreshed before the new
                // measurement's events are attached.
                UpdateMeasurementSetting();

                // レポート機能
                string reportFolder = Measurement?.RecordingItems?.ReportFolder;
                UpdateReportPropertry(reportFolder);

                if (measurement != null)
                {
                    measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent += Analysis_UpdateObjectDetectSettingListEvent;
                    measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent += Analysis_UpdateObjectLinkSettingEvent;
                    measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent += Analysis_UpdateExcuteAnalysisFlagEvent;
                    measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent += Analysis_UpdateAnalysisSequenceSettingEvent;
                }


                RaisePropertyChanged("Measurement");
                RaisePropertyChanged("HasMeasurementData");
                RaisePropertyChanged("IsEnableSlice");
                RaisePropertyChanged("IsEnableMIP");
                RaisePropertyChanged("IsEnableSum");
                // Runs after the IsEnable* notifications. It re-reads them from the new
                // measurement and may switch ViewZImageType, which reloads images.
                UpdateViewZImageType();

                // Called last, once all state derived from the measurement is in place.
                SettedMeasurement();
            }
        }

        public bool HasMeasurementData
        {
            get { return measurement != null; }
        }

        /// <summary>
        /// ViewerMode must be set before this, because the setter branches on it.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                // The old context is unsubscribed first so its selection events no longer reach
                // this view model.
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.SampleContainerSelected -= measurementContextViewModel_SampleContainerSelected;
                }

                measurementContextViewModel = value;

                // In live viewing this view model listens for container selection itself, and the
                // child viewers get no context. In other modes the context is passed to all five
                // child viewers.
                if (ViewerMode == ViewerMode.LiveViewing)
                {
                    measurementContextViewModel.SampleContainerSelected += measurementContextViewModel_SampleContainerSelected;

                    LiveViewerViewModel.MeasurementContextViewModel = null;
                    ZstackViewerViewModel.MeasurementContextViewModel = null;
                    ChannelViewerViewModel.MeasurementContextViewModel = null;
                    AreaViewerViewModel.MeasurementContextViewModel = null;
                    WellPlateViewerViewModel.MeasurementContextViewModel = null;
                }
                else
                {
                    LiveViewerViewModel.MeasurementContextViewModel = value;
                    ZstackViewerViewModel.MeasurementContextViewModel = value;
                    ChannelViewerViewModel.MeasurementContextViewModel = value;
                    AreaViewerViewModel.MeasurementContextViewModel = value;
                    WellPlateViewerViewModel.MeasurementContextViewModel = value;
                }
            }
        }

        /// <summary>
        /// Shows or hides the well plate controls by the protocol's well count. One well hides
        /// both, 2 to 4 show the plate without row/column, and 5 or more show both. The well plate
        /// viewer stays collapsed in every case.
        /// </summary>
        private void measurementContextViewModel_SampleContainerSelected(object sender, EventArgs e)
        {
            var vm = sender as MeasurementContextViewModel;
            var sampleContainer = vm.SelectedSampleContainer;
            var attType = vm.AttachmentProvider.AttachmentType;

            if (this.MeasurementSetting.Protocol.Wells.Count == 1)
            {
                WellPlateVisibility = Visibility.Collapsed;
                WellRowColVisibility = Visibility.Collapsed;
                WellPlateViewerVisibility = Visibility.Collapsed;
            }
            else if (this.MeasurementSetting.Protocol.Wells.Count < 5)
            {
                WellPlateVisibility = Visibility.Visible;
                WellRowColVisibility = Visibility.Collapsed;
                WellPlateViewerVisibility = Visibility.Collapsed;
            }
            else
            {
                WellPlateVisibility = Visibility.Visible;
                WellRowColVisibility = Visibility.Visible;
                WellPlateViewerVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ListButtons
        /// </summary>
        public ObservableCollection<WellBtnViewModel> ListButtons
        {
            get { return MainViewModel.Current.WellAnalysisSelecterViewModel.WellPlateViewModel.WellBtnViewModels; }
        }

        /// <summary>
        /// MeasurementPreviewData
        /// </summary>
        public MeasurementPrevirewData MeasurementPreviewData
        {
            get { return measurementPreviewData; }
            set
            {
                measurementPreviewData = value;
                // Only live viewing uses preview data. There it listens for live image updates and
                // shares the data with four child viewers, not the well plate viewer. In other
                // modes the value is only stored.
                if (ViewerMode == ViewerMode.LiveViewing)
                {
                    measurementPreviewData.LiveImageUpdated += measurementPreviewData_LiveImageUpdated;

                    LiveViewerViewModel.MeasurementPrevirewData = value;
                    ZstackViewerViewModel.MeasurementPrevirewData = value;
                    ChannelViewerViewModel.MeasurementPrevirewData = value;
                    AreaViewerViewModel.MeasurementPrevirewData = value;
                }
            }
        }

        /// <summary>
        /// ListBrightness
        /// </summary>
        public ObservableCollection<Brightness> ListBrightness
        {
            get { return listBrightness; }
            // All seven child viewers get the same collection instance, so brightness updates are
            // shared with MakeCursorInfo. No change notification is raised for this property.
            set
            {
                listBrightness = value;
                LiveViewerViewModel.ListBrightness = ListBrightness;
                ZstackViewerViewModel.ListBrightness = ListBrightness;
                ChannelViewerViewModel.ListBrightness = listBrightness;
                AreaViewerViewModel.ListBrightness = listBrightness;
                WellPlateViewerViewModel.ListBrightness = listBrightness;
                ThumbnailViewerViewModel.ListBrightness = listBrightness;
                SurfaceViewerViewModel.ListBrightness = listBrightness;
            }
        }

        /// <summary>
        /// Read-only access to the imaging protocol provider held in the backing field.
        /// </summary>
        public ImagingProtocolProvider MeasurementSettingOnlyViewerViewModel
        {
            get { return measurementSettingOnlyViewerViewModel; }
        }
    }
}
