/*
 * Builds the on-screen grid of well buttons and row and column labels for a sample container, and
 * keeps each button's enabled, ignored, analysis and sub-item flags in line with the active
 * imaging protocol. MakeControl_SelectMeasuremetnWell_SampleContainerSelected lays out button
 * sizes and positions from the attachment's well counts, and WellPlateControlIntialize calls it
 * and then picks the first selectable well. The current well and button live on
 * MeasurementViewModel, and this class reads and writes them through properties. Selection changes
 * come from the button command, from live-image footprint updates while recording, and from
 * rectangle drag selection. ControlPannel mode mostly drives IsEnabled, while Viewer mode drives
 * IsAnalysis.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Helpers;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.UI.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
	public class WellPlateViewModel : ViewModelBase
	{
		/// <summary>
		/// Set this before assigning MeasurementViewModel or MeasurementContextViewModel, because
		/// their setters read it to decide which events to subscribe to.
		/// </summary>
		public WellPlateMode WellPlateMode { get; set; }
		private bool canDragg;
		public bool CanDragg
		{
			get
			{
				return canDragg;
			}
			set
			{
				canDragg = value;
				this.RaisePropertyChanged("CanDragg");
			}
		}
		private int _rowCount;
		public int RowCount
		{
			get
			{
				return _rowCount;
			}
			set
			{
				_rowCount = value;
				this.RaisePropertyChanged("RowCount");
			}
		}
		private int _columnCount;
		public int ColumnCount
		{
			get
			{
				return _columnCount;
			}
			set
			{
				_columnCount = value;
				this.RaisePropertyChanged("ColumnCount");
			}
		}
		private IWellHandling _wellPlate;
		public IWellHandling WellPlate
		{
			get
			{
				return _wellPlate;
			}
			set
			{
				_wellPlate = value;
				this.RaisePropertyChanged("WellPlate");
			}
		}
		private MeasurementViewModel _measurementViewModel;
		/// <summary>
		/// Detaches handlers from the previous instance before swapping, so a replaced model no
		/// longer calls back into this grid. The status handler is attached only in Viewer mode,
		/// and detaching checks the mode current at reassignment.
		/// </summary>
		public MeasurementViewModel MeasurementViewModel
		{
			get
			{
				return _measurementViewModel;
			}
			set
			{
				if (_measurementViewModel != null)
				{
					_measurementViewModel.MeasurementSettingReloaded -= _measurementViewModel_MeasurementSettingReloaded;
					if (this.WellPlateMode == WellPlateMode.Viewer)
					{
						_measurementViewModel.MeasurementStatusChanged -= measurementViewModel_MeasurementStatusChanged;
					}
				}
				_measurementViewModel = value;
				if (_measurementViewModel != null)
				{
					_measurementViewModel.MeasurementSettingReloaded += _measurementViewModel_MeasurementSettingReloaded;
					if (this.WellPlateMode == WellPlateMode.Viewer)
					{
						_measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
					}
				}
			}
		}
		/// <summary>
		/// Runs after the protocol reloads. The cross join plus Number filter pairs each protocol
		/// well with the button of the same Number, rebinds the button to the new Well object,
		/// copies IsEnabled, clears the analysis flags and recomputes IsIgnored under the
		/// same-setting restriction rule. Only wells that have a sub item get a new
		/// SubItemViewModel; other buttons keep their old one. The sub item is placed by
		/// well.ArrayIndex, so button positions must match ArrayIndex.
		/// </summary>
		private void _measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
		{
			var blvms = MeasurementSetting.Wells.SelectMany(well => WellBtnViewModels, (well, bLVM) => new {well, bLVM}).Where(a => a.well.Number == a.bLVM.Number).Select(a => new {bLVM = a.bLVM, well = a.well});
			foreach (var item in blvms)
			{
				WellBtnViewModel bLVM = item.bLVM;
				Welbetor.LS.ICM.Models.ModelData.Schema.Well well = item.well;
				bLVM.Well = well;
				bLVM.IsEnabled = well.IsEnabled;
				bLVM.IsAnalysis = false;
				bLVM.CanChangedAnalysis = false;
				if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnoreUseSameSetting(bLVM.Well))
				{
					bLVM.IsIgnored = true;
				}
				else
				{
					bLVM.IsIgnored = false;
				}
				var subScentsItem = MeasurementSetting.GetSubItemByWell(well);
				if (subScentsItem != null)
				{
					SubItemViewModel item2 = new SubItemViewModel();
					item2.Source = subScentsItem;
					WellBtnViewModels[well.ArrayIndex].SubItemViewModel = item2;
				}
			}
		}

        /// <summary>
        /// Subscribed only in Viewer mode; the body is empty, so status changes do nothing here.
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
        }

        private MeasurementContextViewModel measurementContextViewModel;
		/// <summary>
		/// In ControlPannel mode this subscribes to live-image updates so the selected well follows
		/// the imaging footprint; the value must not be null in that mode.
		/// </summary>
		public MeasurementContextViewModel MeasurementContextViewModel
		{
			get
			{
				return measurementContextViewModel;
			}
			set
			{
				measurementContextViewModel = value;
				if(this.WellPlateMode == WellPlateMode.ControlPannel)
					measurementContextViewModel.MeasurementPrevirewData.LiveImageUpdated += MeasurementPrevirewData_LiveImageUpdated;
			}
		}

		public Action<SampleContainer, EAttachmentType, double, double, double> DrawWellPlateControl;

#region DevMode Irregular 2021/09 V1.8.1  CH-3_C-18_ 
		/// <summary>
		/// Builds the grid in ControlPannel mode, then chooses the initial well by protocol well
		/// count. With 1 well, that well is selected, its button is forced enabled and the grid is
		/// 1×1. With 3 wells, the first well is selected and the grid is 3×1. Otherwise the first
		/// non-ignored well is selected and the dimensions come from the container. The chosen well
		/// receives the SameSetting common items. At least one non-ignored well and button must
		/// exist, or First() throws.
		/// </summary>
		public void WellPlateControlIntialize(SampleContainer sampleContainer, AttachmentProvider attachment)
		{
			if (sampleContainer == null) return;

			MakeControl_SelectMeasuremetnWell_SampleContainerSelected(sampleContainer, CurrentWellChangedCommand, WellPlateMode.ControlPannel, attachment);
			if (sampleContainer == null || attachment == null || attachment.Attachment == null || MeasurementSetting == null || MeasurementSetting.Wells.Count==0)
				return;

			if (MeasurementSetting.Wells.Count == 1)
			{
				MeasurementSetting.SelectedWell=Wells[0];
				Wells[0].CopyCommonItem(MeasurementSetting.Wells.SameSetting);

				WellBtnViewModels[0].IsEnabled = true;
				ColumnCount = 1;
				RowCount = 1;
			}
			else if (MeasurementSetting.Wells.Count == 3)
			{
				MeasurementSetting.SelectedWell=Wells[0];
				Wells[0].CopyCommonItem(MeasurementSetting.Wells.SameSetting);

				ColumnCount = 3;
				RowCount = 1;
			}
			else
			{
				var enabledWells = Wells.Where(well => !well.IsIgnore);
				MeasurementSetting.SelectedWell=enabledWells.First();
				if (MeasurementSetting.Wells.SameSetting != null && enabledWells.Count() > 0)
					enabledWells.First().CopyCommonItem(MeasurementSetting.Wells.SameSetting);
				// Assumes the container implements IWellHandling here; otherwise WellPlate is null
				// and reading ColumnCount throws.
				WellPlate = sampleContainer as IWellHandling;
				ColumnCount = WellPlate.ColumnCount;
				RowCount = WellPlate.RowCount;
			}
			var enableFirstWell = WellBtnViewModels.Where(lb => !lb.IsIgnored);
			CurrentWellBtnViewModel = enableFirstWell.First();
			CurrentWellBtnViewModel.IsCurrentSelected = true;
			MeasurementViewModel.UpdateCurrentWell();
		}
#endregion DevMode Irregular 2021/09 V1.8.1  CH-3_C-18_ 

		/// <summary>
		/// Acts only during well-live recording in multi-well map mode, or during recording or
		/// pre-recording. When the footprint cursor leaves the current well, the well at the
		/// cursor's row and column is selected. For example, cursor (2,3) with current well (1,1)
		/// selects the well with Row 2 and Column 3. The suspend flag is true only for recording or
		/// pre-recording, so the current-well-changed event is muted there and raised during
		/// well-live recording.
		/// </summary>
		private void MeasurementPrevirewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
		{
			bool currentWellPlateViewModelIsRecordingWell =
				MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.WellLiveRecording &&
				MeasurementContextViewModel.IsMultiWellMapMode;
			bool currentWellPlateViewModelIsRecording =
				MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Recording ||
				MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreRecording;

			if (currentWellPlateViewModelIsRecordingWell ||
				currentWellPlateViewModelIsRecording)
			{
				if (e.FootPrintCursor.Row != CurrentWell.Row || e.FootPrintCursor.Col != CurrentWell.Column)
				{
					var wells=from w in Wells where w.Row==e.FootPrintCursor.Row && w.Column==e.FootPrintCursor.Col select w;
                    var wlist = wells.ToList();

                    CurrentWellChangedExcute(wells.First().Number, currentWellPlateViewModelIsRecording);
				}
			}
		}

		private ImagingProtocol _measuremtneSetting;
		/// <summary>
		/// While the protocol status is Started, this returns the running target's protocol and
		/// ignores the stored value. The setter changes only the stored value, which takes effect
		/// again once the status leaves Started.
		/// </summary>
		public ImagingProtocol MeasurementSetting
		{
            get
			{
				if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Started)
				{
					return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
				}
				else
				{
					return _measuremtneSetting;
				}
			}
			set
			{
				_measuremtneSetting = value;
			}
		}

		public Well CurrentWell
		{
			get
			{
				return MeasurementViewModel.CurrentWell;
			}
		}

		/// <summary>
		/// Forwards to MeasurementSetting, so the list switches to the running protocol's wells
		/// while a protocol is started.
		/// </summary>
		public Wells Wells
		{
			get { return MeasurementSetting.Wells; }
			set { MeasurementSetting.Wells = value; }
		}
		/// <summary>
		/// Holds no local state; the selection is shared with MeasurementViewModel.
		/// </summary>
		public WellBtnViewModel CurrentWellBtnViewModel
		{
			get
			{
				return MeasurementViewModel.CurrentWellViewModel;
			}
			set
			{
				MeasurementViewModel.CurrentWellViewModel = value;
			}
		}



		/// <summary>
		/// Rounds half up. For 8 rows and 12 columns, (int)(4+0.5)=4 and (int)(6+0.5)=6, giving
		/// well (4,6); 3 rows gives row 2. A cover-glass chamber with 2 rows uses row 2 rather than
		/// (int)1.5=1. Returns null when no well matches, and SingleOrDefault throws when several
		/// match.
		/// </summary>
		public Well GetPlateCenter(SampleContainer container)
		{
			int centerRow = (int)((double)RowCount / 2 + 0.5);
			int centerCol = (int)((double)ColumnCount / 2 + 0.5);
			if (container is CoverGlassChamber && RowCount == 2)
			{
				centerRow = 2;
			}
			return Wells.SingleOrDefault(w => w.Column == centerCol && w.Row == centerRow);
		}

		/// <summary>
		/// Re-evaluates map restrictions after the objective changes. With shared settings,
		/// restricted wells are ignored and stripped of their enabled and analysis flags, while
		/// other wells keep IsEnabled. With per-well settings, unrestricted wells are enabled only
		/// when they have at least one area. An ignored current well moves the selection, and the
		/// start-recording commands re-query CanExecute.
		/// </summary>
		public void ObjectiveLensChanged()
		{
			if (MeasurementSetting.Wells.UsesSameSettingParWell)
			{
				foreach (WellBtnViewModel item in WellBtnViewModels)
				{
					if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnoreUseSameSetting(item.Well))
					{
						item.IsIgnored = true;
						item.IsEnabled = false;
						item.IsAnalysis = false;
						item.CanChangedAnalysis = false;
					}
					else
					{
						item.IsIgnored = false;
					}
				}
			}
			else
			{
				foreach (WellBtnViewModel item in WellBtnViewModels)
				{
					if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnore(item.Well))
					{
						item.IsIgnored = true;
						item.IsEnabled = false;
						item.IsAnalysis = false;
						item.CanChangedAnalysis = false;
					}
					else
					{
						// CommandParameter holds the well Number, used as a 1-based index into
						// Wells, so Numbers must follow list order.
						if (Wells[item.CommandParameter - 1].Areas.Count > 0)
						{
							item.IsIgnored = false;
							item.IsEnabled = true;
						}
						else
						{
							item.IsIgnored = false;
							item.IsEnabled = false;
						}
					}
				}
			}

			if (CurrentWellBtnViewModel != null && CurrentWellBtnViewModel.IsIgnored)
			{
				SelectFirstEnabledWell();
            }

			MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
			MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
		}
		/// <summary>
		/// Like ObjectiveLensChanged, but leaves analysis flags alone. In per-well mode it clears
		/// every button's flags before applying the rules. When the current well stays valid it
		/// only refreshes the current well.
		/// </summary>
		public void UsesSameSettingChanged()
		{
			if (MeasurementSetting.Wells.UsesSameSettingParWell)
			{
				foreach (WellBtnViewModel item in WellBtnViewModels)
				{
					if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnoreUseSameSetting(item.Well))
					{
						item.IsIgnored = true;
						item.IsEnabled = false;
					}
					else
					{
						item.IsIgnored = false;
					}
				}
			}
			else
			{
				foreach (WellBtnViewModel item in WellBtnViewModels)
				{
					item.IsEnabled = false;
					item.IsIgnored = false;
					if (MainViewModel.Current.MapRestrictedModel.IsNeededIgnore(item.Well))
					{
						item.IsIgnored = true;
					}
					else
					{
						if (Wells[item.CommandParameter - 1].Areas.Count > 0)
						{
							item.IsEnabled = true;
						}
					}
				}
			}
			if (CurrentWellBtnViewModel != null && CurrentWellBtnViewModel.IsIgnored)
			{
				SelectFirstEnabledWell();
			}
			else
			{
                MeasurementViewModel.UpdateCurrentWell();
			}
		}

		public void ResetIsEnableOfWells()
		{
			foreach (WellBtnViewModel item in WellBtnViewModels)
			{
				item.IsEnabled = false;
			}
		}

		/// <summary>
		/// Moves the selection only when a non-ignored button exists and a current button is
		/// already set. UpdateCurrentWell runs in every case.
		/// </summary>
		public void SelectFirstEnabledWell()
		{
			var enabledWellBtnViewModels = WellBtnViewModels.Where(lb => !lb.IsIgnored);
			if (enabledWellBtnViewModels.ToList().Count != 0 && CurrentWellBtnViewModel != null)
			{
				CurrentWellBtnViewModel = enabledWellBtnViewModels.First();
				CurrentWellBtnViewModel.IsCurrentSelected = true;
				CurrentWellBtnViewModel = CurrentWellBtnViewModel;
				MeasurementViewModel.UpdateCurrentWell();
			}
			MeasurementViewModel.UpdateCurrentWell();
		}

		/// <summary>
		/// Created on first access. Its parameter is the 1-based well number.
		/// </summary>
		private DelegateCommand<int> currentWellChangedCommand;
		public ICommand CurrentWellChangedCommand
		{
			get
			{
				if (currentWellChangedCommand == null)
				{
					currentWellChangedCommand = new DelegateCommand<int>(CurrentWellChangedExcute, CurrentWellChangedCanExcute);
				}
				return currentWellChangedCommand;
			}
		}

		public bool CurrentWellChangedCanExcute(int paramter)
		{
			return true;
		}

		public void CurrentWellChangedExcute(int paramter)
		{
			CurrentWellChangedExcute(paramter, null);
		}

		/// <summary>
		/// A non-null suspend value overrides MeasurementViewModel.suspendCurrentWellChangedEvent
		/// for this call only, and the original is restored afterwards; null leaves the flag
		/// untouched. The current area is deselected even when the target well is ignored and the
		/// selection does not change.
		/// </summary>
		public void CurrentWellChangedExcute(int paramter, bool? suspendCurrentWellChangeEvent)
		{
			bool origin = MeasurementViewModel.suspendCurrentWellChangedEvent;
			if (suspendCurrentWellChangeEvent != null)
			{
				MeasurementViewModel.suspendCurrentWellChangedEvent = suspendCurrentWellChangeEvent.Value;
			}
			MeasurementViewModel.NonSelectedCurrentArea();
			if (!MeasurementSetting.Wells[paramter - 1].IsIgnore)
			{
				CurrentWellBtnViewModel=WellBtnViewModels[paramter - 1];	
			}
			if (suspendCurrentWellChangeEvent != null)
			{
				MeasurementViewModel.suspendCurrentWellChangedEvent = origin;
			}
		}

		#region View Select.

		/// <summary>
		/// Per-well mode only: the current well's button is enabled exactly when its first area has
		/// at least one field.
		/// </summary>
		public void RecSetViewModel_CurrentAreaFieldChanged(object sender, EventArgs e)
		{
			if (!MeasurementSetting.Wells.UsesSameSettingParWell)
			{
				if (CurrentWell.Areas.Count > 0 && CurrentWell.Areas.First().Fields.Count>0)
				{
					WellBtnViewModels[CurrentWell.ArrayIndex].IsEnabled = true;
				}
				else
				{
					WellBtnViewModels[CurrentWell.ArrayIndex].IsEnabled = false;
				}
			}
		}

		/// <summary>
		/// Per-well mode only, and only when the button and well counts match. Buttons whose well
		/// has no areas are disabled; no button is enabled here.
		/// </summary>
		public void RecSetViewModel_AllWellAllAreaCleared(object sender, EventArgs e)
		{
			if (!MeasurementSetting.Wells.UsesSameSettingParWell)
			{
				if (WellBtnViewModels.Count == MeasurementSetting.Wells.Count)
				{
					foreach (WellBtnViewModel item in WellBtnViewModels)
					{
						if (Wells[item.ArrayIndex].Areas.Count == 0)
						{
							WellBtnViewModels[item.ArrayIndex].IsEnabled = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears old buttons and labels first, so an early return leaves an empty grid. Defaults
		/// are 30 px buttons with font 12. Containers implementing IWellHandling with wells shrink
		/// by total count: above 384 wells, 7 px buttons, 14 px labels and labels on every second
		/// row and column; above 96, 14 px; above 24, 24 px. Any other container becomes one row of
		/// allWellNumber buttons, rectangular when the first holder is rectangular.
		/// </summary>
		public void MakeControl_SelectMeasuremetnWell_SampleContainerSelected(SampleContainer sampleContainer, ICommand commnad, WellPlateMode wellPlateMode, AttachmentProvider attachment)
		{
			ResetData();
			if (sampleContainer == null || attachment.Attachment == null)
				return;
			int rows, cols, buttonsOnXAxis, buttonsOnYAxis, colCount;
			int allWellNumber = attachment.GetWellsCount(sampleContainer);
			var wellCounts = attachment.GetColRowCount(sampleContainer);
			cols = wellCounts.Item1;
			rows = wellCounts.Item2;

			ShapeType shape = ShapeType.Circle;
			Offset = 15;
			OffsetContainerSite = 5;
			ButtonWidth = 30;
			ButtonHeight = 30;
			IndexWidth = 30;
			IndexHeight = 30;
			FontSize = 12;

			if (sampleContainer is IWellHandling && (sampleContainer as IWellHandling).WellCount!=0)			
			{
				var iwellHandle = sampleContainer as IWellHandling;
				shape = iwellHandle.WellShape;
				buttonsOnXAxis = cols;
				buttonsOnYAxis = rows;
				colCount = iwellHandle.ColumnCount;
				if (allWellNumber > 384)
				{
					ButtonWidth = 7;
					ButtonHeight = 7;
					IndexWidth = 14;
					IndexHeight = 14;
					buttonsOnXAxis = cols / 2;
					buttonsOnYAxis = rows / 2;
					FontSize = 8;
				}
				else if (allWellNumber > 96)
				{
					ButtonWidth = 14;
					ButtonHeight = 14;
					IndexWidth = 14;
					IndexHeight = 14;
					FontSize = 10;
				}
				else if (allWellNumber > 24)
				{
					ButtonWidth = 24;
					ButtonHeight = 24;
					IndexWidth = 24;
					IndexHeight = 24;
					FontSize = 10;
				}
			}
			else
			{
				rows = 1;
				cols = allWellNumber;
				buttonsOnXAxis = allWellNumber;
				buttonsOnYAxis = rows;
				colCount = allWellNumber;
				if (attachment.HolderInfoList[0].Shape==ShapeEnum.Rectangle)
					shape = ShapeType.Rectangle;
			}

			// Buttons are created row by row. wellNumber runs from 1 to rows*cols and indexes
			// Wells, so Wells needs at least that many entries in the same order. index = col /
			// colCount adds a 5 px gap per block of container columns. With cols 6 and colCount 3,
			// column 4 gets index 1 and X = 4*30+15+5 = 140.
			int wellNumber = 0;
			for (int row = 0; row < rows; row++)
			{
				for (int col = 0; col < cols; col++)
				{
					wellNumber += 1;
					WellBtnViewModel btnLableViewModel = new WellBtnViewModel();
					btnLableViewModel.WellPlateMode = wellPlateMode;
					btnLableViewModel.WellCommand = commnad;
					btnLableViewModel.CommandParameter = Wells[wellNumber - 1].Number;
					btnLableViewModel.Row = row + 1;
					btnLableViewModel.Col = col + 1;
					int index = col / colCount;
					btnLableViewModel.X = col * ButtonWidth + Offset + OffsetContainerSite * index;
					btnLableViewModel.Y = row * ButtonHeight + Offset;
					btnLableViewModel.Width = ButtonWidth;
					btnLableViewModel.Height = ButtonHeight;
					btnLableViewModel.Shape = shape;
					btnLableViewModel.Well = Wells[wellNumber - 1];
					btnLableViewModel.CanChangedAnalysis = false;
					WellBtnViewModels.Add(btnLableViewModel);
				}
			}

			// The step is 1 normally and 2 in the above-384 branch, where cols/2 labels are made.
			// For 48 columns the labels read 1, 3, 5 and so on, 14 px apart, and each spans two 7
			// px buttons.
			int indexStepX = cols / buttonsOnXAxis;
			WellTableWellIndexViewModels.Clear();
			for (int i = 0; i < buttonsOnXAxis; i++)
			{
				WellTableWellIndexViewModel indexTable_LB = new WellTableWellIndexViewModel();
				indexTable_LB.Width = IndexWidth;					//Well number Digit, string length. Col
				int index = i * indexStepX / colCount;
				indexTable_LB.Height = Offset;						// Offset=15,
				indexTable_LB.CanvasLeft = IndexWidth * i + Offset + OffsetContainerSite * index;
				indexTable_LB.CanvasTop = 0;
				indexTable_LB.Label = ((i * indexStepX) + 1).ToString();
				indexTable_LB.FontSize = FontSize;
				WellTableWellIndexViewModels.Add(indexTable_LB);
			}
			// Row labels are letters for the 0-based row index times the step, so with step 2 they
			// read A, C, E and so on.
			int indexStepY = rows / buttonsOnYAxis;
			for (int i = 0; i < buttonsOnYAxis; i++)
			{
				WellTableWellIndexViewModel indexTable_LB = new WellTableWellIndexViewModel();
				indexTable_LB.Width = Offset;
				indexTable_LB.Height = IndexHeight;     //Well number Digit, string length. row

				indexTable_LB.CanvasLeft = 0;
				indexTable_LB.CanvasTop = IndexHeight * i + Offset; // Offset=15, 
				indexTable_LB.Label = GetColumnName(i * indexStepY);
				indexTable_LB.FontSize = FontSize;
				WellTableWellIndexViewModels.Add(indexTable_LB); 
			}

            // Width adds 1.1×Offset of margin plus one gap per container block (integer division).
            // For 12 columns of 30 px and colCount 12: 360 + 16.5 + 5 = 381.5.
            CanvasWidth = ButtonWidth * cols + Offset * 1.1 + cols / colCount * OffsetContainerSite;
            CanvasHeight = ButtonHeight * rows + Offset * 1.1;
			// The size properties are plain auto properties, so the bound view learns of the new
			// layout only through these notifications.
			this.RaisePropertyChanged("Visibility");
			this.RaisePropertyChanged("WellBtnViewModels");
			this.RaisePropertyChanged("CanvasWidth");
			this.RaisePropertyChanged("CanvasHeight");
		}

		/// <summary>
		/// Converts a 0-based index to spreadsheet-style letters (65 is 'A'). Trace for 26: 26%26=0
		/// gives "A" and index becomes 0; then "A" is prepended to give "AA" and index becomes -1,
		/// which stops the loop. So 0→A, 25→Z, 27→AB.
		/// </summary>
		private string GetColumnName(int index)
		{
			var result = "";
			do
			{
				result = Convert.ToChar(index % 26 + 65).ToString() + result;
				index = index / 26 - 1;
			}
			while (index != -1);
			return result;
		}

		public void ResetData()
		{
			WellBtnViewModels.Clear();
			WellTableWellIndexViewModels.Clear();
		}

		#region [ Pic ]

		/// <summary>
		/// Layout values are written by the grid builder. Apart from the canvas size it raises,
		/// they notify no bindings.
		/// </summary>
		public double CanvasWidth { get; set; }
		public double CanvasHeight { get; set; }
		public double ButtonWidth
		{
			get;
			set;
		}
		public double ButtonHeight
		{
			get;
			set;
		}
		public double IndexWidth
		{
			get;
			set;
		}
		public double IndexHeight
		{
			get;
			set;
		}

		public double Offset
		{
			get;
			set;
		}
		public double OffsetContainerSite
		{
			get;
			set;
		}

		public int FontSize { get; set; }
		/// <summary>
		/// Position in this list is used as ArrayIndex and as well Number minus 1 elsewhere, so its
		/// order must match Wells.
		/// </summary>
		private ObservableCollection<WellBtnViewModel> wellBtnViewModels = new ObservableCollection<WellBtnViewModel>();
		public ObservableCollection<WellBtnViewModel> WellBtnViewModels
		{
			get
			{
				return wellBtnViewModels;
			}
			set
			{
				wellBtnViewModels = value;
			}
		}

		private ObservableCollection<WellTableWellIndexViewModel> wellTableWellIndexViewModels = new ObservableCollection<WellTableWellIndexViewModel>();
		public ObservableCollection<WellTableWellIndexViewModel> WellTableWellIndexViewModels
		{
			get
			{
				return wellTableWellIndexViewModels;
			}
			set
			{
				wellTableWellIndexViewModels = value;
			}
		}

		public SubItemViewModel SlectedSubItemViewModel { get; set; }

		/// <summary>
		/// Drag selection uses each button's rectangle. In ControlPannel mode with shared settings,
		/// overlapped buttons are enabled. In Viewer mode, overlapped buttons become analysis
		/// targets only when CanChangedAnalysis is set. Other combinations change nothing.
		/// </summary>
		public void SelectWells(Rect selection)
		{
			if (this.WellPlateMode == WellPlateMode.ControlPannel && MeasurementSetting.Wells.UsesSameSettingParWell)
			{
				foreach (WellBtnViewModel wellBtnModel in WellBtnViewModels)
				{
					Rect wellRect = new Rect(wellBtnModel.X, wellBtnModel.Y, wellBtnModel.Width, wellBtnModel.Height);
					Rect intersect = Rect.Intersect(selection, wellRect);

					if (intersect != Rect.Empty)
					{
						wellBtnModel.IsEnabled = true;
					}
				}
			}
			else if (this.WellPlateMode == WellPlateMode.Viewer)
			{
				foreach (WellBtnViewModel wellBtnModel in WellBtnViewModels)
				{
					Rect wellRect = new Rect(wellBtnModel.X, wellBtnModel.Y, wellBtnModel.Width, wellBtnModel.Height);
					Rect intersect = Rect.Intersect(selection, wellRect);

					if (wellBtnModel.CanChangedAnalysis && intersect != Rect.Empty)
					{
						wellBtnModel.IsAnalysis = true;
					}
				}
			}
		}

		/// <summary>
		/// Mirror of SelectWells. In Viewer mode it clears IsAnalysis on overlapped buttons
		/// regardless of CanChangedAnalysis.
		/// </summary>
		public void NonSelectWells(Rect selection)
		{
			if (this.WellPlateMode == WellPlateMode.ControlPannel && MeasurementSetting.Wells.UsesSameSettingParWell)
			{
				foreach (WellBtnViewModel wellBtnModel in WellBtnViewModels)
				{
					Rect wellRect = new Rect(wellBtnModel.X, wellBtnModel.Y, wellBtnModel.Width, wellBtnModel.Height);
					Rect intersect = Rect.Intersect(selection, wellRect);

					if (intersect != Rect.Empty)
					{
						wellBtnModel.IsEnabled = false;
					}
				}
			}
			else if (this.WellPlateMode == WellPlateMode.Viewer)
			{
				foreach (WellBtnViewModel wellBtnModel in WellBtnViewModels)
				{
					Rect wellRect = new Rect(wellBtnModel.X, wellBtnModel.Y, wellBtnModel.Width, wellBtnModel.Height);
					Rect intersect = Rect.Intersect(selection, wellRect);

					if (intersect != Rect.Empty)
					{
						wellBtnModel.IsAnalysis = false;
					}
				}
			}
		}

		private Dictionary<int, bool> DicIsEnable;
		private Dictionary<int, SubItemViewModel> DicSubItem;

		/// <summary>
		/// Snapshots each button's enabled state and sub item, keyed by ArrayIndex, when a drag
		/// starts. Add throws if two buttons share an ArrayIndex.
		/// </summary>
		public void MouseDown_Process()
		{
			DicIsEnable = new Dictionary<int, bool>();
			DicSubItem = new Dictionary<int, SubItemViewModel>();
			foreach (WellBtnViewModel wellBtnModel in WellBtnViewModels)
			{
				int index = wellBtnModel.ArrayIndex;
				bool enable = wellBtnModel.IsEnabled;
				SubItemViewModel svm = wellBtnModel.SubItemViewModel;
				DicIsEnable.Add(index, enable);
				DicSubItem.Add(index, svm);
			}
		}
		/// <summary>
		/// Drops only the enabled-state snapshot; the sub-item snapshot stays until the next mouse
		/// down.
		/// </summary>
		public void MouseUp_Process()
		{
			DicIsEnable = null;
		}

		/// <summary>
		/// Does nothing without a protocol or when sub items are keyed by WELL. Otherwise it
		/// attaches a new SubItemViewModel for every well that has a sub item, and other buttons
		/// keep their current one.
		/// </summary>
		public void SetSpecialSettingPastViewer(ImagingProtocol mes)
		{
			if (mes == null || mes.SubItemKeyMode == ESubItemKeyMode.WELL)
			{
				return;
			}

			foreach (WellBtnViewModel bLVM in wellBtnViewModels)
			{
				MeasurementSettingSubItem subItem = mes.GetSubItemByWell(bLVM.Well);
				if (subItem != null)
				{
					SubItemViewModel item2 = new SubItemViewModel();
					item2.Source = subItem;
					bLVM.SubItemViewModel = item2;
				}
			}
		}
		#endregion
		#endregion

		#region Reset WellIsEnable

		/// <summary>
		/// With per-well settings, a button is enabled exactly when its well has areas; with shared
		/// settings, every button is disabled. Sub items are cleared in both cases, then the
		/// recording commands re-query CanExecute.
		/// </summary>
		public void ResetIsEnabled()
		{
			foreach (WellBtnViewModel bVM in WellBtnViewModels)
			{
				if (!MeasurementSetting.Wells.UsesSameSettingParWell)
				{
					if (bVM.Well.Areas.Count > 0)
					{
						bVM.IsEnabled = true;
					}
					else
					{
						bVM.IsEnabled = false;
					}
				}
				else
				{
					bVM.IsEnabled = false;
				}
				bVM.SubItemViewModel = null;
			}
			MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
			MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Enables every button only under shared settings, but clears sub items in both modes.
		/// </summary>
		public void AllSelectIsEnabled()
		{
			foreach (WellBtnViewModel bVM in WellBtnViewModels)
			{
				if (MeasurementSetting.Wells.UsesSameSettingParWell)
				{
					bVM.IsEnabled = true;
				}
				bVM.SubItemViewModel = null;
			}
			MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
			MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
		}
		#endregion

		#region Reset WellIsSelected Property for Enable Start Button.
		/// <summary>
		/// Clears every analysis flag and lets the analysis start commands re-query CanExecute.
		/// </summary>
		public void ResetIsAnalyze()
		{
			foreach (WellBtnViewModel bVM in WellBtnViewModels)
			{
				bVM.IsAnalysis = false;
			}

			MainViewModel.Current.MainCommands.StartPreAnalysisCommand.RaiseCanExecuteChanged();
			MainViewModel.Current.MainCommands.StartPastAnalysisCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Marks only buttons that allow it, since IsAnalysis copies CanChangedAnalysis.
		/// </summary>
		public void AllSelectIsAnalyze()
		{
			foreach (WellBtnViewModel bVM in WellBtnViewModels)
			{
				bVM.IsAnalysis = bVM.CanChangedAnalysis;
			}

			MainViewModel.Current.MainCommands.StartPreAnalysisCommand.RaiseCanExecuteChanged();			
			MainViewModel.Current.MainCommands.StartPastAnalysisCommand.RaiseCanExecuteChanged();
		}

		public void CloseViewerWindow()
		{
			WellBtnViewModels.Clear();
		} 

		/// <summary>
		/// Every button receives the same SubItemViewModel instance.
		/// </summary>
		public void ResetSubmItems(SubItemViewModel NormalSubItem)
		{
			foreach (WellBtnViewModel bVM in WellBtnViewModels)
			{
			    bVM.SubItemViewModel = NormalSubItem;
			}
		}

		/// <summary>
		/// Matches the deleted sub item by reference. Each matching button falls back to the normal
		/// item, and its well's entry is removed from the protocol's sub-item dictionary.
		/// </summary>
		public void ReSettingSubItemByDeleteSubItemCommand(SubItemViewModel deleteSubItem, SubItemViewModel NormalSubItem)
		{
			foreach (WellBtnViewModel bVM in WellBtnViewModels)
			{
			    if (bVM.SubItemViewModel == deleteSubItem)
			    {
			        bVM.SubItemViewModel = NormalSubItem;
			        MeasurementSetting.WellSubItemDic.Remove(bVM.Well);
			    }
			}
		}

		/// <summary>
		/// Applies the selected sub item under per-well settings, or under shared settings when the
		/// button is enabled. A null Source removes the well's dictionary entry instead of adding
		/// one. Other buttons lose their sub item and entry. SlectedSubItemViewModel must be set
		/// when the first branch runs.
		/// </summary>
		private void SetSubItem(WellBtnViewModel bLVM)
		{
			if (MeasurementViewModel == null)
			{
				return;
			}

			if (MeasurementSetting.Wells.UsesSameSettingParWell == false || (bLVM.IsEnabled == true && MeasurementSetting.Wells.UsesSameSettingParWell == true))
			{
				bLVM.SubItemViewModel = SlectedSubItemViewModel;
				if (SlectedSubItemViewModel.Source != null)
				{
					MeasurementViewModel.AddWellSubItemDic(bLVM.Well, SlectedSubItemViewModel.Source);
				}
				else
				{
					MeasurementViewModel.RemoveWellSubItemDic(bLVM.Well);
				}
			}
			else
			{
				bLVM.SubItemViewModel = null;
				MeasurementViewModel.RemoveWellSubItemDic(bLVM.Well);
			}

		}

		/// <summary>
		/// Defaults to allowing every well; callers may assign a different predicate.
		/// </summary>
		public Func<WellBtnViewModel, bool> ChangeAnalysisFlagFunc = item => true;
		
		#endregion
	}
}
