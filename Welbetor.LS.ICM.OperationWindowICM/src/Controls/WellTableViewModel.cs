/*
 * Builds and drives a clickable plate map for a WPF view. InitializationWellInformation lays out
 * one cell per well plus row and column headers on a canvas. The other methods fill each cell with
 * a statistic read from the measurement's feature database, colour the cells as a heat map, and
 * track which wells are ignored, multi-selected or single-selected. Values flow from FeatureDB
 * through FeatureDBAcessBase into each cell's DataValue, and UpdateHeatMapColor then turns the
 * active cells' values into brushes. Mouse rectangles change the selection, which becomes WellKey
 * lists for batch computation. Chart and image refreshes go through callbacks that
 * InitializationUpdateUIElement must set before anything invokes them.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Media.Effects;
using GalaSoft.MvvmLight.CommandWpf;
using System.Drawing.Imaging;
using System.Threading;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using MeasurementPrevirewData = Welbetor.LS.ICM.Model.ViewModels.MeasurementPrevirewData;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// WeelTableViewModelのクラスです。
    /// </summary>
    public class WellTableViewModel : ViewModelBase
    {
        /// <summary>
        /// Upper limit on how many wells may be selected at once: SelectAllWells stops at it and
        /// UpdateUIElementByMouseDrag refuses to refresh beyond it. UpdateHeatMapColor also reuses
        /// it to scale the normalised value into a 0–100 label.
        /// </summary>
        public const int max_select_well_count = 100;

        /// <summary>
        /// Snapshot of cell states taken by HideWellInformation_forNoAnalysisMode and emptied by
        /// ResumeWellInformation_forNoAnalysisMode after restoring. It is separate from the bound
        /// WellTableWellContentViewModels collection despite the similar name.
        /// </summary>
        List<WellTableWellContentViewModel> wellTableWellContentViewModel = new List<WellTableWellContentViewModel>();


        Random cRandom = new Random();
        CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Palette for selected wells. SetEachColor cycles through it, and the no-analysis mode
        /// methods swap it for an all-yellow copy and then back to the first thumbnail chart's
        /// list.
        /// </summary>
        public List<Color> minColorList;

        /// <summary>
        /// 初期化
        /// </summary>
        public void InitializationWellInformation(SampleContainer sampleContainer, AttachmentProvider attachment)
        {
            // Nothing is laid out unless the container, the attachment and its Attachment are all
            // present; the existing cells and headers then stay as they were.
            if (attachment == null || attachment.Attachment == null || sampleContainer == null)
            {
                return;
            }

            double width, height;
            int fontSize, maxRow, maxCol, indexRow, indeCol;
            double cavasWidth, cavasHeight;

            // Plates that report wells get a columns × rows layout from the attachment (Item1 is
            // columns, Item2 is rows), with cell size and font shrinking as the well count grows.
            // Containers that are not IWellHandling, or that report zero wells, fall to the
            // single-row branch below.
            if (sampleContainer is IWellHandling && (sampleContainer as IWellHandling).WellCount != 0)
            {
                var rowCol = attachment.GetColRowCount(sampleContainer);
                maxCol = rowCol.Item1;
                maxRow = rowCol.Item2;

                // 多の場合(1536)
                if (maxCol * maxRow == 1536)
                {
                    width = 20;
                    height = 10;
                    fontSize = 8;
                    indexRow = maxRow / 2;
                    indeCol = maxCol / 2;
                    cavasWidth = width * 2;
                    cavasHeight = height * 2;
                }

                // 普通の場合(384)
                else if (maxCol * maxRow == 384)
                {
                    width = 25;
                    height = 15;
                    fontSize = 10;
                    indexRow = maxRow;
                    indeCol = maxCol;
                    cavasWidth = width;
                    cavasHeight = height;
                }

                // 少の場合(96)
                else
                {
                    width = 30;
                    height = 20;
                    fontSize = 12;
                    indexRow = maxRow;
                    indeCol = maxCol;
                    cavasWidth = width;
                    cavasHeight = height;
                }
            }

            // スライア
            else
            {
                // Containers without well handling are drawn as a single row, with one cell per
                // well reported by the attachment, numbered left to right.
                maxRow = 1;
                maxCol = attachment.GetWellsCount(sampleContainer);

                width = 30;
                height = 20;
                fontSize = 14;
                indexRow = maxRow;
                indeCol = maxCol;
                cavasWidth = width;
                cavasHeight = height;
            }

            // The grid is rebuilt from scratch. Cells start ignored and light grey and become
            // active only when a live image, a per-well analysis result or the protocol's enable
            // and ignore flags mark them so.
            WellTableWellContentViewModels.Clear();

            //TableContentをグリットとして保存する。
            for (int row = 0; row < maxRow; row++)
            {
                for (int col = 0; col < maxCol; col++)
                {
                    var wellTableWellContentViewModel = new WellTableWellContentViewModel();

                    wellTableWellContentViewModel.Col = col + 1;
                    wellTableWellContentViewModel.Row = row + 1;
                    wellTableWellContentViewModel.Width = width;
                    wellTableWellContentViewModel.Height = height;
                    // Positions are offset by one cell in both directions, so that canvas column 0
                    // and canvas row 0 hold the header labels.
                    wellTableWellContentViewModel.CanvasLeft = width * (col + 1);
                    wellTableWellContentViewModel.CanvasTop = height * (row + 1);
                    // Well numbers are 1-based and row-major: with 12 columns, row 2 column 3
                    // gives 3 + 12 × 1 = 15. Other methods index ImagingProtocol.Wells with
                    // WellNumber - 1, so this numbering has to follow the protocol's well order.
                    wellTableWellContentViewModel.WellNumber = wellTableWellContentViewModel.Col + (int)(maxCol * (wellTableWellContentViewModel.Row - 1));
                    wellTableWellContentViewModel.HeatMapBrush = Brushes.LightGray;
                    wellTableWellContentViewModel.FontSize = fontSize;
                    wellTableWellContentViewModel.IsIgnored = true;

                    WellTableWellContentViewModels.Add(wellTableWellContentViewModel);
                }
            }

            // Number of wells each column header covers: 1 normally and 2 in the 1536 layout, so
            // each label shows the first column number of its span.
            int indexColWidthInterval = maxCol / indeCol;

            WellTableWellIndexViewModels.Clear();
            //TableHeaderColを保存する。
            for (int col = 0; col < indeCol; col++)
            {
                var wellTableWellIndexViewModel = new WellTableWellIndexViewModel();

                wellTableWellIndexViewModel.Width = cavasWidth;
                wellTableWellIndexViewModel.Height = height;
                // Column headers sit on the top row, shifted right by one cell width to clear the
                // row-header column.
                wellTableWellIndexViewModel.CanvasLeft = cavasWidth * col + width;
                wellTableWellIndexViewModel.CanvasTop = 0;
                wellTableWellIndexViewModel.Label = (col * indexColWidthInterval + 1).ToString();

                WellTableWellIndexViewModels.Add(wellTableWellIndexViewModel);
            }

            //TableHeaderRowを保存する。
            int indexRowHeightInterval = maxRow / indexRow;

            // Row headers mirror the column headers down the left edge and take letters from
            // GetColumnName; an interval of 2 gives A, C, E, and so on in the 1536 layout.
            for (int row = 0; row < indexRow; row++)
            {
                var wellTableWellIndexViewModel = new WellTableWellIndexViewModel();

                wellTableWellIndexViewModel.Width = width;
                wellTableWellIndexViewModel.Height = cavasHeight;
                wellTableWellIndexViewModel.CanvasLeft = 0;
                wellTableWellIndexViewModel.CanvasTop = cavasHeight * row + height;
                wellTableWellIndexViewModel.Label = GetColumnName(row * indexRowHeightInterval);

                WellTableWellIndexViewModels.Add(wellTableWellIndexViewModel);
            }

            // The plate size includes the extra header row and column. For example, 12 columns × 8
            // rows of 30 × 20 cells give a plate of 390 × 180.
            PlateWidth = (maxCol + 1) * width;
            PlateHeight = (maxRow + 1) * height;

            // Values are loaded only when the current measurement has a feature database;
            // UpdateWellTableValue additionally needs a selected statistic column.
            if (FeatureDB != null)
            {
                UpdateWellTableValue();
            }
        }

        public void InitializationWellInformationCurrentViewSampleContainerSelected()
        {
        }

        /// <summary>
        /// Resets every cell to ignored, unselected and grey, then reloads the statistic column
        /// list. The previous column is found again by table, column, feature type and group
        /// function rather than by reference, because the reloaded list holds new objects; if none
        /// matches, the first column is used. SelectedStaColumn is nulled first, so the final
        /// assignment goes through the setter and reloads values. Without a feature database, the
        /// column list is emptied instead.
        /// </summary>
        public void InitializeWellInformation()
        {
            foreach (var wellTableWellContentViewModel in WellTableWellContentViewModels)
            {
                var well = ImagingProtocol.Wells[wellTableWellContentViewModel.WellNumber - 1];

                wellTableWellContentViewModel.DataValue = null;
                wellTableWellContentViewModel.IsSelected = false;
                wellTableWellContentViewModel.IsIgnored = true;
                wellTableWellContentViewModel.HeatMapBrush = Brushes.LightGray;
            }

            if (FeatureDB != null)
            {
                StaColumnsList = this.GetSTAColumnList();
                var beforeSelectedColumn = SelectedStaColumn;
                SelectedStaColumn = null;
                // beforeSelectedColumn is captured before the null assignment above, so the match
                // still sees the old selection.
                var foundItem = StaColumnsList.Where(item => beforeSelectedColumn != null
                                                                && item.STATargetTableID == beforeSelectedColumn.STATargetTableID
                                                                && item.STATargetColumnID == beforeSelectedColumn.STATargetColumnID
                                                                && item.FeatureType == beforeSelectedColumn.FeatureType
                                                                && item.GroupFunction == beforeSelectedColumn.GroupFunction)
                                                    .FirstOrDefault();

                SelectedStaColumn = foundItem == null ? StaColumnsList.FirstOrDefault() : foundItem;
            }
            else
            {
                ClearColumns();
            }
        }

        /// <summary>
        /// Works like InitializeWellInformation, but each cell's ignored state comes from the
        /// protocol well (ignored or disabled). The current column is kept when the reloaded list
        /// still contains it by ColumnInfo equality; the setter then does not run, so the cleared
        /// values are not reloaded here and UpdateHeatMapColor paints the active cells grey.
        /// </summary>
        public void InitializeWellInformation_IsEnabledToIgnored()
        {
            foreach (var wellTableWellContentViewModel in WellTableWellContentViewModels)
            {
                var well = ImagingProtocol.Wells[wellTableWellContentViewModel.WellNumber - 1];

                wellTableWellContentViewModel.DataValue = null;
                wellTableWellContentViewModel.IsSelected = false;
                wellTableWellContentViewModel.IsIgnored = well.IsIgnore || !well.IsEnabled;
            }

            if (FeatureDB != null)
            {
                StaColumnsList = this.GetSTAColumnList();
                if (!StaColumnsList.Contains(SelectedStaColumn))
                {
                    SelectedStaColumn = StaColumnsList.FirstOrDefault();
                }
            }
            else
            {
                ClearColumns();
            }

            UpdateHeatMapColor();
        }

        /// <summary>
        /// 解析なしモードでウェルの状態を退避して表示を隠す
        /// </summary>
        public void HideWellInformation_forNoAnalysisMode()
        {
            // Stores a clone of every cell before blanking it, so
            // ResumeWellInformation_forNoAnalysisMode can bring back values, selection and ignored
            // state. The snapshot is emptied first, so a second call replaces the earlier one.
            wellTableWellContentViewModel.Clear();

            foreach (var each in WellTableWellContentViewModels)
            {
                wellTableWellContentViewModel.Add((WellTableWellContentViewModel)each.Clone());

                var well = ImagingProtocol.Wells[each.WellNumber - 1];

                each.DataValue = null;
                each.IsSelected = false;
                // While hidden, the ignored state follows the protocol well's ignore and enable
                // flags instead of the saved state.
                each.IsIgnored = well.IsIgnore || !well.IsEnabled;
            }

            // The palette is replaced by a yellow list of the same length, so every selected well
            // that SetEachColor paints turns yellow while analysis is off.
            var yellowColorList = new List<Color>();
            for (int index = 0; index < minColorList.Count; index++)
            {
                yellowColorList.Add(Colors.Yellow);
            }

            minColorList = yellowColorList;

            UpdateHeatMapColor();
        }

        /// <summary>
        /// 退避したウェルの状態を元に戻す
        /// </summary>
        public void ResumeWellInformation_forNoAnalysisMode()
        {
            // Cells are matched by WellNumber, so wells missing from the snapshot keep their
            // current state. The writes go to the collection of the WellTableViewModel held by
            // MainViewModel.Current. Each saved cell scans the whole collection, so the cost grows
            // with the square of the well count.
            foreach (var savedWell in wellTableWellContentViewModel)
            {
                for (int index = 0; index < MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels.Count; index++)
                {
                    var currentWell = MainViewModel.Current.WellTableViewModel.WellTableWellContentViewModels[index];

                    if (savedWell.WellNumber == currentWell.WellNumber)
                    {
                        currentWell.DataValue = savedWell.DataValue;
                        currentWell.IsSelected = savedWell.IsSelected;
                        currentWell.IsIgnored = savedWell.IsIgnored;
                    }
                }
            }

            wellTableWellContentViewModel.Clear();

            // The palette comes back from the first thumbnail chart, not from a saved copy.
            minColorList = MainViewModel.Current.ThumbnailChartViewModel1.minColorList;

            UpdateHeatMapColor();
        }

        /// <summary>
        /// Returns the WellTimeDataStatistics columns that have no group function or one of Min,
        /// None and Average, or null when there is no feature database.
        /// </summary>
        private List<ColumnInfo> GetSTAColumnList()
        {
            if (FeatureDB == null)
            {
                return null;
            }

            var viewGroupFuncList = new List<GroupFunctionType>()
            {
                GroupFunctionType.Min,
                GroupFunctionType.None,
                GroupFunctionType.Average
            };

            Func<ColumnInfo, bool> predicate = item => (item.GroupFunction.HasValue == false || viewGroupFuncList.Contains(item.GroupFunction.Value));
            return FeatureDB.GetColumnInfo("WellTimeDataStatistics", true, new List<Func<ColumnInfo, bool>>() { predicate });
        }

        /// <summary>
        /// Empties the grid, headers and column list and shrinks the plate back to the 40 × 40 size
        /// the fields start with.
        /// </summary>
        public void Reset()
        {
            ClearWellTable();
            ClearColumns();

            this.RaiseTimepointItemsPropertyChanged();

            PlateWidth = 40;
            PlateHeight = 40;
        }

        void ClearWellTable()
        {
            WellTableWellContentViewModels.Clear();
            WellTableWellIndexViewModels.Clear();
        }

        /// <summary>
        /// Setting SelectedStaColumn to null runs its setter, where UpdateWellTableValue returns at
        /// once, and announces the caption change so bound text clears.
        /// </summary>
        void ClearColumns()
        {
            StaColumnsList.Clear();
            StaColumnsList = new List<ColumnInfo>();
            SelectedStaColumn = null;
        }

        /// <summary>
        /// 初期化時更新UIエレメント
        /// </summary>
        public Action<int> UpdateImageViewByWellChanged { get; set; }
        /// <summary>
        /// Callbacks into the charts and image view. They stay null until
        /// InitializationUpdateUIElement sets them, and WellNumberImageView, the IsCheckedChart
        /// setters and UpdateUIElementByMouseDrag invoke them without a null check.
        /// </summary>
        Action UpdateImageViewThumbnail { get; set; }
        Action UpdateGateChart { get; set; }
        Action UpdateChartThumbnail1 { get; set; }
        Action UpdateChartThumbnail2 { get; set; }
        public Action UpdateChartThumbnail3 { get; set; }
        Func<bool> GetColorStausChartThumnail1 { get; set; }
        Func<bool> GetColorStausChartThumnail2 { get; set; }
        Func<bool> GetColorStausChartThumnail3 { get; set; }

        /// <summary>
        /// Stores the callbacks in parameter order. It has to run before any selection, chart
        /// checkbox or well change reaches this view model.
        /// </summary>
        public void InitializationUpdateUIElement(Action<int> actWellChnaged, Action actImageThnumnail, Action actGateChart, Action actThumbnail1, Action actThumbnail2, Action actThumbnail3,
            Func<bool> getColorStatusChart1, Func<bool> getColorStatusChart2, Func<bool> getColorStatusChart3)
        {
            UpdateImageViewByWellChanged = actWellChnaged;
            UpdateImageViewThumbnail = actImageThnumnail;
            UpdateGateChart = actGateChart;
            UpdateChartThumbnail1 = actThumbnail1;
            UpdateChartThumbnail2 = actThumbnail2;
            UpdateChartThumbnail3 = actThumbnail3;
            GetColorStausChartThumnail1 = getColorStatusChart1;
            GetColorStausChartThumnail2 = getColorStatusChart2;
            GetColorStausChartThumnail3 = getColorStatusChart3;
        }

        /// <summary>
        /// WellNameを作る。
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string GetColumnName(int index)
        {
            // Turns a 0-based row index into spreadsheet-style letters. Each pass prepends index %
            // 26 as a letter A–Z, then moves to index / 26 - 1 so that the next letter is also
            // 0-based. For example, 0 gives A, 25 gives Z, 26 gives AA and 27 gives AB; the loop
            // ends when that step reaches -1.
            string name = "";
            do
            {
                name = Convert.ToChar(index % 26 + 65).ToString() + name;
            } while ((index = index / 26 - 1) != -1);
            return name;
        }

        #region データベースから所定のWellTableの値を取ってくる処理
        /// <summary>
        /// 所定の列から値を取ってくる
        /// </summary>
        public void UpdateWellTableValue()
        {
            // Without a selected statistic column there is nothing to read, and the cells keep
            // their current values.
            if (SelectedStaColumn == null)
            {
                return;
            }

            FeatureDBAcess();
        }

        /// <summary>
        /// 表示中のウェルのみ選択などで色が変わる。
        /// </summary>
        void UpdateHeatMapColor()
        {
            // The active list is taken once, because the property builds a new list on each read.
            // LINQ Max and Min over nullable values skip nulls and return null when no cell has a
            // value or the list is empty. Ignored cells keep whatever brush they had.
            var wellTableWellContentViewModels_NonIngore = this.WellTableWellContentViewModels_NonIngore;

            var max = wellTableWellContentViewModels_NonIngore.Max(item => item.DataValue);
            var min = wellTableWellContentViewModels_NonIngore.Min(item => item.DataValue);

            if (max == null || min == null)
            {
                foreach (var each in wellTableWellContentViewModels_NonIngore)
                {
                    each.HeatMapBrush = new SolidColorBrush(Colors.LightGray);
                }

                return;
            }

            var currentMax = max.Value;
            var currentMin = min.Value;
            var leftClr = Colors.LightGray;
            var rightClr = Colors.DeepPink;

            var ger = rightClr.R;
            var gge = rightClr.G;
            var gbe = rightClr.B;

            var gsr = leftClr.R;
            var gsg = leftClr.G;
            var gsb = leftClr.B;

            // Equal maximum and minimum would divide by zero below, so every active cell gets the
            // base colour instead.
            if (currentMax - currentMin == 0)
            {
                foreach (var each in wellTableWellContentViewModels_NonIngore)
                {
                    each.HeatMapBrush = new SolidColorBrush(leftClr);
                }
            }
            else
            {
                foreach (var each in wellTableWellContentViewModels_NonIngore)
                {
                    if (each.DataValue.HasValue)
                    {
                        // The weight normalises the value into 0–1. For example, min 10, max 30
                        // and value 25 give 0.75 and a label of 75.
                        var weight = (decimal)(each.DataValue.Value - currentMin) / (decimal)(currentMax - currentMin);
                        each.Label = ((int)(weight * max_select_well_count)).ToString();

                        // Raising the weight to the sixth power keeps most cells near grey and
                        // saves strong pink for values near the maximum: 0.75 becomes about 0.18,
                        // 0.5 about 0.016, and 1 stays 1.
                        var wgs = Math.Pow((double)weight, 6);

                        // Each channel moves linearly from LightGray toward DeepPink by that
                        // factor. The results stay within 0–255, so the byte casts below only drop
                        // the fraction.
                        var rColor = gsr + (wgs * (ger - gsr));
                        var gColor = gsg + (wgs * (gge - gsg));
                        var bColor = gsb + (wgs * (gbe - gsb));

                        each.HeatMapBrush = new SolidColorBrush(new Color() { R = (byte)rColor, B = (byte)bColor, G = (byte)gColor, A = 255 });
                    }
                    else
                    {
                        each.HeatMapBrush = new SolidColorBrush(leftClr);
                    }
                }
            }
        }

        /// <summary>
        /// Gives selected active cells palette colours in collection order, wrapping round: with 3
        /// colours and 5 selected wells, the wells get colours 0, 1, 2, 0, 1. The counter advances
        /// only on selected cells, so unselected cells do not shift the sequence. The method also
        /// clears IsDragging on every active cell, ending the drag state that SelectWells set.
        /// </summary>
        void SetEachColor()
        {
            var idx = 0;

            foreach (var each in WellTableWellContentViewModels_NonIngore)
            {
                if (each.IsSelected)
                {
                    var miniColorListIndex = idx % minColorList.Count;
                    var newColor = minColorList[miniColorListIndex];
                    each.EachWellBrush = new SolidColorBrush(newColor);
                    idx++;
                }

                each.IsDragging = false;
            }
        }

        /// <summary>
        /// Reloads the selected column for all wells at the viewer's current timepoint. Values are
        /// nulled first, so wells missing from the result show no value rather than a stale one.
        /// Recolouring comes last, so it sees the new values.
        /// </summary>
        void FeatureDBAcess()
        {
            RaiseTimepointItemsPropertyChanged();

            foreach (var well in WellTableWellContentViewModels)
            {
                well.DataValue = null;
            }

            var staData = FeatureDB.SelectTimeSTAData(1, ViewerViewModel.T_Current);
            FeatureDBAcessBase(staData);

            UpdateHeatMapColor();
        }

        /// <summary>
        /// Reloads one well's statistics at the given timepoint after its analysis, then marks that
        /// cell active. The lookup uses Single, which requires exactly one cell with that row and
        /// column.
        /// </summary>
        void FeatureDBAcessByWell(int row, int col, int timePoint)
        {
            if (FeatureDB == null)
            {
                return;
            }

            var staData = FeatureDB.SelectTimeSTAData(1, col, row, timePoint);
            // The read happens even without a selected column, but the values are applied only
            // when one is set, because FeatureDBAcessBase looks them up by that column's name.
            if (SelectedStaColumn != null) FeatureDBAcessBase(staData);

            UpdateHeatMapColor();

            //ウェルを読み込んだら、有効化する
            var well = WellTableWellContentViewModels.Where(item => item.Row == row && item.Col == col).Single();
            well.IsIgnored = false;

            RaiseTimepointItemsPropertyChanged();
        }

        /// <summary>
        /// For each result row, the selected column's value is read from DataDic by name and
        /// written to the cell at the row's row and column. Single throws when no cell or more than
        /// one cell matches, and the dictionary indexer throws when the name is absent.
        /// Convert.ChangeType turns the stored value into a decimal.
        /// </summary>
        void FeatureDBAcessBase(List<TimeSTAData> staData)
        {
            foreach (var row in staData)
            {
                var wellInfo = row.WellInfo;
                var datavalue = row.DataDic[this.SelectedStaColumn.Name];
                var wellTableViewModel = this.WellTableWellContentViewModels.Where(item => item.Row == wellInfo.Row && item.Col == wellInfo.Column).Single();

                if (wellTableViewModel != null)
                {
                    wellTableViewModel.DataValue = (decimal)Convert.ChangeType(datavalue, typeof(decimal));
                }
            }
        }

        /// <summary>
        /// Reloads the values first, then applies the selection colours and chart refreshes, so
        /// those run after the reload.
        /// </summary>
        public void UpdateWellTableAndChar()
        {
            UpdateWellTableValue();
            UpdateUIElementByMouseDrag();
        }

        #endregion

        #region WellTable マウスドラッグ選択モードで使用されるメソッド

        /// <summary>
        /// マウスドラッグで選択した範囲にあるウェルのみを次々選択状態にする
        /// </summary>
        public void SelectWells(Rect selection)
        {
            // Adds every active cell whose rectangle overlaps the drag rectangle to the selection;
            // cells that are already selected stay selected. Rect.Intersect returns Rect.Empty
            // when there is no overlap. Each active cell is also flagged IsDragging until
            // SetEachColor clears the flag.
            foreach (var each in WellTableWellContentViewModels_NonIngore)
            {
                if (!each.IsIgnored)
                {
                    var contentPos = new Rect(each.CanvasLeft, each.CanvasTop, each.Width, each.Height);

                    if (Rect.Intersect(selection, contentPos) != System.Windows.Rect.Empty)
                    {
                        each.IsSelected = true;
                    }
                }

                each.IsDragging = true;
            }
        }

        /// <summary>
        /// マウスドラッグで選択した範囲にあるウェルのみを次々選択しない状態にする
        /// </summary>
        public void NonSelectWells(Rect selection)
        {
            // Removes overlapping active cells from the selection, as the deselect counterpart of
            // SelectWells; IsDragging is left unchanged.
            foreach (var each in WellTableWellContentViewModels)
            {
                if (!each.IsIgnored)
                {
                    var contentPos = new Rect(each.CanvasLeft, each.CanvasTop, each.Width, each.Height);
                    if (Rect.Intersect(selection, contentPos) != System.Windows.Rect.Empty)
                    {
                        each.IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// マウスドラッグで選択した範囲にあるシング選択のWellUIにセットする。
        /// </summary>
        public void SingleSelect(Rect selection)
        {
            // Each overlapping active cell is written to WellNumberImageView in turn. When several
            // overlap, the last one in collection order wins, and the image callback runs once per
            // match.
            foreach (var each in WellTableWellContentViewModels)
            {
                if (!each.IsIgnored)
                {
                    var contentPos = new Rect(each.CanvasLeft, each.CanvasTop, each.Width, each.Height);
                    if (Rect.Intersect(selection, contentPos) != System.Windows.Rect.Empty)
                    {
                        //ImageViewの切り替えに使うため、Wellnumberに変更
                        WellNumberImageView = each.WellNumber;
                    }
                }
            }
        }

        /// <summary>
        /// シングル選択Well表示を設定する
        /// </summary>
        public void WellUISelected(int wellNumber)
        {
            // Marks exactly the cell with the given number as single-selected and clears the flag
            // on all others; an unknown number clears every cell.
            foreach (var each in WellTableWellContentViewModels)
            {
                if (each.WellNumber == wellNumber)
                {
                    each.IsSingleSelected = true;
                }
                else
                {
                    each.IsSingleSelected = false;
                }
            }
        }

        /// <summary>
        /// Foolプレートから100Wellを選択する。
        /// </summary>
        public void SelectAllWells()
        {
            // Selects active cells in row-major order until max_select_well_count of them have
            // been marked in this pass; existing selections are not cleared first.
            int selectedCount = 0;

            foreach (var each in WellTableWellContentViewModels)
            {
                if (!each.IsIgnored)
                {
                    each.IsSelected = true;
                    selectedCount++;
                }

                if (selectedCount >= max_select_well_count)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// マウスで任意選択したとき、UI系の処理をする
        /// </summary>
        public void UpdateUIElementByMouseDrag()
        {

            // If more than max_select_well_count cells are selected, a message reports the limit
            // and nothing is refreshed; the selection itself stays as it is.
            if (WellTableWellContentViewModels.Where(item => item.IsSelected).ToList().Count > max_select_well_count)
            {
                MessageBox.Show(string.Format(LocalizeResource.Properties.Resources.MSG_WellTable_ErrorMSG, max_select_well_count));
                return;
            }

            // Colours are set before the charts refresh. Each chart callback runs only when its
            // checkbox is on, and the image thumbnails refresh only on the Thumbnail tab.
            SetEachColor();

            if (IsCheckedChart1)
            {
                UpdateChartThumbnail1();
            }

            if (IsCheckedChart2)
            {
                UpdateChartThumbnail2();
            }

            if (IsCheckedChart3)
            {
                UpdateChartThumbnail3();
            }

            if (ViewerViewModel.TabSelection.GetValueOrDefault() == ViewerTabSelection.Thumbnail)
            {
                UpdateImageViewThumbnail();
            }
        }

        /// <summary>
        ///　一括計算を行うときに渡すWellKeyenumerableを返す
        /// </summary>
        /// <returns></returns>
        public List<WellKey> GetWellKeys()
        {
            // The parameterless overloads use the viewer's current timepoint.
            return GetWellKeys(ViewerViewModel.T_Current);
        }

        /// <summary>
        /// Builds keys for the selected cells, using the viewer's current field and Z, the given
        /// timepoint, and the grid's 1-based row and column.
        /// </summary>
        public List<WellKey> GetWellKeys(int timepoint)
        {
            var result = new List<WellKey>();
            foreach (var each in WellTableWellContentViewModels)
            {
                if (each.IsSelected)
                {
                    var wellkey = new WellKey()
                    {
                        Row = each.Row,
                        Column = each.Col,
                        Field = ViewerViewModel.F_Current,
                        TimePoint = timepoint,
                        Z = ViewerViewModel.Z_Current
                    };

                    result.Add(wellkey);
                }
            }
            return result;
        }

        /// <summary>
        /// 全選択、Ignore以外の計算実行
        /// </summary>
        /// <returns></returns>
        public List<WellKey> GetAllWellKeys()
        {
            return GetAllWellKeys(ViewerViewModel.T_Current);
        }

        /// <summary>
        /// Same as GetWellKeys, but covers every active cell, whether selected or not.
        /// </summary>
        public List<WellKey> GetAllWellKeys(int timepoint)
        {
            var result = new List<WellKey>();
            foreach (var each in WellTableWellContentViewModels)
            {
                if (!each.IsIgnored)
                {
                    var wellkey = new WellKey()
                    {
                        Row = each.Row,
                        Column = each.Col,
                        Field = ViewerViewModel.F_Current,
                        TimePoint = timepoint,
                        Z = ViewerViewModel.Z_Current
                    };

                    result.Add(wellkey);
                }
            }

            return result;
        }

        public WellKey GetSingleSeletedWellKey()
        {
            return GetSingleSeletedWellKey(ViewerViewModel.T_Current);
        }

        /// <summary>
        /// Returns the key of the first single-selected cell, or null when no cell is
        /// single-selected.
        /// </summary>
        public WellKey GetSingleSeletedWellKey(int timepoint)
        {
            foreach (var each in WellTableWellContentViewModels)
            {
                if (each.IsSingleSelected)
                {
                    var wellkey = new WellKey()
                    {
                        Row = each.Row,
                        Column = each.Col,
                        Field = ViewerViewModel.F_Current,
                        TimePoint = timepoint,
                        Z = ViewerViewModel.Z_Current
                    };

                    return wellkey;
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Timepoint items belong to ViewerViewModel, so the change is announced there;
        /// ViewerViewModel has to be set before this runs.
        /// </summary>
        private void RaiseTimepointItemsPropertyChanged()
        {
            ViewerViewModel.RaiseTimepointItemsPropertyChanged();
        }

        #region 単一選択ウェルによる画像表示、計算用
        /// <summary>
        /// メジャー情報
        /// </summary>
        public Measurement Measurement { set; get; }

        /// <summary>
        /// FeatureDB and ImagingProtocol are read through Measurement on every access and are null
        /// while no measurement is set; the loaders above treat a null FeatureDB as having no data.
        /// </summary>
        public FeatureDB FeatureDB
        {
            get
            {
                if(Measurement == null)
                {
                    return null;
                }
                else
                {
                    return Measurement.RecordingItems.FeatureDataBase;
                }
            }
        }

        /// <summary>
        /// プロトコル
        /// </summary>
        public ImagingProtocol ImagingProtocol
        {
            get
            {
                if(Measurement == null)
                {
                    return null;
                }
                else
                {
                    return Measurement.ImagingProtocol.Protocol;
                }
            }
        }

        //TimepointItemsを返すためだけのプロパティ　Timepointの値自体はこっちではもたない。

        public ViewerViewModel ViewerViewModel { set; get; }

        MeasurementPrevirewData measurementPrevirewData;
        /// <summary>
        /// Assigning a preview object subscribes this view model to its live-image and
        /// per-well-analysis events.
        /// </summary>
        public MeasurementPrevirewData MeasurementPrevirewData
        {
            get
            {
                return measurementPrevirewData;
            }
            set
            {
                measurementPrevirewData = value;

                measurementPrevirewData.LiveImageUpdated += measurementPreviewData_LiveImageUpdated;
                measurementPrevirewData.UpdateWellTableAfterAnalysisByWell += measurementPrevirewData_UpdateWellTableAfterAnalysisByWell;
            }
        }

        MeasurementViewModel measurementViewModel;
        /// <summary>
        /// Assigning the measurement view model subscribes to its status changes, which drive the
        /// idle flag and timepoint refresh below.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                measurementViewModel = value;
                measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
            }
        }

        /// <summary>
        /// A live image for a well activates its cell. Single requires the cursor's row and column
        /// to match exactly one cell.
        /// </summary>
        void measurementPreviewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            //ウェルを選択したら、有効化する
            var well = WellTableWellContentViewModels.Where(item => item.Col == e.FootPrintCursor.Col && item.Row == e.FootPrintCursor.Row).Single();
            well.IsIgnored = false;
        }

        /// <summary>
        /// A status change can enable or disable timepoint controls, so both the idle flag and the
        /// timepoint items are announced again.
        /// </summary>
        void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            //Timepoint操作
            RaisePropertyChanged("IsIdleOrPausedOrRecordingIdle");

            RaiseTimepointItemsPropertyChanged();
        }

        /// <summary>
        /// Reads through to the measurement view model, so it needs MeasurementViewModel to be
        /// assigned.
        /// </summary>
        public bool IsIdleOrPausedOrRecordingIdle
        {
            get
            {
                return measurementViewModel.IsIdleOrPausedOrRecordingIdle;
            }
        }

        /// <summary>
        /// The per-well reload changes bound cells, so it is queued on the application's
        /// dispatcher. BeginInvoke returns at once, and the reload runs later with the event's row,
        /// column and timepoint.
        /// </summary>
        void measurementPrevirewData_UpdateWellTableAfterAnalysisByWell(object sender, WellTableUpdateEventArg e)
        {
            Action<int, int, int> act = FeatureDBAcessByWell;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(act, e.RowIndex, e.ColIndex,e.TimePoint);
        }
        #endregion

        /// <summary>
        /// ウェルテーブルを保持するコレクション
        /// </summary>
        ObservableCollection<WellTableWellContentViewModel> wellTableWellContentViewModels = new ObservableCollection<WellTableWellContentViewModel>();
        /// <summary>
        /// Bound grid of cells in the row-major order built by InitializationWellInformation;
        /// lookups elsewhere go by Row and Col or by WellNumber.
        /// </summary>
        public ObservableCollection<WellTableWellContentViewModel> WellTableWellContentViewModels
        {
            get
            {
                return wellTableWellContentViewModels;
            }
            set
            {
                wellTableWellContentViewModels = value;
            }
        }

        /// <summary>
        /// Ignore設定にチェックの入っていないウェルのリストを返す。
        /// </summary>

        List<WellTableWellContentViewModel> WellTableWellContentViewModels_NonIngore
        {
            // Builds a fresh list of active cells on each read, so later changes to IsIgnored do
            // not appear in a list already taken.
            get
            {
                return WellTableWellContentViewModels.Where(item => item.IsIgnored == false).ToList();
            }
        }

        /// <summary>
        /// WellTableのindexを保持するコレクション
        /// </summary>
        ObservableCollection<WellTableWellIndexViewModel> wellTableWellIndexViewModels = new ObservableCollection<WellTableWellIndexViewModel>();
        /// <summary>
        /// Holds the column headers followed by the row headers, both added by
        /// InitializationWellInformation.
        /// </summary>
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

        double plateWidth = 40;
        /// <summary>
        /// WellTableのプレートの幅
        /// </summary>
        public double PlateWidth
        {
            get
            {
                return plateWidth;
            }
            // Both plate dimensions notify bindings, so the canvas resizes after each layout or
            // reset.
            set
            {
                plateWidth = value;
                RaisePropertyChanged("PlateWidth");
            }
        }

        double plateHeight = 40;

        /// <summary>
        /// WellTableのプレートの高さ
        /// </summary>
        public double PlateHeight
        {
            get
            {
                return plateHeight;
            }
            set
            {
                plateHeight = value;
                RaisePropertyChanged("PlateHeight");
            }
        }

        int wellNumberImageView = 1;

        public int WellNumberImageView
        {
            get
            {
                return wellNumberImageView;
            }
            set
            {
                // The image callback runs on every assignment, even when the number is unchanged,
                // and no property change is raised.
                wellNumberImageView = value;
                UpdateImageViewByWellChanged(value);
            }
        }

        //ドラッグを許可するかを切り替える
        private bool draggMode = false;
        public bool DraggMode
        {
            get
            {
                return draggMode;
            }
            set
            {
                // CanMouseDrag only mirrors this flag, so both names are announced together.
                draggMode = value;
                RaisePropertyChanged("DraggMode");
                RaisePropertyChanged("CanMouseDrag");
            }
        }

        private bool isCheckedChart1 = false;//チェックボックスがChecakedになった
        public bool IsCheckedChart1
        {
            get
            {
                return isCheckedChart1;
            }
            set
            {
                // Turning the checkbox on refreshes chart 1 at once, before the change is
                // announced; turning it off only records the state.
                isCheckedChart1 = value;        //プロパティ内でbool値がチェックされたら  setが呼ばれたらUpdateChartThumbnail1()を呼ぶ

                if (value)
                {
                    UpdateChartThumbnail1();
                }

                RaisePropertyChanged("IsCheckedChart1");
            }
        }

        private bool isCheckedChart2 = false;
        public bool IsCheckedChart2
        {
            get
            {
                return isCheckedChart2;
            }
            set
            {
                // Follows the same pattern as chart 1, for chart 2.
                isCheckedChart2 = value;

                if (value)
                {
                    UpdateChartThumbnail2();
                }

                RaisePropertyChanged("IsCheckedChart2");
            }
        }

        private bool isCheckedChart3 = false;
        public bool IsCheckedChart3
        {
            get
            {
                return isCheckedChart3;
            }
            set
            {
                // Follows the same pattern as chart 1, for chart 3.
                isCheckedChart3 = value;

                if (value)
                {
                    UpdateChartThumbnail3();
                }

                RaisePropertyChanged("IsCheckedChart3");
            }
        }

        /// <summary>
        /// グラフ自動更新チェックボックスのチェック状態
        /// </summary>
        /// <returns></returns>

        public bool CheckedChart1()
        {
                return IsCheckedChart1;
        }

        /// <summary>
        /// 解析可能フラグ
        /// </summary>
        private bool isAnalysisFeatureEnabled = false;
        public bool IsAnalysisFeatureEnabled
        {
            get
            {
                return isAnalysisFeatureEnabled;
            }
            set
            {
                // IsAnalysisFeatureEnabled starts false and IsAnalysisEnabled starts true; both
                // only store the value and notify bindings.
                isAnalysisFeatureEnabled = value;
                RaisePropertyChanged("IsAnalysisFeatureEnabled");
            }
        }
        private bool isAnalysisEnabled = true;
        public bool IsAnalysisEnabled
		{
			get { return this.isAnalysisEnabled; }
			set 
			{ 
				this.isAnalysisEnabled = value;
				RaisePropertyChanged("IsAnalysisEnabled");
			}
		}

        public bool CheckedChart2()
        {
            return IsCheckedChart2;
        }

        public bool CheckedChart3()
        {
            return IsCheckedChart3;
        }

        List<ColumnInfo> staColumnsList = new List<ColumnInfo>();
        public List<ColumnInfo> StaColumnsList
        {
            get
            {
                return staColumnsList;
            }
            set
            {
                // Setting the list replaces it and notifies bindings; ClearColumns swaps in a new
                // empty list this way.
                staColumnsList = value;
                RaisePropertyChanged("StaColumnsList");
            }
        }

        public ColumnInfo selectedStaColumn;
        public ColumnInfo SelectedStaColumn
        {
            get
            {
                return selectedStaColumn;
            }
            set
            {
                // Assigning a column reloads the cell values at once through UpdateWellTableValue,
                // before the change and the caption are announced; a null column leaves the values
                // untouched.
                selectedStaColumn = value;
                UpdateWellTableValue();
                RaisePropertyChanged("SelectedStaColumn");
                RaisePropertyChanged("SelectedStaColumnCaption");
            }
        }

        public string SelectedStaColumnCaption
        {
            get
            {
                // Joins the caption with the unit in brackets, with carets removed. For example,
                // caption Area and unit um^2 give "Area  [um2]" with two spaces; the result is
                // empty when no column is selected.
                string retVal = "";

                if (SelectedStaColumn != null)
                {
                    retVal = SelectedStaColumn.Caption + " ";

                    if (SelectedStaColumn.Unit != null)
                    {
                        retVal = retVal + " " + "[" + SelectedStaColumn.Unit.Replace("^", "") + "]";
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Wellのドラッグ可能かフラグ
        /// </summary>
        public bool CanMouseDrag
        {
            get
            {
                return DraggMode;
            }
        }

        /// <summary>
        /// ストックパネルに入ったかを知る
        /// </summary>
        bool isOnMouseStackPanel = false;

        public bool IsOnMouseStackPanel
        {
            get
            {
                return isOnMouseStackPanel;
            }
            set
            {
                // IsOnMouseStackPanel and IsOutMouseStackPanel are separate flags that start as
                // false and true. Their setters do not update each other, so callers set both.
                isOnMouseStackPanel = value;
                RaisePropertyChanged("IsOnMouseStackPanel");
            }
        }

        /// <summary>
        /// ストックパネルから出たかを知る
        /// </summary>
        bool isOutMouseStackPanel = true;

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

    }
}
