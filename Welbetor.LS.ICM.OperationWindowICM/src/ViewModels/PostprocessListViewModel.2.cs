/*
 * Links a measurement to its CVPP post-process settings view model. Assigning Measurement moves
 * the subscription to the protocol's post-process list update event and initializes
 * CVPPSettingViewModel from that list, and each later update re-initializes it. Assigning
 * MeasurementContextViewModel likewise moves a subscription to the measurement status, which keeps
 * IsIdle current.
 */
using GalaSoft.MvvmLight;
using Microsoft.Practices.ServiceLocation;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 後処理改を管理するViewModel
    /// </summary>
    public class PostprocessListViewModel : ViewModelBase
    {
        /// <summary>
        /// 測定情報
        /// </summary>
        private Measurement measurement;

        /// <summary>
        /// 測定Viewのコンテキスト
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel;


        /// <summary>
        /// 軸補正後処理クラスのViewModel
        /// </summary>
        private CVPPSettingViewModel cvPPSettingViewModel = new CVPPSettingViewModel();
        /// <summary>
        /// 測定情報
        /// </summary>
        public Measurement Measurement
        {
            get { return measurement; }
            set
            {
                // Detaching from the previous measurement first keeps its list from
                // re-initializing the settings after it is no longer shown.
                if (measurement != null)
                {
                    measurement.Protocol.PostProcessList.UpdatePostprocessEvent -= PostProcessList_UpdatePostprocessEvent;
                }
                measurement = value;
                if (measurement != null)
                {
                    measurement.Protocol.PostProcessList.UpdatePostprocessEvent += PostProcessList_UpdatePostprocessEvent;
                    if (measurement.Protocol != null)
                    {
                        // Initialization runs right away for the new measurement, not only when
                        // the list later reports an update.
                        cvPPSettingViewModel.Initialize(measurement.Protocol.PostProcessList);
                    }
                }
            }
        }

        /// <summary>
        /// 測定Viewのコンテキスト
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                // The old status is detached before the new one is attached, so only the current
                // context refreshes IsIdle.
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged -= measurementStatus_SatusChanged;
                }
                measurementContextViewModel = value;
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged += measurementStatus_SatusChanged;
                }
            }
        }

        /// <summary>
        /// True only when the current measurement status is Idle; MeasurementContextViewModel must
        /// be set before this is read.
        /// </summary>
        public bool IsIdle
        {
            get { return measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle; }
        }


        /// <summary>
        /// 軸補正後処理クラスのViewModel
        /// </summary>
        public CVPPSettingViewModel CVPPSettingViewModel
        {
            get { return cvPPSettingViewModel; }
            // A replacement is not initialized here; both the Measurement setter and the list
            // update handler use this field, so the next of those initializes it.
            set { cvPPSettingViewModel = value; }
        }

        /// <summary>
        /// 後処理リスト更新イベント
        /// </summary>
        private void PostProcessList_UpdatePostprocessEvent()
        {
            // Re-reads the same list into the settings view model, which resets Source and
            // re-checks whether direct analysis may stay on.
            cvPPSettingViewModel.Initialize(measurement.Protocol.PostProcessList);
        }

        /// <summary>
        /// 測定ステータス変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void measurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            // IsIdle has no backing field, so this notification is what makes bindings re-read it.
            this.RaisePropertyChanged("IsIdle");
        }
    }
}
