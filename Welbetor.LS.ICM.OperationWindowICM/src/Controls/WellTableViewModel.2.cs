/*
 * Lays out a microplate as a grid of cell view models plus row and column label cells, fills each
 * cell with one statistic from the feature database at the current time point, and colors
 * non-ignored cells as a gray-to-pink heat map. InitializationWellInformation builds the geometry,
 * the selected statistic column drives reloading through its setter, and rectangle selection,
 * color assignment and WellKey lists all work on the same cell collection. Chart and image
 * refreshes are delegates handed in by InitializationUpdateUIElement, which must run before
 * WellNumberImageView, IsCheckedChart1-3 or UpdateUIElementByMouseDrag are used. Measurement and
 * ViewerViewModel must be assigned before the database or time-point members are touched.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using GalaSoft.MvvmLight;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight.Command;
using System.Threading;
using System.Windows.Interop;
using Microsoft.Practices.ServiceLocation;

using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using IFeatureColumn = Welbetor.LS.ICM.Analysis.DBManager.ColumnInfo;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
	public class WellTableViewModel : ViewModelBase
	{
		#region Membersdrag

		private bool isBusy;
        /// <summary>
        /// Colors handed out in turn to selected wells by SetEachColor; swapped for an all-yellow
        /// list of the same length while analysis is hidden, and replaced with the first thumbnail
        /// chart's list on resume.
        /// </summary>
        public List<Color> minColorList;

        /// <summary>
        /// Clones of the cells taken by HideWellInformation_forNoAnalysisMode so
        /// ResumeWellInformation_forNoAnalysisMode can put back values, selection and ignored
        /// state; empty otherwise.
        /// </summary>
        private List<WellTableWellContentViewModel> wellTableWellContentViewModel = new List<WellTableWellContentViewModel>();

        private Random cRandom = new Random();
		private CancellationTokenSource cts = new CancellationTokenSource();

		private ObservableCollection<WellTableWellContentViewModel> wellTableWellContentViewModels = new ObservableCollection<WellTableWellContentViewModel>();

		private ObservableCollection<WellTableWellIndexViewModel> wellTableWellIndexViewModels = new ObservableCollection<WellTableWellIndexViewModel>();

		/// <summary>
		/// 40 x 40 is the empty-plate size that Reset also restores.
		/// </summary>
		private double plateWidth = 40;
        private double plateHeight = 40;

		private int wellNumberImageView = 1;

        private MeasurementPrevirewData measurementPrevirewData;

		private MeasurementViewModel measurementViewModel;

		private bool draggMode = false;

        private bool isCheckedChart1 = false;
        private bool isCheckedChart2 = false;
        private bool isCheckedChart3 = false;

		/// <summary>
		/// Statistic columns offered for display; SelectedStaColumn is expected to be one of these
		/// or null.
		/// </summary>
		private List<IFeatureColumn> staColumnsList = new List<IFeatureColumn>();
        public IFeatureColumn selectedStaColumn;
		private bool isOnMouseStackPanel = false;
        private bool isOutMouseStackPanel = true;

		#endregion
		#region Operations

		/// <summary>
		/// Rebuilds both cell collections from the container's column and row counts, then reloads
		/// values if a feature database exists. For 1536 wells (e.g. 48 columns x 32 rows) cells
		/// are 20 x 10 and only every second row and column gets a label twice as large, so there
		/// are 24 column labels "1", "3", "5"… and 16 row labels "A", "C", "E"….
		/// </summary>
		public void InitializationWellInformation(SampleContainer sampleContainer, AttachmentProvider attachment)
        {
            // Missing input returns without touching the existing grid.
            if(attachment == null || attachment.Attachment == null || sampleContainer == null)
            {
                return;
            }

            double width, height, indexWidth, indexHeight;
            int fontSize, colCount, rowCount, colLoopCount, rowLoopCount;
            // Containers that do not expose wells, or report zero, are drawn as one row holding
            // GetWellsCount cells.
            if (sampleContainer is IWellHandling && (sampleContainer as IWellHandling).WellCount != 0)
            {
                Tuple<int, int> colRowNumber = attachment.GetColRowCount(sampleContainer);
                colCount = colRowNumber.Item1;
                rowCount = colRowNumber.Item2;

                if (colCount * rowCount == 1536)
                {
                    width = 20;
                    height = 10;
                    fontSize = 8;

                    rowLoopCount = rowCount / 2;
                    colLoopCount = colCount / 2;

                    indexWidth = width * 2;
                    indexHeight = height * 2;
                }
                else if (colCount * rowCount == 384)
                {
                    width = 25;
                    height = 15;
                    fontSize = 10;

                    rowLoopCount = rowCount;
                    colLoopCount = colCount;

                    indexWidth = width;
                    indexHeight = height;
                }
                else
                {
                    width = 30;
                    height = 20;
                    fontSize = 12;

                    rowLoopCount = rowCount;
                    colLoopCount = colCount;

                    indexWidth = width;
                    indexHeight = height;
                }
            }
            else
            {
                rowCount = 1;

                colCount = attachment.GetWellsCount(sampleContainer);

                width = 30;
                height = 20;
                fontSize = 14;

                rowLoopCount = rowCount;
                colLoopCount = colCount; 

                indexWidth = width;
                indexHeight = height;
            }

            // Row 0 and column 0 of the canvas hold labels, so every cell is offset by one cell
            // size. WellNumber is 1-based and row-major: with 24 columns, row 2 column 3 gives 3 +
            // 24 * 1 = 27. Cells start ignored and gray until the protocol or live data enables
            // them.
            this.WellTableWellContentViewModels.Clear();
			for (int i = 0; i < rowCount; i++)
			{
				for (int j = 0; j < colCount; j++)
				{
					var wellContent = new WellTableWellContentViewModel();
					wellContent.Col = j + 1;
					wellContent.Row = i + 1;
                    wellContent.Width = width;
                    wellContent.Height = height;
					wellContent.CanvasLeft = width * (j + 1);
                    wellContent.CanvasTop = height * (i + 1);
                    wellContent.WellNumber = wellContent.Col + colCount * (wellContent.Row - 1);
					wellContent.HeatMapBrush = Brushes.LightGray;
                    wellContent.FontSize = fontSize;
                    wellContent.IsIgnored = true;

					this.WellTableWellContentViewModels.Add(wellContent);
				}
			}

            // Step between column labels: 2 in the 1536 layout, 1 otherwise.
            int colLoop2 = colCount / colLoopCount;
			this.WellTableWellIndexViewModels.Clear();
            for (int i = 0; i < colLoopCount; i++)
			{
                WellTableWellIndexViewModel wellContent = new WellTableWellIndexViewModel();
                wellContent.Width = indexWidth;
                wellContent.Height = height;
                wellContent.CanvasLeft = indexWidth * i + width;
                wellContent.CanvasTop = 0;
                wellContent.Label = (i * colLoop2 + 1).ToString(); 
                this.WellTableWellIndexViewModels.Add(wellContent); 
			}

            // Row labels are letters; GetColumnName turns the 0-based row index into "A", "B", …
            // "Z", "AA".
            int rowLoop2 = rowCount / rowLoopCount;
            for (int i = 0; i < rowLoopCount; i++)
            {
                WellTableWellIndexViewModel wellContent = new WellTableWellIndexViewModel();
                wellContent.Width = width;
                wellContent.Height = indexHeight;
                wellContent.CanvasLeft = 0;
                wellContent.CanvasTop = indexHeight * i + height;
                wellContent.Label = GetColumnName(i * rowLoop2); 
                this.WellTableWellIndexViewModels.Add(wellContent);
            }

            // The extra cell in each direction is the label strip, e.g. 24 columns of width 25
            // give a plate 625 wide.
            this.PlateWidth = width * (colCount + 1);
            this.PlateHeight = height * (rowCount + 1);

            // FeatureDB dereferences Measurement, so Measurement must already be set here.
            if (FeatureDB != null) this.UpdateWellTableValue();  
        }

        public void InitializationWellInformationCurrentViewSampleContainerSelected()
        {
        }

        /// <summary>
        /// Clears every cell to ignored gray, then reloads the column list from the database or
        /// empties it. ImagingProtocol.Wells must hold an entry for each WellNumber, or the
        /// indexing throws.
        /// </summary>
        public void InitializeWellInformation()
        {
            foreach (WellTableWellContentViewModel c in WellTableWellContentViewModels)
            {
                Well well = ImagingProtocol.Wells[c.WellNumber - 1];

                c.DataValue = null;
                c.IsSelected = false;
                c.IsIgnored = true;
                c.HeatMapBrush = Brushes.LightGray;
            }
            if (FeatureDB != null)
            {
                this.StaColumnsList = GetSTAColumnList();

                // The reloaded list holds fresh column objects, so the previous choice is found
                // again by its table, column, feature type and group function; if none matches the
                // first column is taken, or null for an empty list.
                var beforeSelectedColumn = SelectedStaColumn;
                // Setting null first makes the later assignment always go through the setter,
                // which reloads values; UpdateWellTableValue returns at once for null.
                SelectedStaColumn = null;
                var column = StaColumnsList.Where(item =>
                {
                    if (beforeSelectedColumn != null)
                    {
                        if (item.STATargetTableID == beforeSelectedColumn.STATargetTableID
                            && item.STATargetColumnID == beforeSelectedColumn.STATargetColumnID
                            && item.FeatureType == beforeSelectedColumn.FeatureType
                            && item.GroupFunction == beforeSelectedColumn.GroupFunction)
                        {
                            return true;
                        }
                    }
                    return false;
                }).FirstOrDefault();
                this.SelectedStaColumn = column == null ? this.StaColumnsList.FirstOrDefault() : column;
            }
            else this.ClearColumns();
        }

        /// <summary>
        /// Same reset, except each cell's ignored flag comes from the protocol: a well is ignored
        /// when marked ignored or not enabled. The previous column is kept when the new list
        /// contains it, otherwise the first column is selected.
        /// </summary>
        public void InitializeWellInformation_IsEnabledToIgnored()
        {
            List<WellTableWellContentViewModel> list = WellTableWellContentViewModels.ToList();

            foreach (WellTableWellContentViewModel c in list)
            {
                Well well = ImagingProtocol.Wells[c.WellNumber - 1];

                c.DataValue = null;
                c.IsSelected = false;
                c.IsIgnored = well.IsIgnore || !well.IsEnabled;
            }

            if (FeatureDB != null)
            {
                this.StaColumnsList = GetSTAColumnList();
                if (!this.StaColumnsList.Contains(this.SelectedStaColumn)) this.SelectedStaColumn = StaColumnsList.FirstOrDefault();
            }
            else this.ClearColumns();

            this.UpdateHeatMapColor();
        }

        /// <summary>
        /// Snapshots the cells for a later resume, blanks their values and selection, turns all
        /// selection colors yellow and recolors the map.
        /// </summary>
        public void HideWellInformation_forNoAnalysisMode()
        {
            this.wellTableWellContentViewModel.Clear();
            foreach (WellTableWellContentViewModel c in WellTableWellContentViewModels)
            {
                wellTableWellContentViewModel.Add((WellTableWellContentViewModel)c.Clone());

                Well well = ImagingProtocol.Wells[c.WellNumber - 1];
                c.DataValue = null;
                c.IsSelected = false;
                c.IsIgnored = well.IsIgnore || !well.IsEnabled;
            }

            var yellowColorList = new List<Color>();
            for (int i = 0; i < minColorList.Count; i++) yellowColorList.Add(Colors.Yellow);
            minColorList = yellowColorList;

            this.UpdateHeatMapColor();
        }

        /// <summary>
        /// Copies the snapshot back by WellNumber onto the cells of
        /// MainViewModel.Current.WellTableViewModel, then clears the snapshot and restores colors
        /// from the first thumbnail chart.
        /// </summary>
        public void ResumeWellInformation_forNoAnalysisMode()
        {
            foreach (WellTableWellContentViewModel c in this.wellTableWellContentViewModel)
            {
                for (int i = 0; i < MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels.Count; i++)
                {
                    if (c.WellNumber == MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels[i].WellNumber)
                    {
                        MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels[i].DataValue = c.DataValue;
                        MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels[i].IsSelected = c.IsSelected;
                        MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels[i].IsIgnored = c.IsIgnored;
                    }
                }
            }
            this.wellTableWellContentViewModel.Clear();

            minColorList = MainViewModel.Current.ThumbnailChartViewModel1.minColorList;
            this.UpdateHeatMapColor();
        }

        /// <summary>
        /// Returns the columns of the "WellTimeDataStatistics" table that have no group function or
        /// one of the three value-based group functions; other aggregates are filtered out. Returns
        /// null without a database.
        /// </summary>
        private List<IFeatureColumn> GetSTAColumnList()
		{
			if (FeatureDB == null) return null;

            var viewGroupFuncList = new List<GroupFunctionType>()
			{
				GroupFunctionType.Value,
                GroupFunctionType.ValueSortIndex,
                GroupFunctionType.ValueSortIndexPercentile 
			};

            Func<IFeatureColumn, bool> filterFunc1 = item =>
            {
                return item.GroupFunction == null ||  viewGroupFuncList.Contains(item.GroupFunction.Value);
            };

			return FeatureDB.GetColumnInfo("WellTimeDataStatistics", true, new List<Func<IFeatureColumn, bool>> { filterFunc1 });
		}

		/// <summary>
		/// Empties the grid and column list and shrinks the plate back to its 40 x 40 default;
		/// T_Max is raised so bound limits refresh.
		/// </summary>
		public void Reset()
		{
			this.ClearWellTable();
			this.ClearColumns();

            this.RaisePropertyChanged("T_Max");

			this.PlateWidth = 40;
			this.PlateHeight= 40;
		}

        private void ClearWellTable()
        {
			this.WellTableWellContentViewModels.Clear();
			this.WellTableWellIndexViewModels.Clear();
		}

		/// <summary>
		/// Assigning null through the setter raises the selection and caption notifications without
		/// reloading, since UpdateWellTableValue returns on null.
		/// </summary>
		private void ClearColumns()
		{
			this.StaColumnsList.Clear();

			this.StaColumnsList = new List<IFeatureColumn>();
			this.SelectedStaColumn = null;
		}

		/// <summary>
		/// Stores the callbacks that refresh the image view, gate chart and three thumbnail charts,
		/// plus queries for each chart's color state. Several setters and
		/// UpdateUIElementByMouseDrag invoke these without null checks.
		/// </summary>
		public void InitializationUpdateUIElement(
			Action<int> actWellChnaged,
			Action actImageThnumnail,
			Action actGateChart,
            Action actThumbnail1,
            Action actThumbnail2,
            Action actThumbnail3,
            Func<bool> getColorStatusChart1,
            Func<bool> getColorStatusChart2,
            Func<bool> getColorStatusChart3) 
		{
			this.UpdateImageViewByWellChanged = actWellChnaged;
			this.UpdateImageViewThumbnail = actImageThnumnail;
			this.UpdateGateChart = actGateChart;
            this.UpdateChartThumbnail1 = actThumbnail1;
            this.UpdateChartThumbnail2 = actThumbnail2;
            this.UpdateChartThumbnail3 = actThumbnail3;
            this.GetColorStausChartThumnail1 = getColorStatusChart1;
            this.GetColorStausChartThumnail2 = getColorStatusChart2;
            this.GetColorStausChartThumnail3 = getColorStatusChart3;
		}

		/// <summary>
		/// Converts a 0-based index to letters in bijective base 26. For 27: remainder 1 gives "B",
		/// 27 / 26 - 1 = 0; remainder 0 prepends "A" giving "AB", 0 / 26 - 1 = -1 stops. So 0 is
		/// "A", 25 "Z" and 26 "AA".
		/// </summary>
		private string GetColumnName(int index)
		{
			string retStr = "";
			var remainder = 0;
			var cycleCount = index;
			do
			{
				remainder = cycleCount % (26);
				retStr = Convert.ToChar(remainder + 65).ToString() + retStr;
				cycleCount = (int)(cycleCount / 26) - 1;
			} while (cycleCount != -1);

			return retStr;
		}

		/// <summary>
		/// Nothing is loaded until a statistic column is chosen.
		/// </summary>
		public void UpdateWellTableValue()
		{
			if (SelectedStaColumn == null) return;

            FeatureDBAcess();
		}

		/// <summary>
		/// Max and Min skip null values; when no non-ignored cell has a value both are null and
		/// those cells turn gray. Ignored cells are not repainted here.
		/// </summary>
		private void UpdateHeatMapColor()
		{
            var max = WellTableWellContentViewModels_NonIngore.Max(item => item.DataValue);
            var min = WellTableWellContentViewModels_NonIngore.Min(item => item.DataValue);

			if (!max.HasValue || !min.HasValue)
			{
				foreach (var well in WellTableWellContentViewModels_NonIngore) well.HeatMapBrush = new SolidColorBrush(Colors.LightGray);
				return;
			}

			decimal maxValue = max.Value;
			decimal minValue = min.Value;
			Color colorD = Colors.LightGray;
			Color colorMax = Colors.DeepPink;

			var mR = colorMax.R;
			var mG = colorMax.G;
			var mB = colorMax.B;
			var kR = colorD.R;
			var kG = colorD.G;
			var kB = colorD.B;

			// All values equal gives no range to normalize, so every non-ignored cell is gray and
			// labels are left as they were.
			if (maxValue - minValue == 0)
			{
                foreach (var well in WellTableWellContentViewModels_NonIngore) well.HeatMapBrush = new SolidColorBrush(colorD);
			}
			else
			{
                foreach (var well in WellTableWellContentViewModels_NonIngore)
				{
                    if (well.DataValue != null)
					{
                        // per is 0 at the minimum and 1 at the maximum; the label shows it as a
                        // truncated percentage.
                        var per = (well.DataValue.Value - minValue) / (maxValue - minValue);
                        well.Label = "" + (int)(per * 100);
						// The sixth power keeps most cells near gray and only the top values pink:
						// per 0.5 gives 0.016, per 0.9 gives 0.53, per 1 gives pure DeepPink.
						double perD = Math.Pow((double)per, 6);

						var r = kR + perD * (mR - kR);
						var g = kG + perD * (mG - kG);
						var b = kB + perD * (mB - kB);

                        well.HeatMapBrush = new SolidColorBrush(
							new Color() { R = (byte)r, B = (byte)b, G = (byte)g, A = (byte)255 }
						);
					}
					else
					{
                        well.HeatMapBrush = new SolidColorBrush(colorD);
					}
				}
			}
		}

        /// <summary>
        /// Gives selected non-ignored cells colors in grid order, cycling through minColorList:
        /// with 3 colors and 5 selected wells they get 0, 1, 2, 0, 1. It also clears the dragging
        /// flag that SelectWells sets.
        /// </summary>
        private void SetEachColor()
        {
            int colorCounter = 0;
            foreach (WellTableWellContentViewModel well in WellTableWellContentViewModels_NonIngore)
            {
                if (well.IsSelected)
                {
                    int colorIndex = colorCounter % minColorList.Count;
                    Color color = minColorList[colorIndex];
                    well.EachWellBrush = new SolidColorBrush(color);
                    colorCounter++;
                }
                well.IsDragging = false;
            }
        }

		/// <summary>
		/// Clears every cell's value first, so wells without a record for the current time point
		/// end up null and gray.
		/// </summary>
		private void FeatureDBAcess()
		{
			this.RaisePropertyChanged("T_Current");
			this.RaisePropertyChanged("T_Max");

            foreach (WellTableWellContentViewModel w in WellTableWellContentViewModels) w.DataValue = null;

            List<TimeSTAData> staData = FeatureDB.SelectTimeSTAData(1, T_Current);

            FeatureDBAcessBase(staData);
            
            UpdateHeatMapColor();
		}

        /// <summary>
        /// Runs on the UI thread after one well's analysis finishes and loads only that well's
        /// record for the given time point. Single throws if no cell has that row and column.
        /// </summary>
        private void FeatureDBAcessByWell(int row, int col, int timePoint)
        {
			if (FeatureDB == null) return;

            List<TimeSTAData> staData = FeatureDB.SelectTimeSTAData(1, col, row, timePoint);

            if (SelectedStaColumn != null) FeatureDBAcessBase(staData);
            UpdateHeatMapColor();

            WellTableWellContentViewModel wellVM = WellTableWellContentViewModels.Where(item => item.Row == row && item.Col == col).Single();
            // Marks the well as measured so later heat-map passes and key lists include it.
            wellVM.IsIgnored = false;
            this.RaisePropertyChanged("T_Max");
            this.RaisePropertyChanged("T_Current");
        }

        /// <summary>
        /// Each record is matched to its cell through the well's row and column and stores the
        /// selected column's value as a decimal. SelectedStaColumn must be non-null; Single throws
        /// when no cell or more than one cell has that position.
        /// </summary>
        private void FeatureDBAcessBase(List<TimeSTAData> staData)
        {
            foreach (TimeSTAData d in staData)
            {
                WellInfo wellInfo = FeatureDB.GetWellInfo(d.WellID);
                var value = d.DataDic[SelectedStaColumn.Name];
                WellTableWellContentViewModel vModel = WellTableWellContentViewModels.Where(item => item.Row == wellInfo.Row && item.Col == wellInfo.Column).Single();
                if (vModel != null) vModel.DataValue = (decimal?)Convert.ChangeType(value, typeof(decimal));
            }
        }

        /// <summary>
        /// Reloads values, then reapplies selection colors and refreshes the checked charts.
        /// </summary>
        public void UpdateWellTableAndChar()
        {
            UpdateWellTableValue();

            UpdateUIElementByMouseDrag();
        }

        /// <summary>
        /// Adds every non-ignored cell overlapping the rectangle to the selection without clearing
        /// earlier ones. WPF's Rect.Intersect yields a zero-size rectangle rather than Rect.Empty
        /// for cells that only touch the edge, so touching also selects.
        /// </summary>
        public void SelectWells(Rect selection)
        {
            foreach (var well in WellTableWellContentViewModels_NonIngore)
			{
                if (!well.IsIgnored)
                {
                    Rect r = new Rect(well.CanvasLeft, well.CanvasTop, well.Width, well.Height);
                    if (Rect.Intersect(selection, r) != Rect.Empty)
                    {
                        well.IsSelected = true;
                    }
                }
                // Flag stays set until SetEachColor clears it after the drag.
                well.IsDragging = true;
			}
		}

        /// <summary>
        /// Removes overlapped non-ignored cells from the selection; cells outside the rectangle
        /// keep their state.
        /// </summary>
        public void NonSelectWells(Rect selection)
        {
            foreach (var well in WellTableWellContentViewModels)
			{
                if (!well.IsIgnored)
                {
                    Rect r = new Rect(well.CanvasLeft, well.CanvasTop, well.Width, well.Height);
                    if (Rect.Intersect(selection, r) != Rect.Empty)
                    {
                        well.IsSelected = false; 
                    }
                }
			}
		}

        /// <summary>
        /// Each overlapped non-ignored cell is assigned to WellNumberImageView in grid order, so
        /// the last match wins and the image callback runs once per match.
        /// </summary>
        public void SingleSelect(Rect selection)
		{
            foreach (var well in WellTableWellContentViewModels)
			{
                if (!well.IsIgnored)
                {
                    Rect r = new Rect(well.CanvasLeft, well.CanvasTop, well.Width, well.Height);
                    if (Rect.Intersect(selection, r) != Rect.Empty)
                    {
                        WellNumberImageView = well.WellNumber;
                    }
                }
			}
		}

        /// <summary>
        /// Exactly the cell with the given number becomes single-selected; none does if the number
        /// is absent.
        /// </summary>
        public void WellUISelected(int wellNumber)
        {
            foreach (WellTableWellContentViewModel w in WellTableWellContentViewModels)
            {
                if (w.WellNumber == wellNumber)
                {
                    w.IsSingleSelected = true;
                }
                else
                {
                    w.IsSingleSelected = false;
                }
            }
        }

        /// <summary>
        /// Over 100 selected wells shows an error and stops, leaving colors and charts untouched.
        /// Otherwise colors are reassigned, only checked charts are refreshed, and the image
        /// thumbnail only when the viewer shows the thumbnail tab.
        /// </summary>
        public void UpdateUIElementByMouseDrag()
        {
            int selectWellCount = WellTableWellContentViewModels.Where(item => item.IsSelected).ToList().Count;
            if (selectWellCount > 100)
            {
                MessageBox.Show("It can't load more than 100 well data.", "Error");
                return;
            }
            
            SetEachColor();

            if (IsCheckedChart1) UpdateChartThumbnail1();
            if (IsCheckedChart2) UpdateChartThumbnail2();
            if (IsCheckedChart3) UpdateChartThumbnail3();

            if (ViewerViewModel.TabSelection == ViewerTabSelection.Thumbnail) this.UpdateImageViewThumbnail();
        }

        public Action<int> UpdateImageViewByWellChanged { get; set; }

        private Action UpdateImageViewThumbnail { get; set; }

        private Action UpdateGateChart { get; set; }

        private Action UpdateChartThumbnail1 { get; set; }

        private Action UpdateChartThumbnail2 { get; set; }

        public Action UpdateChartThumbnail3 { get; set; }

        private Func<bool> GetColorStausChartThumnail1 { get; set; }

        private Func<bool> GetColorStausChartThumnail2 { get; set; }

        private Func<bool> GetColorStausChartThumnail3 { get; set; }

        /// <summary>
        /// Keys use the viewer's current field and Z with the current time point.
        /// </summary>
        public List<WellKey> GetWellKeys()
        {
            return GetWellKeys(this.ViewerViewModel.T_Current);
        }

		/// <summary>
		/// Builds one key per selected cell in grid order; returns an empty list when nothing is
		/// selected.
		/// </summary>
		public List<WellKey> GetWellKeys(int timepoint)
		{
			var keys = new List<WellKey>();
			foreach (WellTableWellContentViewModel w in WellTableWellContentViewModels)
			{
				if (w.IsSelected)
				{
					WellKey k = new WellKey() { Row = w.Row, Column = w.Col, Field = ViewerViewModel.F_Current, TimePoint = timepoint, Z = ViewerViewModel.Z_Current };
					keys.Add(k);
				}
			}

			return keys;
		}

        public List<WellKey> GetAllWellKeys()
        {
            return GetAllWellKeys(this.ViewerViewModel.T_Current);
        }
        /// <summary>
        /// Same as GetWellKeys but includes every non-ignored cell, selected or not.
        /// </summary>
        public List<WellKey> GetAllWellKeys(int timepoint)
        {
            var keys = new List<WellKey>();
            foreach (WellTableWellContentViewModel w in WellTableWellContentViewModels)
            {
                if (!w.IsIgnored)
                {
                    WellKey k = new WellKey() { Row = w.Row, Column = w.Col, Field = ViewerViewModel.F_Current, TimePoint = timepoint, Z = ViewerViewModel.Z_Current };
                    keys.Add(k);
                }
            }

            return keys;
        }

		public WellKey GetSingleSeletedWellKey()
		{
			return GetSingleSeletedWellKey(this.ViewerViewModel.T_Current);
		}
        
		/// <summary>
		/// Returns the first single-selected cell's key, or null when none is single-selected.
		/// </summary>
		public WellKey GetSingleSeletedWellKey(int timepoint)
		{
			foreach (WellTableWellContentViewModel w in WellTableWellContentViewModels)
			{
				if (w.IsSingleSelected)
				{
					WellKey k = new WellKey() { Row = w.Row, Column = w.Col, Field = ViewerViewModel.F_Current, TimePoint = timepoint, Z = ViewerViewModel.Z_Current };
					return k;
				}
			}
			return null;
		}

		#endregion
		#region Properties

		public Measurement Measurement { get; set; }
		/// <summary>
		/// Read fresh on every access; throws if Measurement is null.
		/// </summary>
		public FeatureDB FeatureDB
		{
			get
			{
				return Measurement.RecordingItems.FeatureDataBase;
			}
		}
		/// <summary>
		/// Null when the measurement's protocol is not an ImagingProtocol, which makes the well
		/// lookups throw.
		/// </summary>
		public ImagingProtocol ImagingProtocol
		{
			get
			{
				return Measurement.ImagingProtocol.Protocol as ImagingProtocol;
			}
		}

        public Welbetor.LS.ICM.OperationWindowICM.ViewModels.ViewerViewModel ViewerViewModel { get; set; }

        /// <summary>
        /// Assigning subscribes this view model to the new instance's live-image and per-well
        /// analysis events.
        /// </summary>
        public Welbetor.LS.ICM.Model.Models.MeasurementPrevirewData MeasurementPrevirewData
        {
            get { return this.measurementPrevirewData; }
            set
            {
                this.measurementPrevirewData = value;
                this.measurementPrevirewData.LiveImageUpdated += new EventHandler<ImageUpdateEventArg>(measurementPreviewData_LiveImageUpdated);
                this.measurementPrevirewData.UpdateWellTableAfterAnalysisByWell += new EventHandler<WellTableUpdateEventArg>(measurementPrevirewData_UpdateWellTableAfterAnalysisByWell);
            }
        }

        /// <summary>
        /// Assigning subscribes to status changes so IsIdleOrPause bindings refresh.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                this.measurementViewModel = value;
                this.measurementViewModel.MeasurementStatusChanged += new EventHandler(measurementViewModel_MeasurementStatusChanged);
            }
        }

        /// <summary>
        /// A live image for a position marks that cell as measured; Single throws if the cursor
        /// lies outside the grid.
        /// </summary>
        private void measurementPreviewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            WellTableWellContentViewModel vModel = WellTableWellContentViewModels.Where(item => e.FootPrintCursor.Col == item.Col && e.FootPrintCursor.Row == item.Row).Single();
            vModel.IsIgnored = false;
        }

        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("IsIdleOrPause");
        }

        public bool IsIdleOrPause
        {
            get { return this.measurementViewModel.IsIdleOrPause; }
        }

        /// <summary>
        /// The analysis event may be raised off the UI thread, so the reload is queued on the
        /// dispatcher; BeginInvoke returns before it runs.
        /// </summary>
        private void measurementPrevirewData_UpdateWellTableAfterAnalysisByWell(object sender, WellTableUpdateEventArg e)
        {
            Action<int, int, int> act = this.FeatureDBAcessByWell;
            Application.Current.Dispatcher.BeginInvoke(act, new object[] {e.RowIndex, e.ColIndex, e.TimePoint});
        }

        public ObservableCollection<WellTableWellContentViewModel> WellTableWellContentViewModels
        {
            get { return this.wellTableWellContentViewModels; }
            set { this.wellTableWellContentViewModels = value; }
        }

		public ObservableCollection<WellTableWellIndexViewModel> WellTableWellIndexViewModels
		{
			get {return this.wellTableWellIndexViewModels;}
            set { this.wellTableWellIndexViewModels = value; }
		}

        /// <summary>
        /// Rebuilt as a new list on every access, so callers that change IsIgnored while iterating
        /// are not affected.
        /// </summary>
        private List<WellTableWellContentViewModel> WellTableWellContentViewModels_NonIngore
        {
            get
            {
                return this.WellTableWellContentViewModels.Where(item => !item.IsIgnored).ToList();
            }
        }

        public double PlateWidth
		{
			get { return this.plateWidth; }
			set 
			{ 
				this.plateWidth = value;
                this.RaisePropertyChanged("PlateWidth");
			}
		}
        
        public double PlateHeight
		{
			get { return this.plateHeight; }
			set 
			{ 
                this.plateHeight = value;
                this.RaisePropertyChanged("PlateHeight");
			}
		}

		/// <summary>
		/// Setting calls UpdateImageViewByWellChanged without raising a change notification.
		/// </summary>
		public int WellNumberImageView
		{
			get { return this.wellNumberImageView; }
            set
            {
                this.wellNumberImageView = value;
                this.UpdateImageViewByWellChanged(value);
            }
		}

        /// <summary>
        /// CanMouseDrag is derived from this flag, so both notifications are raised.
        /// </summary>
        public bool DraggMode
		{
			get { return this.draggMode; }
			set 
			{ 
				this.draggMode = value;
                RaisePropertyChanged("DraggMode");
                RaisePropertyChanged("CanMouseDrag");
			}
		}
        
        /// <summary>
        /// Checking the box refreshes the chart immediately; unchecking only updates the flag.
        /// </summary>
        public bool IsCheckedChart1
		{
			get { return this.isCheckedChart1; }
			set 
			{ 
				this.isCheckedChart1 = value;
                if (value) { UpdateChartThumbnail1(); }
                RaisePropertyChanged("IsCheckedChart1");
			}
		}
        
        public bool IsCheckedChart2
		{
			get { return this.isCheckedChart2; }
			set 
			{ 
				this.isCheckedChart2 = value;
                if (value) { UpdateChartThumbnail2(); }
                RaisePropertyChanged("IsCheckedChart2");
			}
		}
        
        public bool IsCheckedChart3
		{
			get { return this.isCheckedChart3; }
			set 
			{ 
				this.isCheckedChart3 = value;
                if (value) { UpdateChartThumbnail3(); }
                RaisePropertyChanged("IsCheckedChart3");
			}
		}

        /// <summary>
        /// Method forms of the chart flags, usable where a Func&lt;bool&gt; is expected.
        /// </summary>
        public Boolean CheckedChart1() { return IsCheckedChart1; }
        public Boolean CheckedChart2() { return IsCheckedChart2; }
        public Boolean CheckedChart3() { return IsCheckedChart3; }
		
        
		public List<IFeatureColumn> StaColumnsList
		{
			get { return staColumnsList; }
			set
			{
				this.staColumnsList = value;
				this.RaisePropertyChanged("StaColumnsList");
			}
		}

		/// <summary>
		/// Values are reloaded before the notifications, so bindings see the new data when they
		/// refresh.
		/// </summary>
		public IFeatureColumn SelectedStaColumn
        {
            get { return selectedStaColumn; }
            set
			{
				this.selectedStaColumn = value;
                this.UpdateWellTableValue();

                this.RaisePropertyChanged("SelectedStaColumn");
                this.RaisePropertyChanged("SelectedStaColumnCaption");
            }
        }

        /// <summary>
        /// Caption plus the unit without "^": caption "Area" and unit "um^2" give "Area  [um2]",
        /// with two spaces from the two appended strings.
        /// </summary>
        public string SelectedStaColumnCaption 
		{
			get
			{
				string caption = "";
				if (SelectedStaColumn != null)
				{
					caption = SelectedStaColumn.Caption + " ";
					if (SelectedStaColumn.Unit != null) caption += " [" + SelectedStaColumn.Unit.Replace("^", "") + "]";
				}
				return caption;
			}
		}

		public bool CanMouseDrag {
			get
			{
				return this.DraggMode;
			}
		}

		public bool IsOnMouseStackPanel
		{
			get 
			{
				return isOnMouseStackPanel;
			}
			set
			{
				isOnMouseStackPanel = value;
				RaisePropertyChanged("IsOnMouseStackPanel");
			}
		}

        public bool IsOutMouseStackPanel
        {
            get
            {
                return isOutMouseStackPanel;
            }
            set
            {
                isOutMouseStackPanel = value;
                RaisePropertyChanged("IsOutMouseStackPanel");
            }
        }

		/// <summary>
		/// Forwards to the viewer; setting it does not reload well values.
		/// </summary>
		public int T_Current
		{
			get { return ViewerViewModel.T_Current; }
			set
			{
				ViewerViewModel.T_Current = value;
				this.RaisePropertyChanged("T_Current");
			}
		}
		/// <summary>
		/// Has no setter, so changes are announced by explicit T_Max notifications elsewhere.
		/// </summary>
		public int T_Max
		{
			get { return ViewerViewModel.T_Max; }
		}
		#endregion
	}
}
