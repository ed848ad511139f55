/*
 * Exposes three post-process setting view models for a measurement and keeps them in step with its
 * protocol's post-process list. Setting Measurement moves the update-event subscription from the
 * old measurement to the new one and initializes all three children, and that event later
 * re-initializes them. Setting MeasurementContextViewModel likewise moves a status-change
 * subscription whose handler raises IsIdle.
 */
using GalaSoft.MvvmLight;
using System;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
	public class PostprocessListViewModel : ViewModelBase
	{
		private Measurement measurement = null;
		public Measurement Measurement
		{
			get { return measurement; }
			set
			{
				// 指定されたMeasurementから、PostProcessListに登録されているプロセスを読み込ん
				// で、画面のListに反映させる。
				if (measurement != null)
				{
					// Unsubscribing from the previous measurement stops its list updates from
					// re-initializing the children after the switch.
					measurement.Protocol.PostProcessList.UpdatePostprocessEvent -= PostProcessList_UpdatePostprocessEvent;
				}
				measurement = value;
				if (measurement != null)
				{
					measurement.Protocol.PostProcessList.UpdatePostprocessEvent += new Action(PostProcessList_UpdatePostprocessEvent);
					if (measurement.Protocol != null)
					{
						// All three children are initialized from the same PostProcessList;
						// assigning null leaves them as they were.
						this.cpfAutoAnalysisSettingViewModel.Initialize(measurement.Protocol.PostProcessList);
						this.cvPPSettingViewModel.Initialize(measurement.Protocol.PostProcessList);
						this.cellSearchViewModel.Initialize(measurement.Protocol.PostProcessList);
					}
				}
			}
		}
		private MeasurementContextViewModel measurementContextViewModel;
		public MeasurementContextViewModel MeasurementContextViewModel
		{
			get => measurementContextViewModel;
			set
			{
				if (measurementContextViewModel != null)
					measurementContextViewModel.MeasurementStatus.SatusChanged -= measurementStatus_SatusChanged;
				measurementContextViewModel = value;
				if (measurementContextViewModel != null)
					measurementContextViewModel.MeasurementStatus.SatusChanged += measurementStatus_SatusChanged;
			}
		}
		/// <summary>
		/// Needs MeasurementContextViewModel to be set first; true only while the status is Idle.
		/// </summary>
		public bool IsIdle => this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle;
		private CVPPSettingViewModel cvPPSettingViewModel = new CVPPSettingViewModel();
		public CVPPSettingViewModel CVPPSettingViewModel { get => cvPPSettingViewModel; set => cvPPSettingViewModel = value; }
		private CPfAutoAnalysisSettingViewModel cpfAutoAnalysisSettingViewModel = new CPfAutoAnalysisSettingViewModel();
		public CPfAutoAnalysisSettingViewModel CPfAutoAnalysisSettingViewModel { get => cpfAutoAnalysisSettingViewModel; set => cpfAutoAnalysisSettingViewModel = value; }
		private CellSearchViewModel cellSearchViewModel = new CellSearchViewModel();
		public CellSearchViewModel CellSearchViewModel { get => cellSearchViewModel; set => cellSearchViewModel = value; }

		/// <summary>
		/// Runs on each list update and repeats the initialization done in the Measurement setter,
		/// in the same order.
		/// </summary>
		public void PostProcessList_UpdatePostprocessEvent()
		{
			this.cpfAutoAnalysisSettingViewModel.Initialize(measurement.Protocol.PostProcessList);
			this.cvPPSettingViewModel.Initialize(measurement.Protocol.PostProcessList);
			this.cellSearchViewModel.Initialize(measurement.Protocol.PostProcessList);
		}
		private void measurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
		{
			// Tells bindings to re-read IsIdle, which is computed from the current status.
			RaisePropertyChanged("IsIdle");
		}
	} // public class PostprocessListViewModel
}
