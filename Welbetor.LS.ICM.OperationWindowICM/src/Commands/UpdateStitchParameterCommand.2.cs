/*
 * Replaces the stitch parameter in the application settings and then rebuilds every view that
 * depends on it. The map is cleared and reinitialized, the analysis status is reset, and recording
 * mode and viewer models return to their initial state. The timelapse frame rate and the exposure
 * limits are then refreshed. CanExecute requires no running measurement, initialized equipment and
 * no running protocol. It does not read its argument, and Execute performs no check of its own.
 */
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class UpdateStitchParameterCommand
    {
        /// <summary>
        /// 使用可能か判定します。
        /// </summary>
        /// <param name="parameter">パラメタ。</param>
        /// <returns>使用可能な場合にのみtrue。それ以外はfalse。</returns>
        public bool CanExecute(StitchParameter parameter)
        {
            return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.NoMeasurement &&
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Initialized &&
                !(MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Running);
        }

        /// <summary>
        /// 実行処理を行います。
        /// </summary>
        /// <param name="parameter">パラメタ。ステッチ設定。</param>
        public void Execute(StitchParameter parameter)
        {
            // Stored first so that every reinitialization step below runs after the new value is
            // in place.
            AppModel.CurrentInstance.SettingProvider.StitchParameter = parameter;
            //測定範囲データの初期化
            MainViewModel.Current.MapViewModel.RecSetViewModel.DeleteAllWellAllArea();

            //生成したステッチ情報を元にロケーションマップ表示を初期化する
            MainViewModel.Current.MapViewModel.Initialize(); //MainViewModelでのInitializeはGeneralで描画に必要なものだけを行う
            MainViewModel.Current.MapViewModel.MapSetViewModel.Initialize();//MapSetViewModelで行う重い処理を行う

            // Passes false to the main analysis status reset.
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(false);

            //ウェルが変更されるので以前の画像をクリア
            MainViewModel.Current.MeasurementContextViewModel.RecordingMode.Status = ERecordingMode.Initial;
            // Recording mode goes back to Initial before the viewer models are reset and the
            // measurement setting and single area are refreshed.
            MainViewModel.Current.ViewerViewModel.ResetModels();
            MainViewModel.Current.ViewerViewModel.UpdateMeasurementSetting();
            MainViewModel.Current.MeasurementViewModel.UpdateOneArea();

            MainViewModel.Current.WellAnalysisSelecterViewModel.ResetAnalysisStatus();

            //TimelapsConditionViewModelのStitchの変更
            MainViewModel.Current.TimelapsConditionViewModel.ChangeFPS();

            // チャンネル露光時間の最小値最大値を更新する
            MainViewModel.Current.ChannelAcquisitionSettingViewModel.UpdateMinExposure();
            // The minimum exposure is refreshed before the maximum.
            MainViewModel.Current.ChannelAcquisitionSettingViewModel.UpdateMaxExposure();
        }
    }
}
