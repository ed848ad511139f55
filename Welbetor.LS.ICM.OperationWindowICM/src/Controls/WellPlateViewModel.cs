/*
 * Builds a grid of well buttons and row and column index labels for a sample container, and keeps
 * each button's enabled, ignored, analysis and sub-item state in step with the wells of the
 * measurement setting. InitializeControl lays the buttons out from the container and attachment,
 * in row-major order matching the Wells list, with sizes chosen by well count;
 * WellPlateControlIntialize then picks the selected well and the current button. Later calls
 * (objective lens change, same-setting toggle, drag selection, area events, setting reloads, live
 * image updates) re-read the wells and the global MainViewModel.Current restriction model and
 * update the buttons in place. The current well itself is held by MeasurementViewModel, so that
 * property must be assigned before most methods run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Derives from the MvvmLight ViewModelBase so RaisePropertyChanged notifies bound views; many
    /// setters here raise nothing, and InitializeControl announces the collection and canvas sizes
    /// itself at its end.
    /// </summary>
    public class WellPlateViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        protected bool canDragg = false;

        /// <summary>
        /// well plate mode
        /// </summary>
        public virtual WellPlateMode WellPlateMode { get; set; }
        /// <summary>
        /// CanDraggなど
        /// </summary>
        public virtual bool CanDragg
        {
            get
            {
                return canDragg;
            }
            set
            {
                canDragg = value;
                this.RaisePropertyChanged("CanDragg");
            }
        }
        /// <summary>
        /// Row基数
        /// </summary>
        private int _rowCount = 0;
        /// <summary>
        /// Row基数
        /// </summary>
        public int RowCount
        {
            get { return _rowCount; }
            // RowCount and ColumnCount are set by WellPlateControlIntialize and read by
            // GetPlateCenter; InitializeControl works from its own local counts and does not
            // update them.
            set { _rowCount = value; this.RaisePropertyChanged("RowCount"); }
        }
        /// <summary>
        /// Column基数
        /// </summary>
        private int _columnCount = 0;
        /// <summary>
        /// Column基数
        /// </summary>
        public int ColumnCount
        {
            get { return _columnCount; }
            set { _columnCount = value; this.RaisePropertyChanged("ColumnCount"); }
        }
        /// <summary>
        /// 映像ウェルプレート情報
        /// </summary>
        private IWellHandling _wellPlate;
        /// <summary>
        /// 映像ウェルプレート情報
        /// </summary>
        public IWellHandling WellPlate
        {
            get { return _wellPlate; }
            // Assigned only in the multi-well branch of WellPlateControlIntialize, from the sample
            // container cast to IWellHandling.
            set { _wellPlate = value; this.RaisePropertyChanged("WellPlate"); }
        }
        /// <summary>
        /// 測定設定情報
        /// </summary>
        protected MeasurementViewModel _measurementViewModel = null;
        /// <summary>
        /// 測定設定情報
        /// </summary>
        public virtual MeasurementViewModel MeasurementViewModel {
            get { return _measurementViewModel; }
            set
            {
                // The reload subscription moves from the old instance to the new one, so a
                // replaced view model stops calling back here; assigning the same instance again
                // unsubscribes and resubscribes it, so the handler still runs once per reload.
                if (_measurementViewModel != null)
                {
                    _measurementViewModel.MeasurementSettingReloaded -= _measurementViewModel_MeasurementSettingReloaded;
                }
                _measurementViewModel = value;
                if (_measurementViewModel != null)
                {
                    _measurementViewModel.MeasurementSettingReloaded += _measurementViewModel_MeasurementSettingReloaded;
                }
            }
        }
        /// <summary>
        /// 現在のウェル
        /// </summary>
        public virtual Well CurrentWell {
            get {
                // Null when no MeasurementViewModel has been assigned.
                return MeasurementViewModel?.CurrentWell;
            }
        }
        /// <summary>
        /// 現在のウェル
        /// </summary>
        public WellBtnViewModel CurrentWellBtnViewModel
        {
            get { return MeasurementViewModel?.CurrentWellViewModel; }
            set {
                // With no MeasurementViewModel the assignment is dropped silently; no change
                // notification is raised from this class in either case.
                if (MeasurementViewModel != null)
                {
                    MeasurementViewModel.CurrentWellViewModel = value;
                }
            }
        }
        /// <summary>
        /// 選択中のSubitemの設定
        /// </summary>
        public SubItemViewModel SlectedSubItemViewModel { get; set; }

        /// <summary>
        /// 映像情報保持
        /// </summary>
        protected MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// 映像情報保持
        /// </summary>
        public virtual MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }
            set
            {
                // The live image subscription exists only in ControlPannel or PreAF mode, and the
                // mode is tested both when detaching and when attaching, so WellPlateMode must be
                // set before this property is assigned; changing the mode while a context is
                // attached leaves the subscription as it was.
                if (measurementContextViewModel != null && (WellPlateMode == WellPlateMode.ControlPannel || WellPlateMode == WellPlateMode.PreAF))
                {
                    measurementContextViewModel.MeasurementPrevirewData.LiveImageUpdated -= MeasurementPrevirewData_LiveImageUpdated;
                }
                measurementContextViewModel = value;
                if (measurementContextViewModel != null && (WellPlateMode == WellPlateMode.ControlPannel || WellPlateMode == WellPlateMode.PreAF))
                {
                    measurementContextViewModel.MeasurementPrevirewData.LiveImageUpdated += MeasurementPrevirewData_LiveImageUpdated;
                }
            }
        }

        /// <summary>
        /// 測定設定情報
        /// </summary>
        protected ImagingProtocol _measuremtneSetting;
        /// <summary>
        /// 測定設定情報
        /// </summary>
        public virtual ImagingProtocol MeasurementSetting
        {
            get {
                // While the global protocol status is Unready and the plate is not in PreAF mode,
                // the getter bypasses the stored field and returns the protocol reached through
                // MeasurementViewModel, which must then be non-null; in every other state it
                // returns what the setter stored.
                if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Unready
                    && WellPlateMode != WellPlateMode.PreAF)
                {
                    return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
                }
                return _measuremtneSetting; 
            }
            // Only stores the field; the stored value is not returned while the Unready branch of
            // the getter applies.
            set { _measuremtneSetting = value; }
        }
        /// <summary>
        /// ウェル情報
        /// </summary>
        public virtual Wells Wells
        {
            // Proxies MeasurementSetting, so it follows the same Unready switch; null when there
            // is no setting, and the setter is ignored in that case.
            get { return MeasurementSetting?.Wells; }
            set {
                if (MeasurementSetting != null)
                {
                    MeasurementSetting.Wells = value;
                }
            }
        }
        /// <summary>
        /// 描画用キャンバス幅
        /// </summary>
        public double CanvasWidth { get; set; }
        /// <summary>
        /// 描画用キャンバスの高さ
        /// </summary>
        public double CanvasHeight { get; set; }
        /// <summary>
        /// ウェルボタンの幅
        /// </summary>
        public double ButtonWidth { get; set; }
        /// <summary>
        /// ウェルボタンの高さ
        /// </summary>
        public double ButtonHeight { get; set; }
        /// <summary>
        /// ウェルインデックスの幅
        /// </summary>
        public double IndexWidth { get; set; }
        /// <summary>
        /// ウェルインデックスの高さ
        /// </summary>
        public double IndexHeight { get; set; }
        /// <summary>
        /// ウェルボタン描画ベースオフセット
        /// </summary>
        public double Offset { get; set; }
        /// <summary>
        /// ウェルボタン列毎の描画オフセット
        /// </summary>
        public double OffsetContainerSite { get; set; }
        /// <summary>
        /// フォントサイズ
        /// </summary>
        public int FontSize { get; set; }

        /// <summary>
        /// ウェルボタン
        /// </summary>
        private ObservableCollection<WellBtnViewModel> wellBtnViewModels = new ObservableCollection<WellBtnViewModel>();
        /// <summary>
        /// ウェルボタン
        /// </summary>
        public ObservableCollection<WellBtnViewModel> WellBtnViewModels
        {
            get
            {
                return wellBtnViewModels;
            }
            // Replacing the collection raises no change notification; the class itself only clears
            // and refills the existing instance.
            set
            {
                wellBtnViewModels = value;
            }
        }


        /// <summary>
        /// ウェルインデックス
        /// </summary>
        private ObservableCollection<WellTableWellIndexViewModel> wellTableWellIndexViewModels = new ObservableCollection<WellTableWellIndexViewModel>();
        /// <summary>
        /// ウェルインデックス
        /// </summary>
        public ObservableCollection<WellTableWellIndexViewModel> WellTableWellIndexViewModels
        {
            get
            {
                return wellTableWellIndexViewModels;
            }
            set
            {
                wellTableWellIndexViewModels = value;
            }
        }

        /// <summary>
        /// カレントの観察範囲（ウェル）が変更した際のコマンド
        /// </summary>
        private DelegateCommand<int> _currentWellChangedCommand;
        /// <summary>
        /// カレントの観察範囲（ウェル）が変更した際のコマンド
        /// </summary>
        public ICommand CurrentWellChangedCommand
        {
            get
            {
                // Created once on first access; its can-execute test always returns true, so every
                // button click reaches CurrentWellChangedExcute with the button's
                // CommandParameter.
                if (_currentWellChangedCommand == null)
                {
                    _currentWellChangedCommand = new DelegateCommand<int>(CurrentWellChangedExcute, CurrentWellChangedCanExcute);
                }
                return _currentWellChangedCommand;
            }
        }

        public Func<WellBtnViewModel, bool> ChangeAnalysisFlagFunc = (WellBtnViewModel item) =>
        {
            return true;
        };

        /// <summary>
        /// 設定変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            // Pairs each reloaded well with the button that has the same Number; a button whose
            // number matches no well keeps its previous Well and flags. For each pair the well is
            // rebound, the enabled flag copied, analysis flags cleared, the ignore flag recomputed
            // and a sub-item attached when the setting maps one to the well.
            var list = from well in MeasurementSetting.Wells
                       from bLVM in WellBtnViewModels
                       where (well.Number == bLVM.Number)
                       select new { well = well, bLVM = bLVM };

            foreach (var item in list)
            {
                WellBtnViewModel WellBtnVM = item.bLVM;
                Well well = item.well;
                WellBtnVM.Well = well;

                // Here the enabled flag is taken straight from the well, whereas
                // ObjectiveLensChanged and UsesSameSettingChanged derive it from whether the well
                // has areas.
                WellBtnVM.IsEnabled = well.IsEnabled;
               

                // Every reload clears the analysis marks, so analysis selections made in Viewer
                // mode do not survive it.
                WellBtnVM.IsAnalysis = false;
                WellBtnVM.CanChangedAnalysis = false;
                // The same-setting rule is applied here whatever UsesSameSettingParWell is;
                // ObjectiveLensChanged and UsesSameSettingChanged choose between this rule and
                // IsNeededIgnore.
                if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnoreUseSameSetting(WellBtnVM.Well))
                {
                    WellBtnVM.IsIgnored = true;
                }
                else
                {
                    WellBtnVM.IsIgnored = false;
                }

                // A well with no sub-item keeps whatever SubItemViewModel its button already had.
                MeasurementSettingSubItem subItem = MeasurementSetting.GetSubItemByWell(well);
                if (subItem != null)
                {
                    SubItemViewModel svm = new SubItemViewModel();
                    svm.Source = subItem;
                    // The button is located by the well's ArrayIndex rather than through the
                    // matched pair, which relies on buttons being stored in ArrayIndex order as
                    // InitializeControl builds them.
                    WellBtnViewModels[well.ArrayIndex].SubItemViewModel = svm;
                }
            }
        }

        /// <summary>
        /// ウェルプレートを作成し再初期化
        /// </summary>
        public void WellPlateControlIntialize(SampleContainer sampleContainer, AttachmentProvider attachment, bool isPreAF = false)
        {
            // A null container leaves the existing buttons and labels untouched.
            if (sampleContainer == null)
            {
                return;
            }
            // Wells is read before the rebuild, so MeasurementSetting must already exist in PreAF
            // mode. Example: a setting holding 96 wells and a container reporting 24 makes the
            // method return with the old buttons kept.
            if (isPreAF)
            {
                // プレAF画面でウェルプレートが変更になり、前回までの設定とウェル数が異なる可能性があるので、念のため初期化がいる
                if (Wells.Count != attachment.GetWellsCount(sampleContainer))
                {
                    return;
                }
            }
            // Rebuilds the grid with CurrentWellChangedCommand as each button's command, so clicks
            // route to CurrentWellChangedExcute; the mode is PreAF or ControlPannel according to
            // isPreAF.
            MakeControl_SelectMeasuremetnWell_SampleContainerSelected(sampleContainer, CurrentWellChangedCommand, isPreAF ? WellPlateMode.PreAF : WellPlateMode.ControlPannel, attachment);

            // Stops after the rebuild when there is no attachment, no setting or no wells, leaving
            // the buttons built but no current well chosen.
            if (sampleContainer == null || attachment == null || attachment.Attachment == null || MeasurementSetting == null || MeasurementSetting.Wells.Count == 0)
            {
                return;
            }
            // A single well becomes the selected well, receives the common items from SameSetting,
            // has its button forced enabled, and is drawn as a 1×1 grid.
            if (MeasurementSetting.Wells.Count == 1)
            {
                MeasurementSetting.SelectedWell = Wells[0];
                Wells[0].CopyCommonItem(MeasurementSetting.Wells.SameSetting);
                WellBtnViewModels[0].IsEnabled = true;
                ColumnCount = 1;
                RowCount = 1;
            }
            else if (MeasurementSetting.Wells.Count == 3)
            {
                // Three wells are laid out as one row of three columns; unlike the single-well
                // case no button is forced enabled.
                MeasurementSetting.SelectedWell = Wells[0];
                Wells[0].CopyCommonItem(MeasurementSetting.Wells.SameSetting);
                this.ColumnCount = 3;
                this.RowCount = 1;
            }
            else
            {
                // 28wellのみ無視ウェルがある(同じ設定を使わない時)が-1,-1のデフォルト設定が発生する
                // 無視ウェル設定は測定実行までは一意に決められないため、こちらで決める。
                // この機能があるから、保存ファイルからウェルを再構築してしているわけではない。
                var v = from well in Wells
                        where !well.IsIgnore
                        select well;
                // WellHandlingはの_SubgPlateではないので、測定設定ウィンドウを開くだけでは無視はされない。
                // その設定を保存するか否かは別ではある。
                MeasurementSetting.SelectedWell = v.First();

                // v is evaluated again at each First(), so it yields the same well as SelectedWell
                // as long as IsIgnore has not changed in between; First() throws if every well is
                // ignored.
                if (MeasurementSetting.Wells.SameSetting != null)
                {
                    v.First().CopyCommonItem(MeasurementSetting.Wells.SameSetting);
                }

                // For plates the grid dimensions come from the container's own column and row
                // counts rather than from the attachment.
                this.WellPlate = sampleContainer as IWellHandling;
                this.ColumnCount = WellPlate.ColumnCount;
                this.RowCount = WellPlate.RowCount;
            }
            // The first button not marked ignored becomes current and is flagged as selected;
            // First() throws if every button is ignored.
            IEnumerable<WellBtnViewModel> vm = from lb in WellBtnViewModels
                                               where !lb.IsIgnored
                                               select lb;

            CurrentWellBtnViewModel = vm.First<WellBtnViewModel>();
            CurrentWellBtnViewModel.IsCurrentSelected = true;

            MeasurementViewModel.UpdateCurrentWell();
        }

        /// <summary>
        /// Runs only in ControlPannel or PreAF mode, per the subscription rule. It reacts in manual
        /// search with multi-well map mode or in either auto-search recording mode, and switches
        /// the current well when the footprint cursor's row or column differs from the current
        /// well's.
        /// </summary>
        private void MeasurementPrevirewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {                      
            if ((MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.ManualSearch && MeasurementContextViewModel.IsMultiWellMapMode)
                || (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Auto1SearchManual2 || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Auto1SearchAuto2))
            {
                if (e.FootPrintCursor.Row != CurrentWell.Row || e.FootPrintCursor.Col != CurrentWell.Column)
                {
                    // Finds the well under the cursor by row and column; First() below throws if
                    // no well has that position.
                    var well = (from w in Wells
                                where w.Row == e.FootPrintCursor.Row && w.Column == e.FootPrintCursor.Col
                                select w).ToList();

                    // True only in the auto-search modes while the protocol is being edited;
                    // otherwise false, and because false rather than null is passed, the suspend
                    // flag is forced off for the duration of the switch.
                    bool noScan = (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Auto1SearchManual2 || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Auto1SearchAuto2)
                        && (MeasurementContextViewModel.ProtocolOperationMode.Status == EProtocolOperationMode.Edit);

                    CurrentWellChangedExcute(well.First().Number, noScan);
                }
            }
        }
        /// <summary>
        /// サンプルコンテナの中心ウェルを探索する
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        public Well GetPlateCenter(SampleContainer container)
        {
            // Rounds half the count to an int: 8 rows give (int)4.5 = 4, 7 rows give (int)4.0 = 4,
            // 12 columns give 6, so a 96-well 8×12 plate returns the well at row 4, column 6. With
            // counts still 0 both centres are 0.
            var centerRow = (int)(RowCount / 2d + 0.5);
            var centerCol = (int)(ColumnCount / 2d + 0.5);
            // A two-row cover glass chamber would get row 1 from the formula (2/2 + 0.5 = 1.5 → 1)
            // and uses row 2 instead.
            if (container is CoverGlassChamber && RowCount == 2)
            {
                centerRow = 2;
            }
            // SingleOrDefault returns null when no well sits at the centre and throws if more than
            // one does.
            return Wells.SingleOrDefault(w => w.Column == centerCol && w.Row == centerRow);
        }

        /// <summary>
        /// 対物レンズを変更する。
        /// </summary>
        public void ObjectiveLensChanged()
        {
            // In same-setting mode ignored buttons are decided by IsNeededIgnoreUseSameSetting and
            // disabled with analysis cleared, while non-ignored buttons keep their enabled state.
            // In per-well mode IsNeededIgnore decides, and a non-ignored button is enabled only
            // when its well has at least one area.
            if (MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                foreach (var bLVM in WellBtnViewModels)
                {
                    if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnoreUseSameSetting(bLVM.Well))
                    {
                        bLVM.IsIgnored = true;
                        bLVM.IsEnabled = false;

                        bLVM.IsAnalysis = false;
                        bLVM.CanChangedAnalysis = false;
                    }
                    else
                    {
                        bLVM.IsIgnored = false;
                    }
                }
            }
            else
            {
                foreach (var bLVM in WellBtnViewModels)
                {
                    if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnore(bLVM.Well))
                    {
                        bLVM.IsIgnored = true;
                        bLVM.IsEnabled = false;

                        bLVM.IsAnalysis = false;
                        bLVM.CanChangedAnalysis = false;
                    }
                    else if (this.Wells[bLVM.CommandParameter - 1].Areas.Count > 0)
                    {
                        bLVM.IsIgnored = false;
                        bLVM.IsEnabled = true;
                    }
                    else
                    {
                        bLVM.IsIgnored = false;
                        bLVM.IsEnabled = false;
                    }
                }
            }

            // If the current button has just become ignored, the selection moves to the first
            // non-ignored button.
            if (CurrentWellBtnViewModel != null && CurrentWellBtnViewModel.IsIgnored)
            {
                SelectFirstEnabledWell();
            }

            // Asks the recording, pre-recording and cell search commands to re-evaluate their
            // availability, since enabled and ignored wells may have changed.
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();//撮像モード も反応させる
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();//AF
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();//SLモード CanExecuteChangedCommand
        }
        /// <summary>
        /// 全ウェルを同じ設定を使う/使わないに変更時のデータ更新
        /// 無視ウェルリストの更新。
        /// これの並びにより、使用ウェルFlgが変更、ウェルボタンのIsEnableに値が再入力される。
        /// </summary>
        internal void UsesSameSettingChanged()
        {
            // Same ignore rules as ObjectiveLensChanged, but analysis flags are left alone, and in
            // per-well mode every button is first reset to disabled and not ignored before being
            // re-derived from the restriction model and its well's areas.
            if (MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                foreach (var bLVM in WellBtnViewModels)
                {
                    if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnoreUseSameSetting(bLVM.Well))
                    {
                        bLVM.IsIgnored = true;
                        bLVM.IsEnabled = false;
                    }
                    else
                    {
                        bLVM.IsIgnored = false;
                    }
                }
            }
            else
            {
                foreach (var bLVM in WellBtnViewModels)
                {
                    bLVM.IsEnabled = false;
                    bLVM.IsIgnored = false;

                    if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnore(bLVM.Well))
                    {
                        bLVM.IsIgnored = true;
                    }
                    else if (this.Wells[bLVM.CommandParameter - 1].Areas.Count > 0)
                    {
                        bLVM.IsEnabled = true;
                    }
                }
            }
            //現状の使用ウェルリストに無視ウェルがある場合は、使用しないように再設定する。
            if (CurrentWellBtnViewModel != null && CurrentWellBtnViewModel.IsIgnored)
            {
                // SelectFirstEnabledWell calls UpdateCurrentWell itself, hence the early return;
                // otherwise it is called once below.
                SelectFirstEnabledWell();
                return;
            }

            MeasurementViewModel.UpdateCurrentWell();
        }

        /// <summary>
        /// Clears only IsEnabled; ignore flags, analysis marks and sub-items stay, and no command
        /// availability is refreshed.
        /// </summary>
        public void ResetIsEnableOfWells()
        {
            foreach (var bLVM in WellBtnViewModels)
            {
                bLVM.IsEnabled = false;
            }
        }

        public void SelectFirstEnabledWell()
        {
            // Picks the first button that is not ignored, whatever its IsEnabled value.
            var vm = from lb in WellBtnViewModels
                     where !lb.IsIgnored
                     select lb;

            // With every button ignored, neither the current well nor the measurement view model
            // is touched.
            if (vm.ToList().Count == 0)
            {//測定可能なウェルが無いように設定してしまったときは、とりあえず無視する。
                return;
            }
            // The current button is replaced only if one is already set; in that case
            // UpdateCurrentWell runs twice, otherwise once.
            if (CurrentWellBtnViewModel != null)
            {
                CurrentWellBtnViewModel = vm.First<WellBtnViewModel>();
                CurrentWellBtnViewModel.IsCurrentSelected = true;

                this.CurrentWellBtnViewModel = CurrentWellBtnViewModel;

                MeasurementViewModel.UpdateCurrentWell();
            }
            MeasurementViewModel.UpdateCurrentWell();
        }

        /// <summary>
        /// Always true, so the well command can always execute.
        /// </summary>
        public bool CurrentWellChangedCanExcute(int paramter)
        {
            return true;
        }

        public void CurrentWellChangedExcute(int paramter)
        {
            // Null leaves the measurement view model's suspend flag as it is.
            CurrentWellChangedExcute(paramter, null);
        }
        /// <summary>
        /// カレントの観察範囲（ウェル）が変更した際のコマンド
        /// </summary>
        /// <param name="paramter"></param>
        public void CurrentWellChangedExcute(int paramter, bool? suspendCurrentWellChangeEvent)
        {
            // The suspend flag is saved, overridden only when an explicit value is given, and
            // restored at the end, so the override affects only this switch.
            bool orgSuspendValue = MeasurementViewModel.suspendCurrentWellChangedEvent;

            //自動探索などで舞台移動したときは、イベントが発生する必要がない場合がある。

            if (suspendCurrentWellChangeEvent != null)
            {
                 MeasurementViewModel.suspendCurrentWellChangedEvent = (bool)suspendCurrentWellChangeEvent;
            }

            // 前回値クリア
            MeasurementViewModel.NonSelectedCurrentArea();
            // paramter is the 1-based well number: 3 reads Wells[2] and WellBtnViewModels[2], so
            // both lists must share the same order.
            if (!Wells[paramter - 1].IsIgnore)
            {
                CurrentWellBtnViewModel = WellBtnViewModels[paramter - 1];
                //current wellは測定中に変更されるため、WellChanged(Wellに引数は無い)は、WellVMでの変更があった場合のみに送り、
                //CurrentWellChangで変更したときは送らない。
            }
            if (suspendCurrentWellChangeEvent != null)
            {
                MeasurementViewModel.suspendCurrentWellChangedEvent = orgSuspendValue;
            }
        }
        /// <summary>
        /// ウェルのIsEnableを更新する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void RecSetViewModel_CurrentAreaFieldChanged(object sender, EventArgs e)
        {
            // Only in per-well mode: the current well's button is enabled when its first area has
            // at least one field, and disabled when it has no areas or an empty first area.
            // Requires a current well; nothing changes in same-setting mode.
            if (!MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                if (CurrentWell.Areas.Count > 0 //currentなので、0になるのはrecordset編集中
                    && CurrentWell.Areas.First().Fields.Count > 0)
                {
                    WellBtnViewModels[CurrentWell.ArrayIndex].IsEnabled = true;
                }
                else
                {
                    WellBtnViewModels[CurrentWell.ArrayIndex].IsEnabled = false;
                }
            }
        }
        /// <summary>
        /// ウェルのIsEnableを全クリアする
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void RecSetViewModel_AllWellAllAreaCleared(object sender, EventArgs e)
        {
            // In per-well mode, and only when there is one button per well, buttons whose wells
            // have no areas are disabled; no button is enabled here. The current area is cleared
            // in either mode.
            if (!MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                if (WellBtnViewModels.Count == MeasurementSetting.Wells.Count)
                {
                    foreach (var wbtn in WellBtnViewModels)
                    {
                        if (MeasurementSetting.Wells[wbtn.ArrayIndex].Areas.Count == 0)
                        {

                            wbtn.IsEnabled = false;
                        }
                    }
                }
            }
            MeasurementSetting.CurrentArea = null;
        }
        /// <summary>
        /// ウェルプレート再作成
        /// </summary>
        /// <param name="sampleContainer"></param>
        /// <param name="commnad"></param>
        public void MakeControl_SelectMeasuremetnWell_SampleContainerSelected(SampleContainer sampleContainer, ICommand commnad, WellPlateMode wellPlateMode, AttachmentProvider attachment)
        {
            // Passes straight through to the private InitializeControl with the given command and
            // mode.
            InitializeControl(sampleContainer, commnad, wellPlateMode, attachment);
        }

        /// <summary>
        /// 描画用コントロール初期化処理
        /// </summary>
        public virtual void InitializeControl(SampleContainer sampleContainer, AttachmentProvider attachment)
        {
            // Uses the plate's current WellPlateMode and no command, so buttons built this way
            // have nothing to run when clicked.
            InitializeControl(sampleContainer, null, WellPlateMode, attachment);
        }
        /// <summary>
        /// 描画用コントロール初期化処理
        /// </summary>
        private void InitializeControl(SampleContainer sampleContainer, ICommand commnad, WellPlateMode wellPlateMode, AttachmentProvider attachment)
        {
            // Clearing first means an early return leaves empty collections; attachment itself
            // must be non-null because its Attachment is read.
            ResetData();
            if (sampleContainer == null || attachment.Attachment == null)
            {
                return;
            }
            // サンプルコンテナのウェルの数を取得する
            int wellsCount 
                = attachment.GetWellsCount(sampleContainer);
            // Item1 is the column count and Item2 the row count.
            var colRow = attachment.GetColRowCount(sampleContainer);
            int colCount = colRow.Item1;
            int rowCount = colRow.Item2;
            ShapeType shapeType = ShapeType.Round;
            int displayCols;
            int displayRows;
            int holderColCount;
            // Default layout, kept for containers with 24 wells or fewer: 30-unit buttons and
            // labels, a 15-unit margin, 5 units between holders and font size 12.
            Offset = 15;
            OffsetContainerSite = 5;
            ButtonWidth = 30;
            ButtonHeight = 30;
            IndexWidth = 30;
            IndexHeight = 30;
            FontSize = 12;
            // Plates with a nonzero well count size their buttons by count. Above 384 wells
            // buttons shrink to 7, labels to 14, font to 8, and only half the columns and rows get
            // labels; above 96 buttons are 14; above 24 they are 24. Example: 384 wells falls in
            // the 14-unit band; 1536 wells on 48×32 labels 24 columns and 16 rows.
            if (sampleContainer is IWellHandling
                && (sampleContainer as IWellHandling).WellCount != 0 )
            {
                IWellHandling well_plate = sampleContainer as IWellHandling;
                shapeType = well_plate.WellShape;
                displayCols = colCount;
                displayRows = rowCount;
                holderColCount = well_plate.ColumnCount;
                if (wellsCount > 384)
                {
                    ButtonWidth = 7;
                    ButtonHeight = 7;
                    IndexWidth = 14;
                    IndexHeight = 14;
                    displayCols = colCount / 2;
                    displayRows = rowCount / 2;
                    FontSize = 8;
                }
                else if (wellsCount > 96)
                {
                    ButtonWidth = 14;
                    ButtonHeight = 14;
                    IndexWidth = 14;
                    IndexHeight = 14;
                    FontSize = 10;
                }
                else if (wellsCount > 24)
                {
                    ButtonWidth = 24;
                    ButtonHeight = 24;
                    IndexWidth = 24;
                    IndexHeight = 24;
                    FontSize = 10;
                }
            }
            else
            {
                // Other containers are drawn as one row with one column per well; holderColCount
                // equal to colCount means no holder gap is added, and the shape becomes
                // rectangular only when the first holder info says so.
                rowCount = 1;
                colCount = wellsCount;
                displayCols = colCount;
                displayRows = rowCount;
                holderColCount = colCount;

                // サンプルタイプの取得
                if(attachment.HolderInfoList[0].Shape == ShapeEnum.Rectangle)
                {
                    shapeType = ShapeType.Rectangle;
                }
            }
            // 行列数を求める
            int count = 0;
            // Buttons are built row by row and count - 1 indexes Wells, so Wells must hold at
            // least rowCount × colCount entries in row-major order; button index then equals well
            // index, which the ArrayIndex lookups elsewhere depend on. Row and Col are 1-based.
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                for (int colIndex = 0; colIndex < colCount; colIndex++)
                {
                    count++;
                    WellBtnViewModel _bLVM = new WellBtnViewModel();
                    _bLVM.WellPlateMode = wellPlateMode;
                    _bLVM.WellCommand = commnad;
                    _bLVM.CommandParameter = Wells[count - 1].Number;
                    _bLVM.Row = rowIndex + 1;
                    _bLVM.Col = colIndex + 1;
                    // Columns are grouped into holders, each later group shifted by
                    // OffsetContainerSite. Example: holderColCount 4 and colIndex 9 give holder 2,
                    // so X = 9 × 30 + 15 + 5 × 2 = 295 with default sizes.
                    int currnetHolderIndex = colIndex / holderColCount;
                    _bLVM.X = colIndex * ButtonWidth + Offset + OffsetContainerSite * currnetHolderIndex;
                    _bLVM.Y = rowIndex * ButtonHeight + Offset;
                    _bLVM.Width = ButtonWidth;
                    _bLVM.Height = ButtonHeight;
                    _bLVM.Shape = shapeType;
                    _bLVM.Well = this.Wells[count - 1];
                    _bLVM.CanChangedAnalysis = false;
                    WellBtnViewModels.Add(_bLVM);
                }
            }
            // Columns covered by each label: 48 columns with 24 labels gives 2, so labels read 1,
            // 3, 5 and so on; otherwise it is 1 and every column is labelled.
            int indexCount = colCount / displayCols;
            WellTableWellIndexViewModels.Clear();
            for (int colIndexCount = 0; colIndexCount < displayCols; colIndexCount++)
            {
                WellTableWellIndexViewModel vm = new WellTableWellIndexViewModel();
                vm.Width = IndexWidth;
                // Integer division puts each label in the holder of the column it names. Example:
                // step 1, holderColCount 4 and label 9 give 9 / 4 = 2, the same gap as the buttons
                // in that column.
                int temp = colIndexCount * indexCount / holderColCount;//余りはいるので見やすいように
                vm.Height = Offset;
                vm.CanvasLeft = IndexWidth * colIndexCount + Offset + OffsetContainerSite * temp;
                vm.CanvasTop = 0;
                vm.Label = ((colIndexCount * indexCount) + 1).ToString();
                vm.FontSize = this.FontSize;
                WellTableWellIndexViewModels.Add(vm);
            }
            // Row labels use letters from GetColumnName; with a step of 2 they read A, C, E and so
            // on.
            int indexCount2 = rowCount / displayRows;
            for (int rowIndexCount = 0; rowIndexCount < displayRows; rowIndexCount++)
            {
                WellTableWellIndexViewModel vm = new WellTableWellIndexViewModel();
                vm.Width = Offset;
                vm.Height = IndexHeight;
                vm.CanvasLeft = 0;
                vm.CanvasTop = IndexHeight * rowIndexCount + Offset;
                vm.Label = GetColumnName(rowIndexCount * indexCount2);
                vm.FontSize = this.FontSize;
                WellTableWellIndexViewModels.Add(vm);
            }
            // Example: 12 columns of 30-unit buttons in a single holder give 360 + 16.5 + 1 × 5 =
            // 381.5; 8 rows give a height of 240 + 16.5 = 256.5. The holder term uses integer
            // division.
            CanvasWidth = ButtonWidth * colCount + Offset * 1.1 + (colCount / holderColCount) * OffsetContainerSite;//必要な描画領域サイズの幅を求める
            CanvasHeight = ButtonHeight * rowCount + Offset * 1.1;//必要な描画領域サイズを求める
            // The button, label and font sizes set above raise no notification of their own; only
            // these names are announced.
            this.RaisePropertyChanged("Visibility");
            this.RaisePropertyChanged("WellBtnViewModels");
            this.RaisePropertyChanged("CanvasWidth");
            this.RaisePropertyChanged("CanvasHeight");
        }

        /// <summary>
        /// 記号化処理
        /// </summary>
        /// <param name="index">0オリジンのやつ</param>
        /// <returns></returns>
        private string GetColumnName(int index)
        {
            // Bijective base-26 lettering of a 0-based index: 0 gives A, 25 gives Z, 26 gives AA,
            // 27 gives AB.
            string columnName = "";

            do
            {
                columnName = Convert.ToChar(index % 26 + 65).ToString() + columnName;
                // Subtracting 1 after dividing is what makes the second letter start at A.
                // Example: 26 gives A then index 0, which gives a leading A and ends at -1, so the
                // result is AA.
                index = index / 26 - 1;
            } while (index != -1);

            return columnName;
        }
        /// <summary>
        /// プレートデータのクリア
        /// </summary>
        public void ResetData()
        {
            // Clearing both collections raises reset notifications to bound views; every rebuild
            // goes through here.
            WellBtnViewModels.Clear();//これは何度も更新注意
            WellTableWellIndexViewModels.Clear();
        }

        public virtual void CloseViewerWindow()
        {
            // Clears only the buttons; the index labels remain.
            WellBtnViewModels.Clear();
        }

        /// <summary>
        /// ウェルセレクト(ドラッグで呼ばれる右クリックで呼ばれない)
        /// </summary>
        /// <param name="selection"></param>
        public void SelectWells(Rect selection)
        {
            // Selects by drag rectangle. In ControlPannel or PreAF mode intersecting buttons are
            // enabled only when the same setting is used for all wells; in per-well mode nothing
            // changes. In Viewer mode intersecting buttons are marked for analysis only if
            // CanChangedAnalysis is set.
            if (WellPlateMode == WellPlateMode.ControlPannel
                || WellPlateMode == WellPlateMode.PreAF)
            {
                if (MeasurementSetting.Wells.UsesSameSettingParWell)
                {
                    foreach (var vm in WellBtnViewModels)
                    {
                        Rect viewPort = new Rect(vm.X, vm.Y, vm.Width, vm.Height);
                        // Rect.Intersect returns Rect.Empty only when there is no overlap; a
                        // rectangle that just touches a button's edge yields a zero-size rectangle
                        // and still counts.
                        if (Rect.Intersect(selection, viewPort) != Rect.Empty)
                        {
                            vm.IsEnabled = true;
                        }
                    }
                }
            }
            else if (WellPlateMode == WellPlateMode.Viewer)
            {
                foreach (var vm in WellBtnViewModels)
                {
                    Rect viewPort = new Rect(vm.X, vm.Y, vm.Width, vm.Height);
                    if (vm.CanChangedAnalysis && Rect.Intersect(selection, viewPort) != Rect.Empty)
                    {
                        vm.IsAnalysis = true;
                    }
                }
            }
        }
        /// <summary>
        /// ウェルのコントロールを解除
        /// </summary>
        /// <param name="selection"></param>
        public void NonSelectWells(Rect selection)
        {
            // Mirror of SelectWells, except that in Viewer mode the analysis mark is cleared
            // without checking CanChangedAnalysis.
            if (WellPlateMode == WellPlateMode.ControlPannel 
                || WellPlateMode == WellPlateMode.PreAF)
            {
                if (MeasurementSetting.Wells.UsesSameSettingParWell)
                {
                    foreach (var vm in WellBtnViewModels)
                    {
                        Rect viewPort = new Rect(vm.X, vm.Y, vm.Width, vm.Height);
                        if (Rect.Intersect(selection, viewPort) != Rect.Empty)
                        {
                            vm.IsEnabled = false;
                        }
                    }
                }
            }
            else if (WellPlateMode == WellPlateMode.Viewer)
            {
                foreach (var vm in WellBtnViewModels)
                {
                    Rect viewPort = new Rect(vm.X, vm.Y, vm.Width, vm.Height);
                    if (Rect.Intersect(selection, viewPort) != Rect.Empty)
                    {
                        vm.IsAnalysis = false;
                    }
                }
            }
        }

        /// <summary>
        /// ウェル選択のリセット
        /// </summary>
        public void ResetIsEnabled()
        {
            // In per-well mode each button is enabled exactly when its well has areas; in
            // same-setting mode every button is disabled. Ignore flags are not consulted, and
            // every button loses its sub-item.
            foreach (var vm in WellBtnViewModels)
            {
                if (!MeasurementSetting.Wells.UsesSameSettingParWell &&
                    vm.Well.Areas.Count > 0)
                {
                    vm.IsEnabled = true;
                }
                else
                {
                    vm.IsEnabled = false;
                }
                vm.SubItemViewModel = null;
            }
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();//撮像モード CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();//AF
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();//SLモード CanExecuteChangedCommand
        }
        /// <summary>
        /// ウェル全選択
        /// </summary>
        public void AllSelectIsEnabled()
        {
            // Enables all buttons, including ignored ones, only in same-setting mode; in per-well
            // mode the enabled flags are left as they are. Sub-items are cleared in both modes.
            foreach (var vm in WellBtnViewModels)
            {
                if (MeasurementSetting.Wells.UsesSameSettingParWell)
                {
                    vm.IsEnabled = true;
                }
                vm.SubItemViewModel = null;
            }

            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();//撮像モード CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();//AF
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();//SLモード CanExecuteChangedCommand
        }
        /// <summary>
        /// 解析指定ウェル解除
        /// </summary>
        public void ResetIsAnalyze()
        {
            // Clears every analysis mark, then asks the two viewer analysis commands to
            // re-evaluate.
            foreach (var vm in WellBtnViewModels)
            {
                vm.IsAnalysis = false;
            }
            MainViewModel.Current.MainCommands.StartPreAnalysisCommand.RaiseCanExecuteChanged();//Viewer測定 CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartPastAnalysisCommand.RaiseCanExecuteChanged();//Viewer解析 CanExecuteChangedCommand
        }
        /// <summary>
        /// 解析指定ウェル全選択
        /// </summary>
        public void AllSelectIsAnalyze()
        {
            foreach (var vm in WellBtnViewModels)
            {
                // Copying CanChangedAnalysis both marks every eligible button and clears the mark
                // on the others.
                vm.IsAnalysis = vm.CanChangedAnalysis;
            }
            MainViewModel.Current.MainCommands.StartPreAnalysisCommand.RaiseCanExecuteChanged();//Viewer測定 CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartPastAnalysisCommand.RaiseCanExecuteChanged();//Viewer解析 CanExecuteChangedCommand
        }
        /// <summary>
        /// コントロールの状態更新リストを更新
        /// </summary>
        public virtual void RaiseCanExecute()
        {
            // Refreshes all six main commands, including map acquisition, which the other refresh
            // blocks here leave out.
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();//撮像モード CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();//AF
            MainViewModel.Current.MainCommands.StartMapAcquision.RaiseCanExecuteChanged();//MAP
            MainViewModel.Current.MainCommands.StartPreAnalysisCommand.RaiseCanExecuteChanged();//Viewer測定 CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartPastAnalysisCommand.RaiseCanExecuteChanged();//Viewer解析 CanExecuteChangedCommand
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();//SLモード CanExecuteChangedCommand
        }
        /// <summary>
        /// ウェル選択のリセット
        /// </summary>
        private void SetSubItem(WellBtnViewModel bLVM)
        {
            // The condition reduces to per-well mode or an enabled button. Then
            // SlectedSubItemViewModel, which must be non-null, is assigned, and its Source is
            // registered for the well, or the well's entry removed when Source is null; otherwise
            // the button's sub-item is cleared and the entry removed.
            if (MeasurementViewModel == null)
            {
                return;
            }
            if (
                !MeasurementSetting.Wells.UsesSameSettingParWell
                ||
                (bLVM.IsEnabled && MeasurementSetting.Wells.UsesSameSettingParWell)
                )
            {
                bLVM.SubItemViewModel = SlectedSubItemViewModel;

                if (SlectedSubItemViewModel.Source != null)
                {
                    MeasurementViewModel.AddWellSubItemDic(bLVM.Well, SlectedSubItemViewModel.Source);
                }
                else//pre-レコードのブロックを「なし」にする。がまだ使っている。
                {
                    MeasurementViewModel.RemoveWellSubItemDic(bLVM.Well);
                }
                
            }
            else
            {
                bLVM.SubItemViewModel = null;
                MeasurementViewModel.RemoveWellSubItemDic(bLVM.Well);
            }
        }
        /// <summary>
        /// 項目の削除を気が付いて対応してなかった
        /// </summary>
        /// <param name="deleteSubItem"></param>
        public void ReSettingSubItemByDeleteSubItemCommand(SubItemViewModel deleteSubItem, SubItemViewModel NormalSubItem)
        {
            // Compares by reference: every button holding the deleted sub-item gets NormalSubItem
            // and has its entry removed from the setting's WellSubItemDic directly, not through
            // MeasurementViewModel.
            foreach (var bLVM in WellBtnViewModels)
            {
                if (bLVM.SubItemViewModel == deleteSubItem)
                {
                    bLVM.SubItemViewModel = NormalSubItem;

                    MeasurementSetting.WellSubItemDic.Remove(bLVM.Well);
                }
            }
        }

        public void SetSpecialSettingPastViewer(ImagingProtocol mes)
        {
            // Nothing happens for a null protocol or one that does not split by sub-item;
            // otherwise each button whose well has a sub-item in that protocol gets a new wrapper,
            // and buttons without one keep their current sub-item.
            if (mes == null || mes.SubItemKeyMode == ESubItemKeyMode.DontSplit)
            {
                return;
            }
            foreach (var bLVM in wellBtnViewModels)
            {
                MeasurementSettingSubItem subItem = mes.GetSubItemByWell(bLVM.Well);
                if (subItem != null)
                {
                    SubItemViewModel svm = new SubItemViewModel();
                    svm.Source = subItem;
                    bLVM.SubItemViewModel = svm;
                }
            }
        }
    }
}
