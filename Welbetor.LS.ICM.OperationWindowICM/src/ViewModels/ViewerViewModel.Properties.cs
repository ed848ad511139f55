/*
 * Backs the viewer screen's bindings for the image cursor, the position indices and the Z image
 * type. Mouse moves on any tab's image are turned into pixel and μm text using the first channel's
 * camera cell size, the binning and the current magnification. The F, T, Z, C, A and W current/max
 * pairs are held here; each current setter mirrors its value into the shared cursor object and
 * reloads data through DataBaseAccess when the value changes. Lowering a max while the measurement
 * is idle pulls the matching current index down. The Measurement and MeasurementContextViewModel
 * setters pass those objects to the child viewer view models and move event subscriptions from the
 * old instance to the new one.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using Welbetor.LS.ICM.FrameWorkService;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Model.ViewModels;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
    using Welbetor.LS.ICM.OperationWindowICM.Controls;

    /// <summary>
    /// Viewer画面のビューモデルクラス。
    /// </summary>
    public partial class ViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// ROI領域表示変更処理
        /// </summary>
        private void RegionControl_Updated(object sender, EventArgs e)
        {
            // Only the image view and thumbnail tabs refresh their region overlay; any other tab,
            // or a null TabSelection, ignores the event.
            if (TabSelection == ViewerTabSelection.ImageView)
            {
                this.LiveViewerViewModel.UpdateRegion();
            }
            else if (TabSelection == ViewerTabSelection.Thumbnail)
            {
                this.ThumbnailViewerViewModel.UpdateRegion();
            }
        }

        /// <summary>
        /// Unlike a region update, a region detail change is pushed to the live, area and thumbnail
        /// viewers whatever tab is selected.
        /// </summary>
        private void RegionAdjustViewModel_RegionDetailChanged(object sender, EventArgs e)
        {
            this.LiveViewerViewModel.UpdateRegionDetail();
            this.AreaViewerViewModel.UpdateRegionDetail();
            this.ThumbnailViewerViewModel.UpdateRegionDetail();
        }

        /// <summary>
        /// Shared mouse-move handler for the tab viewers. It returns early, leaving the previous
        /// cursor text in place, when there is no measurement, imaging protocol or camera.
        /// </summary>
        void EachTabViewer_InfoImageMouseChanged(object sender, MouseMoveOnImageEventArg e)
        {
            if (this.Measurement == null)
            {
                return;
            }

            if (this.Measurement.ImagingProtocol == null)
            {
                return;
            }

            #region 画素数からμmへの変換はChannelで決められている値（tiffの画素数）から行わなければならない。

            // The cell size always comes from the first channel's camera, so every channel's
            // coordinates use that one conversion; First() throws if ChannelList is empty.
            CameraAccessor camera = this.Measurement.ImagingProtocol.Protocol.ChannelList.First().CameraSetting.Camera;

            if (camera == null)
            {
                return;
            }

            // Camera cell sizes in μm per sensor pixel; FormatPixelMicro and MakeCursorInfo scale
            // them by binning and divide by magnification.
            double paraX = (double)camera.HorizonalCellSize_um;
            double paraY = (double)camera.VerticalCellSize_um;

            // The per-axis strings and the combined cursor line get the same inputs, so both
            // displays show matching numbers.
            InfoImageMouseX = FormatPixelMicro(e.PosX, paraX, e.BinningNumber);
            InfoImageMouseY = FormatPixelMicro(e.PosY, paraY, e.BinningNumber);
            CursorInfomation = MakeCursorInfo(e.PosX, e.PosY, paraX, paraY, e.BinningNumber);
            #endregion
        }

        /// <summary>
        /// UIに表示するピクセルサイズ(μm)の書式を返す。
        /// </summary>
        /// <param name="mousePos">マウスのX位置、Y位置</param>
        /// <param name="para">mouseXの場合はParaX、mouseYの場合はParaY</param>
        /// <param name="binningNumber"></param>
        /// <returns></returns>
        private String FormatPixelMicro(double? mousePos, double para, double binningNumber)
        {
            // A null position means the cursor is off the image, and the dashed placeholder is
            // returned.
            String postionString = null;
            if (mousePos != null)
            {
                // The magnification is read on every call, so the μm value follows whatever
                // TotalMagnification holds at that moment.
                double currentMagnification = this.MapUISizeModel.TotalMagnification;

                // 画素数からμmに変換
                double size = mousePos.Value * para * binningNumber/currentMagnification;
                // F0 rounds both numbers to whole values; e.g. position 100, cell size 6.5,
                // binning 2, magnification 20 gives 100*6.5*2/20 = 65 and the text "100 [Pixel](65
                // [μm])".
                postionString = mousePos.Value.ToString("F0") + " [Pixel](" + size.ToString("F0") + " [μm])";
            }
            else
            {
                postionString = "---- [Pixel](---- [μm])";
            }

            return postionString;
        }

        /// <summary>
        /// マウスカーソルがある座標のピクセルサイズの幅の文字列を返す
        /// </summary>
        /// <param name="mousePosX">マウスカーソルがある位置のX座標</param>
        /// <param name="mousePosY">マウスカーソルがある位置のY座標</param>
        /// <param name="paraX">皮質(X)ピクセルサイズ値</param>
        /// <param name="paraY">皮質(Y)ピクセルサイズ値</param>
        /// <param name="binningNumber"></param>
        /// <returns>マウスカーソルがある座標のピクセルサイズの幅の文字列</returns>
        private String MakeCursorInfo(double? mousePosX, double? mousePosY, double paraX, double paraY, double binningNumber)
        {
            // Builds two segments joined with no separator, coordinates first and then one
            // brightness slot per channel; the second segment starts as null, which string
            // concatenation treats as empty.
            String posisionString1stLine = null;
            String posisionString2stLine = null;

            // Both coordinates must be present; if either one is null the whole line falls back to
            // the dashed form.
            if (mousePosX != null && mousePosY != null)
            {
                double currentMagnification = this.MapUISizeModel.TotalMagnification;
                // Each number is padded to width 8 so the columns stay put as values change; e.g.
                // X 37 becomes "      37", and the μm pair uses the same
                // pixel*cellSize*binning/magnification formula as FormatPixelMicro.
                posisionString1stLine =
                    "(" +
                    mousePosX.Value.ToString("F0").PadLeft(8) +
                    "," +
                    mousePosY.Value.ToString("F0").PadLeft(8) +
                    ")[Pixel]" +
                    "   " +
                    "(" +
                    ((mousePosX.Value * paraX * binningNumber) / currentMagnification).ToString("F0").PadLeft(8) +
                    "," +
                    ((mousePosY.Value * paraY * binningNumber) / currentMagnification).ToString("F0").PadLeft(8) +
                    ")[μm]" +
                    "     ";

                // One slot per ListBrightness entry, in list order; with an empty list the second
                // segment stays null and only the first line is returned.
                foreach (var br in this.ListBrightness)
                {
                    // A missing brightness is filled with eight spaces so the slot keeps the same
                    // width as a padded value.
                    if (br.BrightnessValue != null)
                    {
                        posisionString2stLine = posisionString2stLine +
                            "  " +
                            "CH" +
                            br.ChannelNumber.ToString() +
                            ":" +
                            br.BrightnessValue.Value.ToString().PadLeft(8);
                    }
                    else
                    {
                        posisionString2stLine = posisionString2stLine +
                            "  " +
                            "CH" +
                            br.ChannelNumber.ToString() +
                            ":" +
                            "        ";
                    }
                }
            }
            else
            {
                // Even with no position, each channel still gets an empty slot so the layout
                // matches the positioned case.
                posisionString1stLine = "(----,----) [Pixel](----,-----) [μm])";
                foreach (var br in this.ListBrightness)
                {
                    posisionString2stLine = posisionString2stLine +
                        "  " +
                        "CH" +
                        br.ChannelNumber.ToString() +
                        ":" +
                        "        ";
                }
            }

            return posisionString1stLine + posisionString2stLine;
        }
       
        #region [Property]

        //1024 version append
        /// <summary>
        /// 表示している測定データがどの測定に基づくものか（ライブ・プラン・履歴）
        /// </summary>
        public ViewerMode ViewerMode
        {
            get 
            { 
                return this.viewerMode;
            }

            set
            {
                // Every child viewer gets the new mode. The Z-stack viewer has its own two-valued
                // enum: Preview maps to Measurement and every other mode maps to Result.
                this.viewerMode = value;
                this.LiveViewerViewModel.ViewerMode = value;
                this.ZstackViewerViewModel.ViewerMode = value == ViewerMode.Preview ? ZstackViewerViewModel.EnumViewerMode.Measurement : ZstackViewerViewModel.EnumViewerMode.Result;
                this.ChannelViewerViewModel.ViewerMode = value;
                this.AreaViewerViewModel.ViewerMode = value;
                this.WellPlateViewerViewModel.ViewerMode = value;

                ((RelayCommand<string>)this.toolOperationCommand)?.RaiseCanExecuteChanged();

                // The report folder is null when there is no measurement or no recording items,
                // and UpdateReportPropertry is called with that null.
                var reportFolder = (this.Measurement != null && this.Measurement.RecordingItems != null)
                    ? this.Measurement.RecordingItems.ReportFolder
                    : null;
                UpdateReportPropertry(reportFolder);
            }
        }

        /// <summary>
        /// 表示Tab
        /// </summary>
        public ViewerTabSelection? TabSelection
        {
            get
            {
                return this.tabSelection; 
            }

            set
            {
                // There is no equality check, so assigning the same tab again still raises
                // notifications and writes the log entry.
                this.tabSelection = value;

                // InfoPosZStr depends on the selected tab (ZStack shows dashes), so it is
                // re-raised whenever the tab changes.
                this.RaisePropertyChanged("TabSelection");

                //Z Align Combo BoxのEnable制御
                this.RaisePropertyChanged(nameof(this.InfoPosZStr));

                //タブ切替時のログ出力
                Provider.Current.WriteLog(
                    new OperationLog { Information = $"Viewer [{value.GetValueOrDefault().ToString()}] tab selected." });
            }
        }

        /// <summary>
        /// TabControlのタブ位置
        /// </summary>
        public int SelectedTabIndex
        {
            get { return this.selectedTabIndex; }
            set
            {
                this.selectedTabIndex = value;

                this.RaisePropertyChanged("SelectedTabIndex");
            }
        }

        /// <summary>
        /// 撮影座標
        /// </summary>
        public int F_Max
        {
            get { return this.f_Max; }
            set 
            { 
                // Only ever lowers the current index: with F_Current 5 and the max set to 3 while
                // idle, F_Current becomes 3 and that setter reloads data. Raising the max, or any
                // change during a measurement, leaves the current index as it is.
                this.f_Max = value;
                this.RaisePropertyChanged("F_Max");

                //2690 append アイドル中且つCurrentよりMaxが小さくなってたらCurrentを更新するよ
                if (this.IsMeasurementStatusIdelOrNull() && this.f_Max < this.f_Current)
                    this.F_Current = this.f_Max;
            }
        }

        /// <summary>
        /// 測定ステータスがアイドルであるかを判断する
        /// </summary>
        private bool IsMeasurementStatusIdelOrNull()
        {
            // A null view model counts as idle. Idle is the state before and after a measurement
            // alike.
            if (MeasurementViewModel == null) return true;             //viewModelがnullの場合の対処
            // A null MeasurementViewModel counts as idle, so the max setters can clamp before any
            // measurement exists.
            return MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle;
        }

        /// <summary>
        /// 時間インデックス
        /// </summary>
        public int T_Max
        {
            get { return this.t_Max; }
            set 
            { 
                // The export dialog's total comes from LastTimePoint when it has a value and from
                // the new max otherwise; e.g. LastTimePoint null and value 10 give 10. Its range
                // is then refit to begin..end. Unlike the F, Z and A maxima, T_Current is not
                // clamped here.
                this.t_Max = value;
                this.ImageExportSettingViewModel.TotalTimePointCount = 
                        this.MeasurementContextViewModel.LastTimePoint ?? t_Max;
                this.ImageExportSettingViewModel.FitTimepointRangeBeginToEnd.Execute(null);
                this.RaisePropertyChanged("T_Max");
            }
        }

        /// <summary>
        /// Z位置
        /// </summary>
        public int Z_Max
        {
            get { return this.z_Max; }
            set 
            { 
                // Same idle-only clamp as F_Max; a lowered Z range moves Z_Current down, which
                // reloads data.
                this.z_Max = value;
                this.RaisePropertyChanged("Z_Max");

                //2690 append アイドル中且つCurrentよりMaxが小さくなってたらCurrentを更新するよ
                if (this.IsMeasurementStatusIdelOrNull() && this.z_Max < this.z_Current)
                    this.Z_Current = this.z_Max;
            }
        }

        /// <summary>
        /// Area
        /// </summary>
        public int A_Max
        {
            get { return this.a_Max; }
            set 
            { 
                // Same idle-only clamp; pulling A_Current down also recomputes Z_Max for the new
                // area through the A_Current setter.
                this.a_Max = value;
                this.RaisePropertyChanged("A_Max");

                //2690 append アイドル中且つCurrentよりMaxが小さくなってたらCurrentを更新するよ
                if (this.IsMeasurementStatusIdelOrNull() && this.a_Max < this.a_Current)
                    this.A_Current = this.a_Max;
            }
        }


        /// <summary>
        /// Well
        /// </summary>
        public int W_Max
        {
            get { return this.w_Max; }
            set
            {
                // No clamp is applied to W_Current when the well count changes.
                this.w_Max = value;
                this.RaisePropertyChanged("W_Max");
            }
        }

        /// <summary>
        /// ウェルのリスト
        /// </summary>
        private List<Well> ListEnabledWells
        {
            get
            {
                // W_Current is a 1-based position in this list, so the list order defines the well
                // numbering the viewer steps through.
                return MainViewModel.Current.WellAnalysisSelecterViewModel.ListEnabledWells;
            }
        }

        /// <summary>
        /// Well行
        /// </summary>
        public int CurrentLow
        {
            get
            {
                return this.currentLow;
            }
            set
            {
                this.currentLow = value;
                this.RaisePropertyChanged("CurrentLow");
            }
        }

        /// <summary>
        /// Well列
        /// </summary>
        public int CurrentCol
        {
            get
            {
                return this.currentCol;
            }
            set
            {
                this.currentCol = value;
                this.RaisePropertyChanged("CurrentCol");
            }
        }

        /// <summary>
        /// 撮影座標(始め)
        /// </summary>
        public int F_Min
        {
            get { return this.f_Min; }
        }

        /// <summary>
        /// 時間インデックス(始め)
        /// </summary>
        public int T_Min
        {
            get { return this.t_Min; }
        }

        /// <summary>
        /// Z軸位置(始め)
        /// </summary>
        public int Z_Min
        {
            get { return this.z_Min; }
        }

        /// <summary>
        /// チャンネル番号(始め)
        /// </summary>
        public int C_Min
        {
            get { return this.c_Min; }
        }

        /// <summary>
        /// Well(始め)
        /// </summary>
        public int W_Min
        {
            get { return this.w_Min; }
        }

        /// <summary>
        /// Area*
        /// </summary>
        public int A_Min
        {
            get { return this.a_Min; }
        }


        /// <summary>
        /// 撮影座標(現在位置)
        /// </summary>
        public int F_Current
        {
            get 
            { 
                return this.f_Current; 
                
            }
            set 
            {
                // The cursor is written even when the value is unchanged. Z_Max is recomputed
                // before ObjectDataReset and DataBaseAccess so the reload sees the Z range of the
                // new field.
                this.cursor.FieldIndex = value;
                if (this.f_Current != value)
                {
                    this.f_Current = value;
                    SetZMaxCurrentWellField();
                    this.ObjectDataReset();

                    this.DataBaseAccess();

                    // ビューモードを解放する
                    this.WellPlateViewerViewModel.IsLock = false;

                    this.RaisePropertyChanged("F_Current");
                }
            }
        }
        /// <summary>
        /// 時間インデックス(現在位置)
        /// </summary>
        public int T_Current
        {
            get 
            { 
                return this.t_Current; 
                
            }
            set 
            {
                // Time changes also reset object data and, when a handler is assigned, refresh the
                // well table and chart before the reload.
                this.cursor.TimePointIndex = value;
                if (this.t_Current != value)
                {
                    this.t_Current = value;
                    this.ObjectDataReset();
                    if (UpdateWellTableAndChar != null)
                    {
                        this.UpdateWellTableAndChar();
                    }
                    this.DataBaseAccess();

                    
                    this.RaisePropertyChanged("T_Current");
                }
            }
        }
        /// <summary>
        /// Z軸位置(現在位置)
        /// </summary>
        public int Z_Current
        {
            get 
            { 
                return this.z_Current; 
                
            }
            set 
            {
                // A Z change reloads and unlocks the plate viewer, but unlike field and time
                // changes it does not reset object data.
                this.cursor.Zindex = value;
                if (this.z_Current != value)
                {
                    this.z_Current = value;

                    this.DataBaseAccess();

                    this.WellPlateViewerViewModel.IsLock = false;

                    this.RaisePropertyChanged("Z_Current");
                }
            }
        }
        /// <summary>
        /// チャンネル番号(現在位置)
        /// </summary>
        public int C_Current
        {
            get 
            { 
                return this.c_Current; 
                
            }
            set 
            {
                // A channel change only reloads; it neither resets object data nor touches the
                // plate viewer lock.
                this.cursor.ChannelNumber = value;
                if (this.c_Current != value)
                {
                    this.c_Current = value;

                    this.DataBaseAccess();

                    this.RaisePropertyChanged("C_Current");
                }
            }
        }

        /// <summary>
        /// Area(現在位置)
        /// </summary>
        public int A_Current
        {
            get
            {
                return this.a_Current;

            }
            set
            {
                // Z_Max is recomputed for the new area before DataBaseAccess, so the reload uses
                // the area's own slice count.
                this.cursor.AreaIndex = value;
                if (this.a_Current != value)
                {
                    this.a_Current = value;
                    SetZMaxCurrentWellArea(); // add for jira4694
                    this.DataBaseAccess();

                    this.RaisePropertyChanged("A_Current");
                }
            }
        }
        #region 企業デモ#3スライド枚数カウント処理の修正
        /// <summary>
        /// Picks Z_Max in three steps. In preview with a stack, TSLZ stack or Rec recording mode,
        /// or in either result mode, the protocol's per-well/per-area slice count for W_Current and
        /// A_Current is used. Snap mode forces both max and current to 1. Otherwise the sub item of
        /// the protocol's CurrentArea (not A_Current) decides, and the protocol-wide Z slices are
        /// used when there is none.
        /// </summary>
        private void SetZMaxCurrentWellArea()
        {            
            // Z_maxが正しく取られていることを確認
            if (
                  (this.ViewerMode == ViewerMode.Preview && (/*2841 append*/measurementContextViewModel.RecordingMode.Status == ERecordingMode.StackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.TSLZStackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)) 
               || this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline)
            {
                Z_Max = MeasurementSetting.Protocol
                    .GetZStackSlicesWellAreaIndex(this.W_Current, this.A_Current);
                return;
            }
            // In snap mode there is a single plane, so Z_Current is set to 1 directly rather than
            // relying on the idle-only clamp in Z_Max.
            if(measurementContextViewModel.StackMode==StackMode.Snap)
            {
                Z_Max =1;
                Z_Current = 1;
                return;
            }
            // This looks up the protocol's CurrentArea, so in this branch the result does not
            // depend on W_Current or A_Current.
            MeasurementSettingSubItem subItemByArea = this.MeasurementSetting.Protocol.GetSubItemByArea(this.MeasurementSetting.Protocol.CurrentArea);
            if (subItemByArea == null)
            {
                this.Z_Max=this.MeasurementSetting.Protocol.ZSetting.Slices;
                return;
            }
            else
            {
                this.Z_Max = subItemByArea.ZSetting.Slices;
                return;
            }
        }

        /// <summary>
        /// Same three-step choice as the area variant, except that the lookup is per well and
        /// field, and snap mode sets only Z_Max, leaving Z_Current to the idle-only clamp.
        /// </summary>
        private void SetZMaxCurrentWellField()
        {
            // Z_maxが正しく取られていることを確認
            if ((this.ViewerMode == ViewerMode.Preview && (/*2841 append*/measurementContextViewModel.RecordingMode.Status == ERecordingMode.StackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.TSLZStackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec))
                 || (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline))
            {
                this.Z_Max = this.MeasurementSetting.Protocol
                    .GetZStackSlicesWellFieldIndex(this.W_Current, this.F_Current);
                return;
            }
            if (measurementContextViewModel.StackMode == StackMode.Snap)
            {
                Z_Max = 1;
                return;
            }
            MeasurementSettingSubItem subItemByArea = this.MeasurementSetting.Protocol.GetSubItemByArea(this.MeasurementSetting.Protocol.CurrentArea);
            if (subItemByArea == null)
            {
                Z_Max = this.MeasurementSetting.Protocol.ZSetting.Slices;
                return;
            }
            else
            {
                Z_Max = subItemByArea.ZSetting.Slices;
                return;
            }
        }
        #endregion
        /// <summary>
        /// Well(現在位置）
        /// </summary>
        public int W_Current
        {
            get
            {
                return this.w_Current;
            }
            set
            {
                // With no enabled-well list the assignment is dropped entirely, so neither the
                // cursor nor any displayed value changes.
                if (ListEnabledWells == null)
                {
                    return;
                }

                this.cursor.WellIndex = value;

                //1024 append
                W_Enabled_Current = ListEnabledWells[value - 1].Number;
                this.cursor.WellNumber = W_Enabled_Current;
                // The backing field is written directly so the W_Current_ArrayIndex setter, which
                // overwrites w_Current, does not run here.
                w_Current_ArrayIndex = value - 1;

                //DataBaseAccessなどを動かす要素をここにも書かないと
                //w_current_arrayIndexからW_Currentを更新する場合があり
                //確実に帰るためにはここに書くのが重要
                //しかし処理を共通化すると動かなかったので強い結合です
                if (this.w_Current != value)
                {
                    // w_Current is updated first because ChangeFAIndexByWIndex and the Z_Max
                    // helpers read W_Current.
                    this.w_Current = value;

                    // When every well shares one setting, the area and field maxima cannot differ
                    // between wells, so they are recomputed only for per-well settings. Lowering
                    // them can clamp A_Current or F_Current, and those setters reload too.
                    if (!this.MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
                    {
                        //撮影ウェルが切り替わった時のAREA数を更新
                        ChangeFAIndexByWIndex(value);
                    }

                    // The Area tab sizes Z by well and area; every other tab sizes it by well and
                    // field.
                    if(this.TabSelection == ViewerTabSelection.Area)
                    {
                        SetZMaxCurrentWellArea();
                    }
                    else
                    {
                        SetZMaxCurrentWellField();
                    }
                    this.ObjectDataReset();
                    
                    this.DataBaseAccess();
                }

                // Row, column and UI selection are refreshed on every assignment, even an
                // unchanged one, so reassigning the same well re-syncs the plate and table
                // selection.
                CurrentLow = ListEnabledWells[w_Current - 1].Row;
                CurrentCol = ListEnabledWells[w_Current - 1].Column;

                WellAnalysisUISelected(W_Enabled_Current);
                WellTableWellUISelected(W_Enabled_Current);

                this.RaisePropertyChanged("W_Current");
                //1024 changed
                this.RaisePropertyChanged("W_Current_ArrayIndex");
            }
        }

        /// <summary>
        /// Public entry point that recomputes A_Max and F_Max for the current well without changing
        /// the well.
        /// </summary>
        public void UpdateAreasFieldsMaxOnCurrentWell()
        {
            ChangeFAIndexByWIndex(this.W_Current);
        }

        /// <summary>
        /// 変数Windex更新で、変数Aｌｌ、変数Fを更新する
        /// </summary>
        private void ChangeFAIndexByWIndex(int wIndex)
        {
           
            Console.WriteLine("W=" + wIndex);
            // Proceeds when there is no MeasurementViewModel, or when the status is idle, paused
            // or recording-idle and the mode is not preview or is preview in a stack, TSLZ stack
            // or Rec recording mode; wIndex must also not exceed the enabled-well count.
            if (this.MeasurementViewModel == null || (this.MeasurementViewModel != null && (this.MeasurementViewModel.MeasurementStatus.IsIdleOrPausedOrRecordingIdle()
                && (this.ViewerMode != ViewerMode.Preview || (measurementContextViewModel != null && (measurementContextViewModel.RecordingMode.Status == ERecordingMode.StackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.TSLZStackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)))))
                && ListEnabledWells != null && ListEnabledWells.Count >= wIndex)
            {
                Well currentWell;
                
                // Chooses where the area and field layout comes from: the shared well setting, the
                // protocol's enabled wells during those recording modes, or the enabled-well list
                // otherwise; the last two are indexed wIndex - 1.
                if (MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
                {
                    currentWell = this.MeasurementSetting.Protocol.Wells.SameSetting;
                }
                //アレイスキャン中はAreaのベースの青枠を記録枠から取る // 2841
                else if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.StackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.TSLZStackRecording || measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
                {
                    currentWell = this.MeasurementSetting.Protocol.EnabledWells[wIndex - 1];
                }
                //アレイスキャン外のときは青枠を測定設定から取る // 2841
                else
                {
                    currentWell = ListEnabledWells[wIndex - 1];
                }
                

                // A well with zero areas leaves A_Max as it was, and the same holds for a field
                // count of zero below.
                if (currentWell.Areas.Count != this.A_Max && currentWell.Areas.Count > 0)
                {
                    this.A_Max = currentWell.Areas.Count;
                }

                bool sameSettingSeleted =
                    this.MeasurementSetting.Protocol.Wells.UsesSameSettingParWell;

                // On the Thumbnail tab with per-well settings, F_Max becomes the largest field
                // count of any well in the measurement's imaging protocol; otherwise it is this
                // well's total field count.
                int currentWellFieldsCount =
                    this.TabSelection == ViewerTabSelection.Thumbnail && !sameSettingSeleted
                    ? this.measurement.ImagingProtocol.Protocol.Wells.GetFieldMaxCount()
                    : currentWell.GetFieldsTotalCount();

                if (currentWellFieldsCount != this.F_Max && currentWellFieldsCount > 0)
                {
                    this.F_Max = currentWellFieldsCount;
                }
            }
        }

        /// <summary>
        /// Well(現在位置)-見た目用
        /// Well1:Index0なので。
        /// </summary>
        public int W_Current_ArrayIndex
        {
            get
            {
                return this.w_Current_ArrayIndex;
            }
            set
            {
                // Writes w_Current as value + 1 without going through the W_Current setter, so no
                // reload, cursor update or enabled-number update happens here; e.g. 0 sets
                // w_Current to 1.
                this.w_Current_ArrayIndex = value;
                this.w_Current = value + 1;

                this.RaisePropertyChanged("W_Current");
                this.RaisePropertyChanged("W_Current_ArrayIndex");
            }
        }
        /// <summary>
        /// 現在位置のWell番号
        /// </summary>
        public int W_Enabled_Current
        {
            get
            {
                return w_Enabled_Current;
            }
            set
            {
                // The cursor's well number is kept equal to the displayed enabled well number.
                this.cursor.WellNumber = value;
                this.w_Enabled_Current = value;

                this.RaisePropertyChanged("W_Enabled_Current");
            }
        }


        /// <summary>
        /// カーソル情報
        /// </summary>
        public string CursorInfomation
        {
            get
            {
                return this.cursorInfomation;
            }
            set
            {
                this.cursorInfomation = value;
                this.RaisePropertyChanged("CursorInfomation");
            }
        }

        /// <summary>
        /// カーソルがある画像内座標(X)を文字列表示する
        /// </summary>
        public string InfoImageMouseX
        {
            get
            {
                return this.infoImageMouseX;
            }
            set
            {
                this.infoImageMouseX = value;

                this.RaisePropertyChanged("InfoImageMouseX");
            }
        }

        /// <summary>
        /// カーソルがある画像内座標(Y)を文字列表示する
        /// </summary>
        public string InfoImageMouseY
        {
            get
            {
                return this.infoImageMouseY;
            }
            set
            {
                this.infoImageMouseY = value;

                this.RaisePropertyChanged("InfoImageMouseY");
            }
        }

        /// <summary>
        /// 撮影日時
        /// </summary>
        public DateTime? InfoTime
        {
            get { return this.time; }
            set 
            { 
                // The first non-null time seen while MeasurementStartedTime still holds
                // DateTime.MinValue is stored as the start time; later times never overwrite it,
                // and a null time stores nothing.
                this.time = value;
                
                this.RaisePropertyChanged("InfoTime");
                //2666 撮影日時の保存
                if (MeasurementContextViewModel != null && MeasurementContextViewModel.MeasurementStartedTime == DateTime.MinValue)
                    if (time != null)
                        MeasurementContextViewModel.MeasurementStartedTime = time.Value;
            }
        }

        /// <summary>
        /// ステージ座標(X)[mm]
        /// </summary>
        public decimal? InfoPosX
        {
            get { return this.posX; }
            set 
            { 
                // InfoPosXStr is derived from posX, so it is re-raised together with the raw
                // value.
                this.posX = value;

                this.RaisePropertyChanged("InfoPosX");

                this.RaisePropertyChanged("InfoPosXStr");
            }
        }

        /// <summary>
        /// ステージ座標(X)の文字列化[mm]
        /// </summary>
        public String InfoPosXStr
        {
            get
            {
                // A null position shows as empty, and otherwise one decimal place is shown, e.g.
                // 12.34 becomes "12.3".
                return this.posX == null ? "" : this.posX.Value.ToString("F1");
            }
        }

        /// <summary>
        /// ステージ座標(Y)[mm]
        /// </summary>
        public decimal? InfoPosY
        {
            get { return this.posY; }
            set 
            { 
                this.posY = value;

                this.RaisePropertyChanged("InfoPosY");

                this.RaisePropertyChanged("InfoPosYStr");
            }
        }

        /// <summary>
        /// ステージ座標(Y)の文字列化[mm]
        /// </summary>
        public String InfoPosYStr
        {
            get
            {
                return this.posY == null ? "" : this.posY.Value.ToString("F1");
            }
        }

        /// <summary>
        /// ステージ座標(Z)[μm]
        /// </summary>
        public decimal? InfoPosZ
        {
            get { return this.posZ; }
            set 
            { 
                this.posZ = value;
                
                this.RaisePropertyChanged("InfoPosZ");
                
                this.RaisePropertyChanged("InfoPosZStr");

            }
        }

        /// <summary>
        /// ステージ座標(Z)の文字列化[μm]
        /// </summary>
        public String InfoPosZStr
        {
            get
            {
                // Shows "----" whenever the Z image type is not Slice or the ZStack tab is
                // selected, even if a position exists; this is why the TabSelection and
                // ViewZImageType setters re-raise it.
                String retValue = this.posZ == null ? "" : this.posZ.Value.ToString("F1");
                if (this.viewZImageType != ZImageType.Slice || TabSelection == ViewerTabSelection.ZStack)
                {
                    retValue = "----";
                }
                return retValue;
            }
        }

        /// <summary>
        /// 自動表示
        /// （Wellタブ→Liveタブに切り替えたときなどの、最新画像がLiveタブに）
        /// </summary>
        public bool AutoViewFlag
        {
            get { return this.autoViewFlag; }
            set 
            { 
                this.autoViewFlag = value;

                this.RaisePropertyChanged("AutoViewFlag");

            }
        }

        /// <summary>
        /// Z軸画像わたしの表示タイプ
        /// </summary>
        public ZImageType ViewZImageType
        {
            get
            {
                return this.viewZImageType;
            }
            set
            {
                // Notifications and child propagation happen on every assignment, but data is
                // reloaded only when the type actually changes.
                bool typeChanged = this.viewZImageType != value;

                this.viewZImageType = value;

                this.RaisePropertyChanged("ViewZImageType");

                //Z Align Combo BoxのEnable制御
                this.RaisePropertyChanged(nameof(this.InfoPosZStr));

                // The live, channel and area viewers receive the type; the Z-stack viewer is not
                // updated here.
                this.LiveViewerViewModel.ViewZImageType = value;
                this.ChannelViewerViewModel.ViewZImageType = value; 
                this.AreaViewerViewModel.ViewZImageType = value;

                //3957 changed setter側に持ってないと変更ないところまで飛んじゃう
                if (typeChanged)
                    DataBaseAccess();
            }
        }

        public bool IsEnableSlice
        {
            get
            {
                // Slice is allowed when the protocol status is Unknown, when there is no output
                // image info (including no measurement), or when the saved output contains slices.
                SaveImageFileInfo imageInfo = 
                    this.Measurement != null 
                    ? this.Measurement.MeasurementContext.OutputImageInfo
                    : null;

                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Unknown ||
                    imageInfo == null || imageInfo.ExistsSlice;
            }
        }

        public bool IsEnableMIP
        {
            get
            {
                // Without a measurement the slice count is 0, so MIP is then allowed only through
                // the Unknown protocol status.
                int zStackSlices =
                    ((this.Measurement != null)
                    ? this.Measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices
                    : 0);

                SaveImageFileInfo imageInfo=
                    this.Measurement != null 
                    ? this.Measurement.MeasurementContext.OutputImageInfo
                    : null;

                // MIP needs more than one Z slice: with 1 slice it is disallowed even if the
                // output info says MIP exists.
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Unknown ||
                    (zStackSlices > 1 && ( imageInfo == null || imageInfo.ExistsMIP));
            }
        }

        public bool IsEnableSum
        {
            get
            {
                int zStackSlices =
                    ((this.Measurement != null)
                    ? this.Measurement.Protocol.MeasurementProtocol.ImagingProtocol.ZSetting.Slices
                    : 0);

                SaveImageFileInfo imageInfo =
                    this.Measurement != null
                    ? this.Measurement.MeasurementContext.OutputImageInfo
                    : null;

                // Same rule as MIP, using the SUM flag of the output info.
                return MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Unknown ||
                    (zStackSlices > 1 && (imageInfo == null || imageInfo.ExistsSUM));
            }
        }

        public void UpdateViewZImageType(SaveImageFileInfo imageInfo)
        {
            // Takes the flags straight from the saved file info, which must not be null.
            UpdateViewZImageType(imageInfo.ExistsSlice, imageInfo.ExistsMIP, imageInfo.ExistsSUM);
        }
        /// <summary>
        /// 測定ステータスを元にZ画像表示を判断。
        /// Nothing-SetZImageTypeが条件変更でセットされない場合あり。それ用
        /// </summary>
        /// 
        private void UpdateViewZImageType()
        {
            // Uses the computed IsEnable* properties, so the measurement's protocol status and
            // output info decide.
            UpdateViewZImageType(IsEnableSlice, IsEnableMIP, IsEnableSum);
        }

        /// <summary>
        /// 測定ステータスを元にZ画像表示を判断。
        /// </summary>
        /// <param name="isEnableSlice">スライス有無</param>
        /// <param name="isEnableMIP">MIPスライス有無</param>
        /// <param name="isEnableSum">Sumスライス有無</param>
        private void UpdateViewZImageType(bool isEnableSlice, bool isEnableMIP, bool isEnableSum)
        {
            // 現在表示しているものが選択可能であれば、表示を切り替えなくてよいため、Returnする。
            if (this.ViewZImageType == ZImageType.Slice && isEnableSlice
                || this.ViewZImageType == ZImageType.MIP && isEnableMIP
                || this.ViewZImageType == ZImageType.SUM && isEnableSum)
            {
                return;
            }

            // 選択できる画像タイプがない場合、制御しない(現状から変わるところがないため)。
            ZImageType? viewZImageType = null;
            if (isEnableSlice)
            {
                viewZImageType = ZImageType.Slice;
            }
            else if (isEnableMIP)
            {
                viewZImageType = ZImageType.MIP;
            }
            else if (isEnableSum)
            {
                viewZImageType = ZImageType.SUM;
            }

            // When no type is allowed the current one is kept. A switch goes through the
            // ViewZImageType setter, which reloads because the type changed.
            if (viewZImageType.HasValue)
            {
                this.ViewZImageType = viewZImageType.Value;
            }
        }

        /// <summary>
        /// 有効に使用されているか
        /// </summary>
        public bool EnableDataBase
        {
            get
            {
                return this.enableDataBase;
            }
            set
            {
                this.enableDataBase = value;
                RaisePropertyChanged("EnableDataBase");
            }
        }

        /// <summary>
        /// Z軸位置で有効に使用されているか
        /// </summary>
        public bool EnableDataBaseZ
        {
            get
            {
                return this.enableDataBaseZ;
            }
            set
            {
                this.enableDataBaseZ = value;
                RaisePropertyChanged("EnableDataBaseZ");
            }
        }

        /// <summary>
        /// 撮影座標で有効に使用されているか
        /// </summary>
        public bool EnableDataBaseF
        {
            get
            {
                return this.enableDataBaseF;
            }
            set
            {
                this.enableDataBaseF = value;
                RaisePropertyChanged("EnableDataBaseF");
            }
        }

        /// <summary>
        /// MIPが有効に使用されているか
        /// </summary>
        public bool EnableDataBaseMIP
        {
            get
            {
                return this.enableDataBaseMIP;
            }
            set
            {
                this.enableDataBaseMIP = value;
                RaisePropertyChanged("EnableDataBaseMIP");
            }
        }

        /// <summary>
        /// WE全体サムネイルが有効に使用されているか
        /// </summary>
        public bool EnableDataBaseW
        {
            get
            {
                return this.enableDataBaseW;
            }
            set
            {
                this.enableDataBaseW = value;
                RaisePropertyChanged("EnableDataBaseW");
            }
        }

        //2690 append
        /// <summary>
        /// 無効課題はビジビリティまで死ぬ様に
        /// フィールド
        /// </summary>
        public Visibility FieldVisibility
        {
            get { return this.fieldVisibility; }
            set
            {
                this.fieldVisibility = value;

                RaisePropertyChanged("FieldVisibility");
            }
        }

        /// <summary>
        /// 無効課題はビジビリティまで死ぬ様に
        /// エリア
        /// </summary>
        public Visibility AreaVisibility
        {
            get { return this.areaVisibility; }
            set
            {
                this.areaVisibility = value;

                // Showing areas moves the viewer index from F to A, and hiding them moves it from
                // A back to F; any other index is left alone.
                if (areaVisibility == Visibility.Visible && this.ViewerIndex == ViewerIndex.F)
                {
                    this.ViewerIndex = ViewerIndex.A;
                    
                }
                else if (areaVisibility == Visibility.Collapsed && this.ViewerIndex == ViewerIndex.A)
                {
                    this.ViewerIndex = ViewerIndex.F;
                }

                RaisePropertyChanged("AreaVisibility");
            }
        }

        /// <summary>
        /// Wallplateが非表示のとき
        /// </summary>
        public Visibility WellPlateVisibility
        {
            get { return this.wellPlateVisibility; }
            set
            {
                this.wellPlateVisibility = value;
                RaisePropertyChanged("WellPlateVisibility");
            }
        }

        /// <summary>
        /// wellplateの行列番号のvisibility
        /// </summary>
        public Visibility WellRowColVisibility
        {
            get { return this.wellRowColVisibility; }
            set
            {
                this.wellRowColVisibility = value;
                RaisePropertyChanged("WellRowColVisibility");
            }
        }

        public Visibility WellPlateViewerVisibility
        {
            get { return this.wellPlateViewerVisibility; }
            set
            {
                this.wellPlateViewerVisibility = System.Windows.Visibility.Collapsed;
                RaisePropertyChanged("WellPlateViewerVisibility");
            }
        }


        public Visibility PastMapViewerVisibility
        {
            get { return this.pastMapViewerVisibility; }
            set
            {
                this.pastMapViewerVisibility = value;
                RaisePropertyChanged("PastMapViewerVisibility");
            }
        }

        /// <summary>
        /// areaのwellplateを非表示にする
        /// </summary>
        public Visibility AreaViewerVisibility
        {
            get { return this.areaViewerVisibility; }
            set
            {
                this.areaViewerVisibility = value;
                RaisePropertyChanged("AreaViewerVisibility");
            }
        }

        /// <summary>
        /// 解析を実行する測定のときだけROI設定コントロールを表示する
        ///1729append
        /// </summary>
        public System.Windows.Visibility RegionSettingControlVisibility
        {
            get
            {
                // Visible only when the measurement has an analysis protocol with DoAnalyze set;
                // the value is computed on every read.
                Measurement tmpMeasurement = this.Measurement;
                if (tmpMeasurement != null && tmpMeasurement.Protocol.Analysis.AnalysisProtocol != null && tmpMeasurement.Protocol.Analysis.AnalysisProtocol.DoAnalyze)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// 画像の解析結果を表示
        /// </summary>
        public Boolean IsAnalysisEnabled
        {
            get
            {
                return this.isAnalysisEnabled;
            }
            set
            {
                this.isAnalysisEnabled = value;
                RaisePropertyChanged("IsAnalysisEnabled");
            }
        }

        public Boolean ShowImageViewerRegion
        {
            get
            {
                // Comes straight from the deploy setting, so it only changes if that setting
                // changes.
                return MainViewModel.Current.SystemSetting.DeploySetting.OnTheFlyEnabled;
            }
        }

        /// <summary>
        /// 測定レポート情報を管理するために使うPageSampleInfoクラスを束ねたクラス
        /// </summary>
        public Measurement Measurement 
        {
            get { return this.measurement; }
            set 
            {
                // Handlers are removed from the old measurement before the swap and added to the
                // new one afterwards, so this viewer receives analysis events only from the
                // current measurement. Reassigning the same instance nets to a single
                // subscription.
                if (this.measurement != null)
                {
                    this.measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent -= Analysis_UpdateObjectDetectSettingListEvent;
                    this.measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent -= Analysis_UpdateObjectLinkSettingEvent;
                    this.measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent -= Analysis_UpdateExcuteAnalysisFlagEvent;
                    this.measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent -= Analysis_UpdateAnalysisSequenceSettingEvent;
                }
                this.measurement = value;
                // The area, well plate and thumbnail viewers get the measurement before
                // UpdateMeasurementSetting and the report update run.
                this.AreaViewerViewModel.Measurement = value;
                this.WellPlateViewerViewModel.Measurement = value;
                this.ThumbnailViewerViewModel.Measurement = value;

                //appendThumnail:撮影開始ボタンを押した時には表示させているので
                //ここに記述
                UpdateMeasurementSetting();

                var reportFolder = (this.Measurement != null && this.Measurement.RecordingItems != null)
                    ? this.Measurement.RecordingItems.ReportFolder
                    : null;
                UpdateReportPropertry(reportFolder);

                if (this.measurement != null)
                {
                    this.measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent += Analysis_UpdateObjectDetectSettingListEvent;
                    this.measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent += Analysis_UpdateObjectLinkSettingEvent;
                    this.measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent += Analysis_UpdateExcuteAnalysisFlagEvent;
                    this.measurement.Protocol.Analysis.UpdateAnalysisSequenceSettingEvent += Analysis_UpdateAnalysisSequenceSettingEvent;
                }

                // The Z-type availability flags depend on the measurement, so they are re-raised
                // before UpdateViewZImageType re-picks an allowed type; SettedMeasurement runs
                // last, once all of this is done.
                this.RaisePropertyChanged("Measurement");
                this.RaisePropertyChanged("HasMeasurementData");
                this.RaisePropertyChanged(nameof(this.IsEnableSlice));
                this.RaisePropertyChanged(nameof(this.IsEnableMIP));
                this.RaisePropertyChanged(nameof(this.IsEnableSum));

                this.UpdateViewZImageType();

                this.SettedMeasurement();
            }
        }

        public Boolean HasMeasurementData 
        { 
            get
            {
                // True only while a measurement is assigned; the Measurement setter raises its
                // change.
                return this.measurement != null;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return this.measurementContextViewModel;
            }
            set
            {
                if (this.measurementContextViewModel != null)
                {
                    // The old context's subscription is removed whatever the mode. An unsubscribe
                    // that was never added has no effect, so switching from a non-preview setup is
                    // harmless.
                    this.measurementContextViewModel.SampleContainerSelected -= measurementContextViewModel_SampleContainerSelected;
                }
                this.measurementContextViewModel = value;
                // The wiring is chosen from ViewerMode at the moment this is set, so set
                // ViewerMode first. In Preview mode only this viewer listens for
                // SampleContainerSelected and the child viewers get null. In every other mode the
                // children share the context and this viewer does not subscribe. Changing
                // ViewerMode later does not redo this wiring, and in Preview mode a null
                // value throws on the subscription.
                if (this.viewerMode == ViewerMode.Preview)
                {
                    this.measurementContextViewModel.SampleContainerSelected += measurementContextViewModel_SampleContainerSelected;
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
        #endregion

    }
}
