/*
 * Writes the analysis view settings of the measurement open in the viewer to
 * AnalysisViewSetting.xml inside that measurement's analysis folder. CanExecute gates the command:
 * the device must be idle, a saved (HDD) measurement with data must be loaded, and past-analysis
 * mode must be active. Execute checks that gate again, builds the folder path and logs a trace,
 * then passes the analysis protocol to MeasurementResultsWriter. Any exception is logged as
 * handled and shown in a modal error box owned by the main window, so it never reaches the caller.
 */
using System;
using System.IO;
using System.Windows;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class SaveAnalysisViewSettingCommand
    {
        // Execute の有効判定
        public bool CanExecute()
        {
            // 計測中または計測が終了していない場合は実行不可。
            bool isMeasurement = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle;
            // Having viewer data is not enough on its own: the protocol must also be the one
            // loaded from disk (HDD).
            bool isMeasurementData = MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD
                                    && MainViewModel.Current.ViewerViewModel.HasMeasurementData;
            // This PastAnalyze requirement is what separates this gate from the one in
            // SaveContrastSettingCommand.
            bool isPostAnalysis = MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status == EAnalysisMode.PastAnalyze;
            return isMeasurement && isMeasurementData && isPostAnalysis;
        }

        // Execute
        public void Execute()
        {
            // Execute checks the gate again, so a direct call while the gate is closed does
            // nothing.
            if (!CanExecute()) { return; }

            // 指定のフォルダ直下にビューアー画像設定XMLを出力する
            MeasurementResultsWriter measurementResultsWriter = new MeasurementResultsWriter();
            Measurement measurement = MainViewModel.Current.ViewerViewModel.Measurement;
            var protocol = measurement.Protocol.MeasurementProtocol;
            string measurementFolderPath = Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            // For example, ExperimentFolderPath Exp, FolderName Rec1 and AnalysisRelativePath
            // Analysis give Exp\Rec1\Analysis, and the XML goes there. The trace log below records
            // only Exp\Rec1.
            string analysisFolderPath = Path.Combine(measurementFolderPath, measurement.RecordingItems.AnalysisRelativePath);
            try
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = measurementFolderPath });
                //内部で存在チェック、フォルダ作成されている
                measurementResultsWriter.SaveAnalysisViewSetting(Path.Combine(analysisFolderPath, "AnalysisViewSetting.xml"), protocol.AnalysisProtocol);
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging. The user sees only the localized error
                // box.
                Provider.Current.WriteLog(new HandledException { Information = "Error SaveAnalysisViewSettingCommand", InnerException = ex });
                MainViewModel.Current.ShowMessageBox(
                    Application.Current.MainWindow,
                    Resources.MSG_SaveAnalysis_Error1MSG,
                    Resources.MSG_SaveAnalysis_Error1,
                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, true);
            }
        }
    }
}
