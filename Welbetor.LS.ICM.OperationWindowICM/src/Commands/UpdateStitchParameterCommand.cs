/*
 * Applies a new stitch parameter and rebuilds the state that depends on it. CanExecute allows this
 * only when equipment is connected and the protocol is not from HDD, and only while idle or in
 * maintenance operation mode. Execute does not check that gate itself, so callers must call
 * CanExecute first. Execute stores the parameter in the shared settings, clears and reinitialises
 * the map, and resets analysis status. It then switches recording mode to Stitch and refreshes the
 * viewer, measurement area, frame rate and exposure limits.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class UpdateStitchParameterCommand
    {
        // Execute の有効判定
        public bool CanExecute(StitchParameter parameter)
        {
            // 計測中の場合は実行不可。
            MeasurementContextViewModel viewModel = MainViewModel.Current.MeasurementContextViewModel;
            // Requires connected equipment and a protocol that is not a saved measurement's (HDD). It also
            // requires either no running measurement or maintenance operation mode.
            if (viewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                || viewModel.ProtocolOperationMode.Status == EProtocolOperationMode.Maintenance)
            {
                // Even when the idle or maintenance condition holds, the equipment must be
                // connected.
                if (viewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected)
                {
                    return viewModel.ProtocolStatus.Status != EProtocolStatus.HDD;
                }
            }
            // Reached when neither idle nor maintenance mode holds, or when the equipment is not
            // connected.
            return false;
        }

        // Execute
        public void Execute(StitchParameter parameter)
        {
            // The parameter is stored on the shared AppModel settings before any of the map or
            // viewer refreshes below.
            Model.Models.AppModel.CurrentInstance.SettingProvider.StitchParameter = parameter;

            // Map
            MainViewModel.Current.MapViewModel.RecSetViewModel.DeleteAllWellAllArea();
            // All areas of every well are deleted before the map and map settings are initialised
            // again.
            MainViewModel.Current.MapViewModel.Initialize(false, true);
            MainViewModel.Current.MapViewModel.MapSetViewModel.Initialize();

            // Analysis
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(false);

            // Viewer画像入れ替え
            MainViewModel.Current.MeasurementContextViewModel.RecordingMode.Status = ERecordingMode.Stitch;
            // Recording mode is set to Stitch before the viewer models are reset and the
            // measurement setting is refreshed.
            MainViewModel.Current.ViewerViewModel.ResetModels();
            MainViewModel.Current.ViewerViewModel.UpdateMeasurementSetting();
            MainViewModel.Current.MeasurementViewModel.UpdateOneArea();
            MainViewModel.Current.WellAnalysisSelecterViewModel.ResetAnalysisStatus();
            // The frame rate and the minimum and maximum exposure are refreshed last, after the
            // viewer and measurement area have been updated.
            MainViewModel.Current.TimelapsConditionViewModel.ChangeFPS();
            MainViewModel.Current.ChannelAcquisitionSettingViewModel.UpdateMinExposure();
            MainViewModel.Current.ChannelAcquisitionSettingViewModel.UpdateMaxExposure();
        }
    }
}
