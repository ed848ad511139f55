/*
 * Saves the imaging protocol's view settings for the measurement open in the viewer as
 * ImageViewSetting.xml, directly in that measurement's recording folder. Execute re-runs the
 * CanExecute gate, which has no analysis-mode condition. It then joins the experiment folder and
 * the recording folder name, writes a trace log entry, and hands the imaging protocol to
 * MeasurementResultsWriter. Failures are logged as handled exceptions and reported in an error box
 * instead of being rethrown.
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
    public class SaveContrastSettingCommand
    {
        // Execute の有効判定
        public bool CanExecute()
        {
            // 計測中または計測が終了していない場合は実行不可。
            bool isMeasurement = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle;
            // All three must hold: measurement status Idle, a saved measurement's protocol
            // (HDD), and viewer data present.
            bool isMeasurementData = MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD
                                    && MainViewModel.Current.ViewerViewModel.HasMeasurementData;
            return isMeasurement && isMeasurementData;
        }

        // Execute
        public void Execute()
        {
            // The gate is checked again here, so calling Execute directly while it is closed
            // writes nothing.
            if (!CanExecute()) { return; }

            // 指定のフォルダ直下にビューアー画像設定XMLを出力する
            MeasurementResultsWriter measurementResultsWriter = new MeasurementResultsWriter();
            Measurement measurement = MainViewModel.Current.ViewerViewModel.Measurement;
            var protocol = measurement.Protocol.MeasurementProtocol;
            // For example, ExperimentFolderPath Exp and FolderName Rec1 give Exp\Rec1, and
            // ImageViewSetting.xml is written directly in that folder.
            string measurementFolderPath = Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            try
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = measurementFolderPath });
                //内部で存在チェック、フォルダ作成されている
                measurementResultsWriter.SaveImageViewSetting(Path.Combine(measurementFolderPath, "ImageViewSetting.xml"), protocol.ImagingProtocol);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and the user is notified through a
                // localized error box.
                Provider.Current.WriteLog(new HandledException { Information = "Error SaveContrastSettingCommand", InnerException = ex });
                MainViewModel.Current.ShowMessageBox(
                    Application.Current.MainWindow,
                    Resources.MSG_SaveContrast_Error2MSG,
                    Resources.MSG_SaveContrast_Error2,
                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, true);
            }
        }
    }
}
