/*
 * Writes the viewer measurement's imaging-protocol view settings to ImageViewSetting.xml directly
 * in the measurement's recording folder. The gate is the same as for the analysis view setting
 * save, minus the analysis-mode condition, and Execute rechecks it before building the path. A
 * failure while logging or writing is logged and reported to the user in an error message box, not
 * thrown.
 */
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System;
using System.IO;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class SaveContrastSettingCommand
    {
        /// <summary>
        /// 使用可能か判定します。
        /// </summary>
        /// <returns>使用可能な場合にのみtrue。それ以外はfalse。</returns>
        public bool CanExecute()
        {
            var flag1 = (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status
                         == EMeasurementStatus.NoMeasurement);
            var flag2 = (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status
                         == EProtocolStatus.Running) && MainViewModel.Current.ViewerViewModel.HasMeasurementData;

            // Both flags are always evaluated because & does not short-circuit. The analysis mode
            // is not checked here, so the command is allowed outside analysis mode.
            return flag1 & flag2;
        }

        /// <summary>
        /// 実行処理を行います。
        /// </summary>
        public void Execute()
        {
            if (!CanExecute()) return;

            var writer = new MeasurementResultsWriter();
            var measurement = MainViewModel.Current.ViewerViewModel.Measurement;
            var measProtocol = measurement.Protocol.MeasurementProtocol;
            // The path is built outside the try block, so a Path.Combine failure propagates
            // instead of showing the message box.
            string targetFolderPath = Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName);

            try
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = targetFolderPath});

                // The file goes in the measurement folder itself, not in the analysis subfolder
                // that the analysis settings use.
                writer.SaveImageViewSetting(Path.Combine(targetFolderPath, "ImageViewSetting.xml"), measProtocol.ImagingProtocol);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = "Error SaveContrastSettingCommand", InnerException = ex });
                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, "Failed save contrast setting.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, true);
            }
        }
    }
}
