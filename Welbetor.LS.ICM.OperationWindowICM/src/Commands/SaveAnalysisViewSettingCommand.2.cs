/*
 * Writes the analysis view settings of the measurement shown in the viewer to
 * AnalysisViewSetting.xml inside that measurement's analysis subfolder. CanExecute reads the
 * shared MainViewModel status objects, and Execute calls it again first, so a call made while the
 * state is unmet does nothing. A failure while logging or writing is logged and shown to the user
 * in an error message box instead of being thrown, but an exception while building the paths is
 * not caught.
 */
using System;
using System.IO;
using System.Windows;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
	 public class SaveAnalysisViewSettingCommand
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
				var flag3 = (MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status
							 == EAnalysisMode.Analysis);

				// The non-short-circuit & evaluates all three flags. The result is true only when
				// the measurement status is NoMeasurement, a protocol is running with measurement
				// data loaded, and the analysis mode is Analysis.
				return flag1 & flag2 & flag3 ;
		  }

		  /// <summary>
		  /// 実行処理を行います。
		  /// </summary>
		  public void Execute()
		  {
				// Execute repeats the gate so that it is harmless when invoked without a prior
				// CanExecute check.
				if (!CanExecute()) return;

				var writer = new MeasurementResultsWriter();
				var measurement = MainViewModel.Current.ViewerViewModel.Measurement;
				var measProtocol = measurement.Protocol.MeasurementProtocol;
				// The measurement folder is ExperimentFolderPath combined with FolderName, and the
				// analysis folder nests AnalysisRelativePath under it. Both are built before the
				// try block, so an exception here escapes to the caller.
				string targetFolderPath = Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName);
				string analysisFolderPath = Path.Combine(targetFolderPath, measurement.RecordingItems.AnalysisRelativePath);

				try
				{
					 // The trace records only the measurement folder, not the analysis subfolder
					 // that the file is written to.
					 Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = targetFolderPath });
                     writer.SaveAnalysisViewSetting(Path.Combine(analysisFolderPath, "AnalysisViewSetting.xml"), measProtocol.AnalysisProtocol);
                }
				catch (Exception ex)
				{
					 Provider.Current.WriteLog(new HandledException { Information = "Error SaveAnalysisViewSettingCommand", InnerException = ex });
					 MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, "Failed save analysis view setting.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, true);
				}
		  }
	 }
}
