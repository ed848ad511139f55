/*
 * Toggles maintenance mode and then works out again which analysis features the UI exposes. When a
 * deploy password is set and maintenance mode is being turned on, a password dialog guards the
 * switch. Leaving maintenance mode needs no password. SetAnalysisDeploySetting then combines the
 * deploy settings with the current mode into an analysis flag and a feature flag and pushes them
 * into the view models. Region and measurement-list items always take the new analysis flag. Only
 * after a successful switch are the tab, capture range, protocol, analysis mode, dock layout,
 * selected analyses and well information adjusted.
 */
using System;
using System.Linq;
using System.Windows;

using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class SwitchMaintenanceMenuVisibilityCommand
    {
        // Execute の有効判定
        public bool CanExecute()
        {
            // 計測中の場合は実行不可。
            return MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.HDD
                || MainViewModel.Current.MeasurementListViewModel.IsEnabledOnIdle;
        }

        // Execute
        public void Execute()
        {
            if (!CanExecute())
            {
                return;
            }

            // Starts as true, so the mode flips without a dialog when no password is configured or
            // when leaving maintenance mode.
            bool result = true;
            if (MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Password.Length > 0
                && MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode == false)
            {
                // PWダイアログにてキャンセル or OK のどちらでも次の処理へ
                PasswordDialog PasswordDialog = new PasswordDialog();
                PasswordDialog.Owner = Application.Current.MainWindow;
                // Whether the dialog is closed with OK or Cancel, the entered text is compared
                // with the configured password. Any mismatch blocks the switch and shows an
                // information message.
                if (PasswordDialog.ShowDialog().HasValue && MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Password != PasswordDialog.InputText)
                {
                    result = false;
                    MessageBox.Show(LocalizeResource.Properties.Resources.MSG_SwitchMAINT_InfomationMSG,
                        LocalizeResource.Properties.Resources.COMMON_MSG_Information,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                // Closes the dialog instance after ShowDialog has returned.
                PasswordDialog.Close();
            }

            // 有効・無効の切り替え
            if (result)
            {
                // The toggle happens before SetAnalysisDeploySetting, so the flags below are
                // computed from the new mode.
                MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode = !MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode;
            }

            // Both flags default to false. If SetAnalysisDeploySetting returns early because a
            // view model or the settings are missing, analysis stays disabled for the updates
            // below.
            bool isAnalysisEnabled = false;
            bool isFeatureEnabled = false;
            SetAnalysisDeploySetting(ref isAnalysisEnabled, ref isFeatureEnabled);

            // メジャーエリア内の全領域
            foreach (var region in MainViewModel.Current.ViewerViewModel.RegionAdjustViewModel.RegionItems)
            {
                // These item updates run even when the password check failed. In that case they
                // reflect the current, unchanged mode.
                region.IsEye = isAnalysisEnabled;
            }

            // 測定リスト
            foreach (var item in MainViewModel.Current.MeasurementListViewModel.Measurements)
            {
                item.IsAnalysisEnabled = isAnalysisEnabled;
            }

            if (result)
            {
                //■Analysis無効の場合、ApplicationタブやAnalysisタブを非表示にする。※DevicesSettings.xmlのAnalysisEnabledがtrueの場合は表示状態とする。
                if (!isAnalysisEnabled)
                {
                    // If the control panel is on tab index 5 or 6 while analysis is turned off,
                    // the selection moves to the protocol tab.
                    if (MainViewModel.Current.ControlPanelSelectedTabIndex == 5
                        || MainViewModel.Current.ControlPanelSelectedTabIndex == 6)
                    {
                        MainViewModel.Current.SelectProtocolTab();
                    }

                    //■Full field analysisでmaintenanceモードになった時に、Analysis無効で計測の場合にFull field画像の出力対象をICMとするとエラー停止になる為、Scanに戻しておく。
                    if (MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange == ECaptureRange.Full
                        || MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange == ECaptureRange.ICM
                        || MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange == ECaptureRange.Analysis)
                    {
                        // Full, ICM and Analysis are all reset to ImagingRange. Any other capture
                        // range is kept.
                        MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange = ECaptureRange.ImagingRange;
                    }
                }

                //プロトコルにAnalysisの有効無効を適用する。lockManualAnalysisStartTriggerもここで設定されている。
                MenuCommands.UpdateProtocolForAnalysisEnabled(
                    MainViewModel.Current.ProtocolProvider.MeasurementProtocol,
                    isAnalysisEnabled,
                    MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode);
                // Runs only after the protocol has been updated with the new analysis flag and
                // maintenance state.
                MainViewModel.Current.AnalysisProtocolViewModel.InitAnalysisMode();
                // Layout and selection clean-up come after the protocol and analysis-mode updates.
                UpdateLayout(isAnalysisEnabled, isFeatureEnabled);
                SelectedAnalysis(isAnalysisEnabled);
                // Well information is hidden or restored according to the feature flag, not the
                // analysis flag.
                if (!isFeatureEnabled)
                {
                    MainViewModel.Current.WellTableViewModel.HideWellInformation_forNoAnalysisMode();
                }
                else
                {
                    MainViewModel.Current.WellTableViewModel.ResumeWellInformation_forNoAnalysisMode();
                }
            }
        }


        /// <summary>
        /// Each flag is its deploy setting OR (maintenance mode AND AnalysisOnTheFlyEnabled).
        /// Example: AnalysisEnabled false, AnalysisFeatureEnabled true, maintenance on and
        /// AnalysisOnTheFlyEnabled false give analysis false and feature true. If maintenance is on
        /// and AnalysisOnTheFlyEnabled is true, both flags become true. The results are returned
        /// through the ref parameters and also pushed into the view models.
        /// </summary>
        public static void SetAnalysisDeploySetting(ref bool isAnalysisEnabled, ref bool isFeatureEnabled)
        {
            var measurementContextViewModel = MainViewModel.Current?.MeasurementContextViewModel;
            var deploySetting = MainViewModel.Current?.AppModel?.SettingProvider?.System?.DeploySetting;

            // On this early return the ref arguments keep whatever values the caller passed in,
            // and no view model is changed.
            if (MainViewModel.Current == null
                || measurementContextViewModel == null
                || deploySetting == null)
            {
                return;
            }

            // Maintenance Mode == true の時に機能を上書きするかどうかの設定値が有効であれば
            isAnalysisEnabled = deploySetting.AnalysisEnabled || (measurementContextViewModel.IsMaintenanceMode && MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisOnTheFlyEnabled);
            isFeatureEnabled = deploySetting.AnalysisFeatureEnabled || (measurementContextViewModel.IsMaintenanceMode && MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisOnTheFlyEnabled);

            // Set
            MainViewModel mainViewModel = MainViewModel.Current;

            // Most targets get the analysis flag. Only WellTableViewModel.IsAnalysisFeatureEnabled
            // and MenuCommands.IsAnalysisFeatureEnabled get the feature flag.
            mainViewModel.AnalysisDataExportViewModel.IsAnalysisEnabled = isAnalysisEnabled;
            mainViewModel.ViewerViewModel.IsAnalysisEnabled = isAnalysisEnabled;
            mainViewModel.ViewerViewModel.ImageExportSettingViewModel.IsAnalysisEnabled = isAnalysisEnabled;
            mainViewModel.WellTableViewModel.IsAnalysisFeatureEnabled = isFeatureEnabled;
            mainViewModel.MeasurementListViewModel.IsAnalysisEnabled = isAnalysisEnabled;
            // The Application and Analysis tabs are both tied to the analysis flag.
            mainViewModel.ShowApplicationTab = isAnalysisEnabled;
            mainViewModel.ShowAnalysisTab = isAnalysisEnabled;
            mainViewModel.MenuCommands.IsAnalysisEnabled = isAnalysisEnabled;
            mainViewModel.MenuCommands.IsAnalysisFeatureEnabled = isFeatureEnabled;
        }


        /// <summary>
        /// Acts only when analysis is being disabled and the loaded protocol is from HDD. For each
        /// measurement that has analyses, it unmarks every analysis as current and selected and
        /// clears SelectedAnalysis. When analysis is enabled, nothing changes.
        /// </summary>
        private static void SelectedAnalysis(bool isEnabled)
        {
            if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD)
            {
                // 測定リストをクリア
                foreach (var measurement in MainViewModel.Current.MeasurementListViewModel.Measurements)
                {
                    // 解析を実行していなければではなければ、解析情報リストをクリア
                    if (isEnabled == false && measurement.AnalysisList.Count > 0)
                    {
                        foreach (var analysis in measurement.AnalysisList)
                        {
                            analysis.IsCurrentData = false;
                            analysis.IsSelected = false;
                        }

                        // 選択中解析情報をクリア
                        measurement.SelectedAnalysis = null;
                    }
                }
            }
        }


        // Layout(Analysis, Handling)を変更する
        public static void UpdateLayout(bool isAnalysisEnabled, bool isFeatureEnabled)
        {
            // Does nothing when analysis, features and handling are all available. Otherwise it
            // collects the panes that are visible now and drops the ones that are not allowed,
            // then rebuilds the dock layout from the rest.
            var hasHandling = MainViewModel.Current.EquipmentProvider.HasHandling;

            if (!isAnalysisEnabled || !isFeatureEnabled || !hasHandling)
            {
                var contentList = new System.Collections.Generic.List<DockManagerContent>();
                // contentList is filled only from panes that are visible at this moment, in this
                // fixed order.
                var manager = MainViewModel.Current.MeasurementListViewModel.GetMainPanel().mainDockPanel.myDockManager;
                // ContentPane(開いているウィンドウ)
                if (manager.IsVisibleViewer(DockManagerContent.ImageViewer.ToString())) { contentList.Add(DockManagerContent.ImageViewer); }
                if (manager.IsVisibleViewer(DockManagerContent.Map.ToString())) { contentList.Add(DockManagerContent.Map); }
                if (manager.IsVisibleViewer(DockManagerContent.WellTable.ToString())) { contentList.Add(DockManagerContent.WellTable); }
                if (manager.IsVisibleViewer(DockManagerContent.FeatureTable.ToString())) { contentList.Add(DockManagerContent.FeatureTable); }
                if (manager.IsVisibleViewer(DockManagerContent.GateTable.ToString())) { contentList.Add(DockManagerContent.GateTable); }
                if (manager.IsVisibleViewer(DockManagerContent.ThumbnailChart1.ToString())) { contentList.Add(DockManagerContent.ThumbnailChart1); }
                if (manager.IsVisibleViewer(DockManagerContent.ThumbnailChart2.ToString())) { contentList.Add(DockManagerContent.ThumbnailChart2); }
                if (manager.IsVisibleViewer(DockManagerContent.ThumbnailChart3.ToString())) { contentList.Add(DockManagerContent.ThumbnailChart3); }
                if (manager.IsVisibleViewer(DockManagerContent.GateChart.ToString())) { contentList.Add(DockManagerContent.GateChart); }
                if (manager.IsVisibleViewer(DockManagerContent.Dose.ToString())) { contentList.Add(DockManagerContent.Dose); }
                if (manager.IsVisibleViewer(DockManagerContent.Log.ToString())) { contentList.Add(DockManagerContent.Log); }
                if (manager.IsVisibleViewer(DockManagerContent.Information.ToString())) { contentList.Add(DockManagerContent.Information); }
                if (manager.IsVisibleViewer(DockManagerContent.CellCultureToolView.ToString())) { contentList.Add(DockManagerContent.CellCultureToolView); }
                if (manager.IsVisibleViewer(DockManagerContent.CellCultureToolPropertyViewer.ToString())) { contentList.Add(DockManagerContent.CellCultureToolPropertyViewer); }
                if (manager.IsVisibleViewer(DockManagerContent.Export.ToString())) { contentList.Add(DockManagerContent.Export); }

                // Analysis 無効の場合、その項目を削除する
                if (!isAnalysisEnabled && contentList.Contains(DockManagerContent.Export))
                {
                    // Export is tied to the analysis flag.
                    contentList.Remove(DockManagerContent.Export);
                }
                // FeatureEnabled　無効の場合
                if (!isFeatureEnabled)
                {
                    // With features off, all three thumbnail charts and the feature table are
                    // dropped. Example: visible ImageViewer, FeatureTable and Log with features
                    // off and handling present leaves ImageViewer and Log.
                    if (contentList.Contains(DockManagerContent.ThumbnailChart1))
                    {
                        contentList.Remove(DockManagerContent.ThumbnailChart1);
                    }
                    if (contentList.Contains(DockManagerContent.ThumbnailChart2))
                    {
                        contentList.Remove(DockManagerContent.ThumbnailChart2);
                    }
                    if (contentList.Contains(DockManagerContent.ThumbnailChart3))
                    {
                        contentList.Remove(DockManagerContent.ThumbnailChart3);
                    }
                    if (contentList.Contains(DockManagerContent.FeatureTable))
                    {
                        contentList.Remove(DockManagerContent.FeatureTable);
                    }
                }

                // ハンドリング(HT)未サポートの場合、その項目を表示しない
                if (!hasHandling)
                {
                    // Without handling equipment, both cell-culture tool panes are dropped,
                    // whatever the analysis flags are.
                    if (contentList.Contains(DockManagerContent.CellCultureToolView))
                    {
                        contentList.Remove(DockManagerContent.CellCultureToolView);
                    }
                    if (contentList.Contains(DockManagerContent.CellCultureToolPropertyViewer))
                    {
                        contentList.Remove(DockManagerContent.CellCultureToolPropertyViewer);
                    }
                }

                // The filtered list of visible panes is passed on to rebuild the dock layout.
                MainViewModel.Current.MenuCommands.ChangeLayoutToDockManeger(contentList);
            }
        }
    }
}
