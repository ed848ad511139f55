/*
 * Toggles maintenance mode, asking for a password only when entering the mode and a non-empty
 * password is configured. It then derives one analysis-enabled flag and applies it to many view
 * models. The flag is true when deployment enables analysis or maintenance mode is on. The flag is
 * pushed even after a rejected password, which reapplies the current state. The later steps run
 * only when the mode actually toggled: tab and capture-range fallbacks, the analysis execution
 * setting, the dock layout, clearing analysis selections, reloading recording data and hiding or
 * restoring well information. These steps all read and write shared MainViewModel.Current state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    class SwitchMaintenanceMenuVisibilityCommand
    {
        /// <summary>
        /// 使用可能か判定します。
        /// </summary>
        /// <returns>使用可能な場合にのみtrue。それ以外はfalse。</returns>
        public bool CanExecute()
        {
            // Allowed whenever no protocol is running; while one is running, it is allowed only if
            // the measurement list reports IsEnabledOnIdle.
            return (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status
                != EProtocolStatus.Running) || MainViewModel.Current.MeasurementListViewModel.IsEnabledOnIdle;
        }

        /// <summary>
        /// 実行処理を行います。
        /// </summary>
        public void Execute()
        {
            if (!CanExecute()) return;

            bool isPasswordOk = true;
            if (MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Password.Length > 0 &&
                !MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode) //アナリシスフィルターモードに入るときだけパスワードが必要
            {
                PasswordDialog dlg = new PasswordDialog();
                dlg.Owner = Application.Current.MainWindow;
                var result = dlg.ShowDialog();
                // Only HasValue is tested, so the typed text is compared however the dialog was
                // closed. A mismatch keeps the current mode and informs the user.
                if (result.HasValue && MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Password != dlg.InputText)
                {
                    isPasswordOk = false;
                    MessageBox.Show("The password is incorrect. It will start in the normal mode.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                dlg.Close();
            }

            if(isPasswordOk)
                MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode = ! MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode;

            // Example: with deployment AnalysisEnabled false, entering maintenance gives true and
            // leaving gives false. With it true, the flag is always true.
            var flag = MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled || MainViewModel.Current.MeasurementContextViewModel.IsMaintenanceMode;
            MainViewModel.Current.AnalysisDataExportViewModel.IsAnalysisEnabled = flag;
            MainViewModel.Current.ViewerViewModel.IsAnalysisEnabled = flag;
            MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.IsAnalysisEnabled = flag;
            MainViewModel.Current.WellTableViewModel.IsAnalysisEnabled = flag;
            MainViewModel.Current.MeasurementListViewModel.IsAnalysisEnabled = flag;
            MainViewModel.Current.ShowApplicationTab = flag;
            MainViewModel.Current.ShowAnalysisTab = flag;
            MainViewModel.Current.MenuCommands.IsAnalysisEnabled = flag;

            foreach (var regionItem in MainViewModel.Current.ViewerViewModel.RegionAdjustViewModel.RegionItems)
            {
                regionItem.IsEye = flag;                                    // ViewerViewModelのプロパティをリージョンアジャストメントのメニューの非表示、表示によって変更されないようにする
            }
            foreach (var meas in MainViewModel.Current.MeasurementListViewModel.Measurements)
            {
                meas.IsAnalysisEnabled = flag;                              // "ビューイングメジャーメント"一覧のウェルの解析結果の表示非表示
            }


            // Everything below is skipped when the password was rejected, because the mode did not
            // change.
            if (isPasswordOk)
            {
                if (!flag)
                {
                    // When analysis turns off, control panel tab index 3 or 4 falls back to the
                    // protocol tab. The three capture ranges listed fall back to WellRange.
                    if (MainViewModel.Current.ControlPanelSelectedTabIndex == 3 ||
                        MainViewModel.Current.ControlPanelSelectedTabIndex == 4)
                    {
                        MainViewModel.Current.SelectProtocolTab();
                    }
                    if (MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange == ECaptureRange.ChangingRange
                        || MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange == ECaptureRange.GateRange
                        || MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange == ECaptureRange.GateAndWindowRange)
                    {
                        MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.CaptureRange = ECaptureRange.WellRange;
                    }
                }

                // Only relevant when deployment disables analysis. Turning the flag on applies the
                // analysis protocol view model's ExecuteAnalysis, and turning it off applies the
                // deployment value, which is false here. When deployment enables analysis, neither
                // branch runs.
                if (!MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled & flag)
                {
                    MainViewModel.Current.ProtocolProvider.Analysis.UpdateExcuteAnalysis(MainViewModel.Current.AnalysisProtocolViewModel.ExecuteAnalysis);
                }
                else if (!MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled && !flag)
                {
                    MainViewModel.Current.ProtocolProvider.Analysis.UpdateExcuteAnalysis(MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled);
                }

                // UpdateLayout acts only when deployment disables analysis. SelectedAnalysis acts
                // only when the flag is off and a protocol is running.
                UpdateLayout(flag);

                SelectedAnalysis(flag);


                // Selectはすべて元に戻ったのでカレントを解析結果に戻す
                if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Running &&
                    MainViewModel.Current.MeasurementListViewModel.ReadRecordingDataCommand.CanExecute(null))
                {
                    // Runs only if the command itself also allows it.
                    MainViewModel.Current.MeasurementListViewModel.ReadRecordingDataCommand.Execute(null);
                }

                //WellTableViewModel（ウェルの場所の表示）の処理
                if (!flag)
                {
                    // Well information is hidden when analysis turns off and resumed when it turns
                    // on, so the two calls always follow the flag.
                    MainViewModel.Current.WellTableViewModel.HideWellInformation_forNoAnalysisMode();
                }
                else
                {
                    MainViewModel.Current.WellTableViewModel.ResumeWellInformation_forNoAnalysisMode();
                }
            }
        }

        /// <summary>
        /// ロードされているデータを解析データから無しのデータに更新します。
        /// </summary>
        /// <param name="isEnabled"></param>
        static void SelectedAnalysis(bool isEnabled)
        {
            // Nothing happens unless a protocol is running and isEnabled is false. Then each
            // measurement with analyses has every analysis unmarked as current and selected, and
            // its SelectedAnalysis cleared. Measurements with an empty AnalysisList are left
            // untouched.
            if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Running)
            {
                foreach(var meas in MainViewModel.Current.MeasurementListViewModel.Measurements)
                {
                    if(!isEnabled)
                    {
                        if(meas.AnalysisList.Count > 0)
                        {
                            foreach(var analysis in meas.AnalysisList)
                            {
                                analysis.IsCurrentData = false;
                                analysis.IsSelected    = false;
                            }

                            meas.SelectedAnalysis = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// レイアウトを分析モードに合わせて更新します。
        /// </summary>
        /// <param name="isEnabled"></param>
        static void UpdateLayout(bool isEnabled)
        {
            // When deployment enables analysis, the layout is never changed by this toggle.
            if (!MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled)
            {
                // panelCount collects the panels to keep, in a fixed order, one entry for each
                // panel whose IsMeasureValid is true. It is later passed to
                // ChangeLayoutToDockManeger.
                var panelCount = new List<DockManagerContent>();

                var mainpanel = MainViewModel.Current.MeasurementListViewModel.GetMainPanel().mainDockPanel;   //MainDockPanel

                var mydock = mainpanel.myDockManager;   //MyDockManager

                /*以下の各パネルのMeasurement~ValidがFalseの場合、パネルは開かれておらず、
                   TrueならばそのパネルはOpenしている*/
                if (mainpanel.AllImageViewer.IsMeasureValid)
                {
                    // Example: with the image viewer, FeatureChart2 and FeatureTable open, turning
                    // analysis off leaves only M3DImage_Main in the list.
                    panelCount.Add(DockManagerContent.M3DImage_Main);
                }

                if (mainpanel.GateChartScatter.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.GateChart);
                }

                if (mainpanel.ThumbnailChartViewer1.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.FeatureChart1);
                }

                if (mainpanel.ThumbnailChartViewer2.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.FeatureChart2);
                }

                if (mainpanel.ThumbnailChartViewer3.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.FeatureChart3);
                }

                if (mainpanel.GateTable.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.GateTable);
                }

                if (mainpanel.WellTable.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.WellTable);
                }

                if (mainpanel.FeatureTable.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.FeatureTable);
                }

                if (mainpanel.AllMapViewer.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.M3DMap_Main);
                }

                if (mainpanel.PropertyViewer.IsMeasureValid)
                {
                    panelCount.Add(DockManagerContent.PropertyViewer);
                }

                //このif文がtrueならば、解析モードが有効な状態から無効な状態に切り替わるという意味になる
                if (!isEnabled)
                {
                    //3つのFeatureChartパネルとFeatureTableを閉じる
                    if (panelCount.Contains(DockManagerContent.FeatureChart1))
                        panelCount.Remove(DockManagerContent.FeatureChart1);

                    // Removing these entries drops the panels from the layout that is passed on.
                    // When isEnabled is true, every currently open panel is kept.
                    if (panelCount.Contains(DockManagerContent.FeatureChart2))
                        panelCount.Remove(DockManagerContent.FeatureChart2);

                    if (panelCount.Contains(DockManagerContent.FeatureChart3))
                        panelCount.Remove(DockManagerContent.FeatureChart3);

                    if (panelCount.Contains(DockManagerContent.FeatureTable))
                        panelCount.Remove(DockManagerContent.FeatureTable);
                }

                //パネルの切り替え実行処理
                MainViewModel.Current.MenuCommands.ChangeLayoutToDockManeger(panelCount);
            }
        }

    }
}
