/*
 * Wraps a PreparedSlide for viewing and editing its well layout, cover glass and detection
 * settings, forwarding most properties to Source and raising a change notification on each write.
 * An edit starts with BeginEditMode, which swaps Source for a clone. It then ends with
 * CommitEditMode, which copies the clone's values back into the original through the setters, or
 * CancelEditMode, which restores the untouched original, or SaveAs, which cancels and returns the
 * clone. While editing, count changes recompute a uniform layout, pitch changes recompute the
 * allowed ranges and may reset margins, and well sizes are kept no larger than their pitch.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.GlovalResource;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Source must be assigned before any forwarded property is read, since the getters dereference
    /// it without a null check.
    /// </summary>
    public class SlidesInfoViewModel : ViewModelBase, ISampleContainerVM
    {
        /// <summary>
        /// The slide currently shown; during an edit this is the clone, not the original.
        /// </summary>
        private PreparedSlide source;
        private List<WellCountViewModel> wellCountViewModels;

        /// <summary>
        /// Backing fields for the Min and Max range properties; MaxMin_PitchAndWidth fills them,
        /// and they live only here, not in Source, so commit and cancel leave them as they are.
        /// </summary>
        private decimal maxColumnPitch_mm;
        private decimal minColumnPitch_mm;
        private decimal maxRowPitch_mm;
        private decimal minRowPitch_mm;
        private decimal maxLeftMargin_mm;
        private decimal minLeftMargin_mm;
        private decimal maxTopMargin_mm;
        private decimal minTopMargin_mm;
        private decimal maxWellWidth_mm;
        private decimal minWellWidth_mm;
        private decimal maxWellHeight_mm;
        private decimal minWellHeight_mm;

        /// <summary>
        /// Mirrors the current row and column counts, starting at 1 by 1; the Source setter and
        /// both count setters keep it in step.
        /// </summary>
        private WellCountViewModel userDefineColRow = new WellCountViewModel() { RowCount = 1, ColumnCount = 1 };

        public SlidesInfoViewModel() { }

        /// <summary>
        /// Lazily filled caches for the three enum value lists exposed below.
        /// </summary>
        LaserAFDetectType[] laserAFDetectionList;
        MaterialType[] coverGlassMaterials;
        ECellPosition[] cellPositions;

        public PreparedSlide Source
        {
            get { return this.source; }
            set
            {
                // The value must not be null, since its counts are read right after; assigning
                // copies the counts into userDefineColRow and re-announces only some layout
                // properties, which is why CancelEditMode raises the rest itself.
                this.source = value;
                userDefineColRow.ColumnCount = value.ColumnCount;
                userDefineColRow.RowCount = value.RowCount;
                UpdatePresetWellCount();
            }
        }

        /// <summary>
        /// Changes no values; it only raises notifications for the counts, margins, pitches, well
        /// bottom sizes and cover glass thickness so bindings re-read them from the current Source.
        /// </summary>
        private void UpdatePresetWellCount()
        {
            this.RaisePropertyChanged("RowCount");
            this.RaisePropertyChanged("ColumnCount");
            this.RaisePropertyChanged("LeftMargin_mm");
            this.RaisePropertyChanged("RowPitch_mm");
            this.RaisePropertyChanged("ColumnPitch_mm");
            this.RaisePropertyChanged("WellBottomWidth_mm");
            this.RaisePropertyChanged("WellBottomHeight_mm");
            this.RaisePropertyChanged("CoverGlassThickness_mm");
        }

        /// <summary>
        /// Auto-properties kept in this object only; they are neither copied into Source on commit
        /// nor restored on cancel.
        /// </summary>
        public decimal LensAccessWindowSizeX_mm { get; set; }

        public decimal LensAccessWindowSizeY_mm { get; set; }

        /// <summary>
        /// Read straight from Source; both count setters raise its notification because it depends
        /// on them.
        /// </summary>
        public int WellCount { get { return this.Source.WellCount; } }

        /// <summary>
        /// well行数
        /// </summary>
        public int RowCount
        {
            get { return this.Source.RowCount; }
            set
            {
                // In edit mode zero or negative counts are refused, and the notification makes a
                // bound control re-read and show the stored count again. Outside edit mode any
                // value is stored.
                if (IsEditMode && value <= 0)
                {
                    this.RaisePropertyChanged("RowCount");
                    return;
                }
                this.Source.RowCount = value;
                this.RaisePropertyChanged("RowCount");
                this.RaisePropertyChanged("WellCount");
                // ColumnCount is read back from Source so userDefineColRow holds both counts after
                // the change.
                userDefineColRow.ColumnCount = ColumnCount;
                userDefineColRow.RowCount = value;

                // Only in edit mode is the whole layout recomputed from the new count;
                // CommitEditMode clears the flag first so its copied pitches and sizes are not
                // overwritten.
                if (IsEditMode)
                {
                    ChangePitchAndWidth();
                }

            }
        }
        /// <summary>
        /// well列数
        /// </summary>
        public int ColumnCount
        {
            get { return this.Source.ColumnCount; }
            set
            {
                if (IsEditMode && value <= 0)
                {
                    this.RaisePropertyChanged("ColumnCount");
                    return;
                }
                this.Source.ColumnCount = value;
                this.RaisePropertyChanged("ColumnCount");
                this.RaisePropertyChanged("WellCount");
                userDefineColRow.ColumnCount = value;
                userDefineColRow.RowCount = RowCount;

                // Same as RowCount: edit mode triggers a full recompute of margins, pitches and
                // well sizes.
                if (IsEditMode)
                {
                    ChangePitchAndWidth();
                }

            }
        }

        public List<WellCountViewModel> WellCountViewModels
        {
            get { return wellCountViewModels; }
            set { wellCountViewModels = value; }
        }


        /// <summary>
        /// Recomputes a uniform grid: the cell is the smaller of W per column and D per row, wells
        /// and pitches are that cell less 0.2, and the margins centre the grid. Example with 4
        /// columns and 8 rows: W/4 = 6 and D/8 = 8.5, so the cell is 6, pitches and wells are 5.8,
        /// left margin (26-24)/2 = 1 and top margin (76-48)/2 = 14. Counts must be nonzero, as
        /// decimal division by zero throws.
        /// </summary>
        private void ChangePitchAndWidth()
        {
            decimal w1 = W / this.ColumnCount;
            decimal d1 = D / this.RowCount;
            decimal temp = (w1 < d1 ? w1 : d1);

            decimal temp1 = (26 - temp * this.ColumnCount) / (decimal)2.0;

            decimal temp2 = (76 - temp * this.RowCount) / (decimal)2.0;
            // Margins are set first, but the pitch setters below run MaxMin_PitchAndWidth, which
            // can reset them. In the example the column span 4 × 5.8 = 23.2 fails the left check,
            // so the left margin 1 falls below the fixed minimum 7 and becomes 8.
            TopMargin_mm = temp2;
            LeftMargin_mm = temp1;

            ColumnPitch_mm = temp - (decimal)0.2;
            RowPitch_mm = temp - (decimal)0.2;

            // The well setters come after the pitches, so setting a well equal to its pitch does
            // not push the pitch up again.
            WellBottomHeight_mm = temp - (decimal)0.2;
            WellBottomWidth_mm = temp - (decimal)0.2;

        }

        /// <summary>
        /// Recomputes the allowed range for pitches, well sizes and margins from the counts and the
        /// current pitches, and moves any margin outside its new range to a default. Pitch and well
        /// ranges run from 1 to W per column or D per row. Counts must be nonzero, as in
        /// ChangePitchAndWidth, and this runs whenever a pitch is set, in or out of edit mode.
        /// </summary>
        private void MaxMin_PitchAndWidth()
        {
            decimal w1 = W / this.ColumnCount;
            decimal d1 = D / this.RowCount;
            decimal temp = (w1 < d1 ? w1 : d1);

            MinColumnPitch_mm = 1;
            MaxColumnPitch_mm = w1;
            MinWellWidth_mm = 1;
            MaxWellWidth_mm = w1;

            // When the column span passes the check, the upper bound is 26 less the span minus
            // half a pitch: 3 columns at pitch 5 give span 15 and max 26 - 2.5 × 5 = 13.5. A
            // margin out of range is reset to (26 - cell × columns) / 2, where cell is the smaller
            // of W per column and D per row.
            if (InCenterWellSafePaceLeft())
            {
                MinLeftMargin_mm = 1;
                MaxLeftMargin_mm = 26 - (this.ColumnCount - (decimal)0.5) * ColumnPitch_mm;

                // MaxLeftMargin_mm's setter has already clamped a larger margin down to the new
                // max, so this check mostly catches margins below the min.
                if (LeftMargin_mm < MinLeftMargin_mm || LeftMargin_mm > MaxLeftMargin_mm)
                {
                    decimal DefaultLeftMargin_mm = (26 - temp * this.ColumnCount) / (decimal)2.0;
                    LeftMargin_mm = DefaultLeftMargin_mm;
                }
            }
            else
            {
                // Otherwise a fixed range of 7 to 19 applies, with 8 used for a margin outside it.
                MinLeftMargin_mm = 7;
                MaxLeftMargin_mm = 19;
                if (LeftMargin_mm < MinLeftMargin_mm || LeftMargin_mm > MaxLeftMargin_mm)
                {
                    LeftMargin_mm = 8;
                }
            }

            MinRowPitch_mm = 1;
            MaxRowPitch_mm = d1;

            MinWellHeight_mm = 1;
            MaxWellHeight_mm = d1;

            // Rows follow the same pattern with the span RowCount × RowPitch_mm: 8 rows at pitch 5
            // give span 40, max 76 - 40 = 36 and default margin 18. Unlike the left margin, this
            // default uses the current pitch, not the cell size.
            if (InCenterWellSafePaceTop())
            {
                MinTopMargin_mm = 3;
                MaxTopMargin_mm = 76 - this.RowCount * RowPitch_mm;

                if (TopMargin_mm < MinTopMargin_mm || TopMargin_mm > MaxTopMargin_mm)
                {
                    decimal DefaultTopMargin_mm = (76 - (this.RowCount) * RowPitch_mm) / (decimal)2.0;
                    TopMargin_mm = DefaultTopMargin_mm;
                }
            }
            else
            {
                // Otherwise a fixed range of 10 to 62 applies, with 11 used for a margin outside
                // it.
                MinTopMargin_mm = 10;
                MaxTopMargin_mm = 62;
                if (TopMargin_mm < MinTopMargin_mm || TopMargin_mm > MaxTopMargin_mm)
                {
                    TopMargin_mm = 11;
                }
            }
        }
   
        /// <summary>
        /// Divided by the column and row counts to give the largest cell per well, e.g. 24 / 4 = 6.
        /// </summary>
        decimal W = (decimal)24.0;
        decimal D = (decimal)68.0;
        /// <summary>
        /// True only with more than one row and a span strictly between 14 and 62; the bounds are
        /// exclusive, so a span of exactly 14 or 62 takes the fixed range.
        /// </summary>
        private bool InCenterWellSafePaceTop()
        {
            return ((this.RowCount) * RowPitch_mm < 62 && (this.RowCount) * RowPitch_mm > 14 && this.RowCount > 1);
        }

        /// <summary>
        /// True only with more than one column and a span strictly between 6 and 19, so a single
        /// column always takes the fixed range.
        /// </summary>
        private bool InCenterWellSafePaceLeft()
        {
            return (ColumnCount * ColumnPitch_mm < 19 && (ColumnCount) * ColumnPitch_mm > 6 && this.ColumnCount > 1);
        }

        /// <summary>
        /// well横幅
        /// </summary>
        public decimal Width_mm
        {
            get { return Source.Width_mm; }
            set
            {
                Source.Width_mm = value;
                this.RaisePropertyChanged("Width_mm");
            }
        }

        /// <summary>
        /// well縦幅
        /// </summary>
        public decimal Depth_mm
        {
            get { return Source.Depth_mm; }
            set
            {
                Source.Depth_mm = value;
                this.RaisePropertyChanged("Depth_mm");
            }
        }

        /// <summary>
        /// well高さ
        /// </summary>
        public decimal Height_mm
        {
            get { return Source.Height_mm; }
            set
            {
                Source.Height_mm = value;
                this.RaisePropertyChanged("Height_mm");
            }
        }

        /// <summary>
        /// well列ピッチ
        /// </summary>
        public decimal ColumnPitch_mm
        {
            get { return Source.ColumnPitch_mm; }
            set
            {
                // The pitch is stored before the ranges are recomputed, since MaxMin_PitchAndWidth
                // reads it through the getter to test the span and bound the left margin.
                Source.ColumnPitch_mm = value;
                MaxMin_PitchAndWidth();

                // After the ranges, the bottom width is cut down to the pitch so a well is never
                // wider than its pitch; this goes through the WellBottomWidth_mm setter, which
                // also sets the top width.
                if (WellBottomWidth_mm > value && ColumnCount != 1)
                {
                    WellBottomWidth_mm = value;
                }

                if (WellBottomWidth_mm > value)
                {
                    WellBottomWidth_mm = value;
                }
                this.RaisePropertyChanged("ColumnPitch_mm");
            }
        }

        /// <summary>
        /// The range setters only store and notify; they do not clamp the pitch.
        /// </summary>
        public decimal MaxColumnPitch_mm
        {
            get => maxColumnPitch_mm;
            set
            {
                maxColumnPitch_mm = value;
                this.RaisePropertyChanged("MaxColumnPitch_mm");
            }
        }
        public decimal MinColumnPitch_mm
        {
            get => minColumnPitch_mm;
            set
            {
                minColumnPitch_mm = value;
                this.RaisePropertyChanged("MinColumnPitch_mm");
            }
        }
        /// <summary>
        /// well行ピッチ
        /// </summary>
        public decimal RowPitch_mm
        {
            get { return Source.RowPitch_mm; }
            set
            {
                // As with columns, the pitch is stored first; the well height is clamped to it
                // both before and after the ranges are recomputed, and the final check applies
                // even with a single row.
                Source.RowPitch_mm = value;
                if (WellBottomHeight_mm > value && RowCount != 1)
                {
                    WellBottomHeight_mm = value;
                }
                MaxMin_PitchAndWidth();

                if (WellBottomHeight_mm > value)
                {
                    WellBottomHeight_mm = value;
                }

                this.RaisePropertyChanged("RowPitch_mm");
            }
        }

        public decimal MaxRowPitch_mm
        {
            get => maxRowPitch_mm;
            set
            {
                maxRowPitch_mm = value;
                this.RaisePropertyChanged("MaxRowPitch_mm");
            }
        }

        public decimal MinRowPitch_mm
        {
            get => minRowPitch_mm;
            set
            {
                minRowPitch_mm = value;
                this.RaisePropertyChanged("MinRowPitch_mm");
            }
        }

        /// <summary>
        /// 左端well中心と左端横方向のステージ位置オフセット
        /// </summary>
        public decimal LeftMargin_mm
        {
            get { return Source.LeftMargin_mm; }
            set
            {
                Source.LeftMargin_mm = value;
                this.RaisePropertyChanged("LeftMargin_mm");
            }
        }

        /// <summary>
        /// Lowering the max clamps the current margin down to it; MinLeftMargin_mm has no matching
        /// clamp, so MaxMin_PitchAndWidth checks the lower bound itself.
        /// </summary>
        public decimal MaxLeftMargin_mm
        {
            get => maxLeftMargin_mm;
            set
            {
                maxLeftMargin_mm = value;
                if (LeftMargin_mm > MaxLeftMargin_mm)
                {
                    LeftMargin_mm = MaxLeftMargin_mm;
                }
                this.RaisePropertyChanged("MaxLeftMargin_mm");
            }
        }

        public decimal MinLeftMargin_mm
        {
            get => minLeftMargin_mm;
            set
            {
                minLeftMargin_mm = value;
                this.RaisePropertyChanged("MinLeftMargin_mm");
            }
        }

        /// <summary>
        /// UpLeft角well中心と左端横方向のステージ位置オフセット
        /// </summary>
        public decimal LeftMarginOffset_mm
        {
            get { return Source.LeftMarginOffset_mm; }
            set
            {
                Source.LeftMarginOffset_mm = value;
                this.RaisePropertyChanged("LeftMarginOffset_mm");
            }
        }

        /// <summary>
        /// 左端well中心と上端縦方向のステージ位置オフセット
        /// </summary>
        public decimal TopMargin_mm
        {
            get { return Source.TopMargin_mm; }
            set
            {
                Source.TopMargin_mm = value;
                this.RaisePropertyChanged("TopMargin_mm");
            }
        }

        /// <summary>
        /// Clamps the top margin down to the new max, as MaxLeftMargin_mm does for the left margin.
        /// </summary>
        public decimal MaxTopMargin_mm
        {
            get => maxTopMargin_mm;
            set
            {
                maxTopMargin_mm = value;
                if (TopMargin_mm > MaxTopMargin_mm)
                {
                    TopMargin_mm = MaxTopMargin_mm;
                }
                this.RaisePropertyChanged("MaxTopMargin_mm");
            }
        }

        public decimal MinTopMargin_mm
        {
            get => minTopMargin_mm;
            set
            {
                minTopMargin_mm = value;
                this.RaisePropertyChanged("MinTopMargin_mm");
            }
        }

        /// <summary>
        /// UpLeft角well中心と上端縦方向のステージ位置オフセット
        /// </summary>
        public decimal TopMarginOffset_mm
        {
            get { return Source.TopMarginOffset_mm; }
            set
            {
                Source.TopMarginOffset_mm = value;
                this.RaisePropertyChanged("TopMarginOffset_mm");
            }
        }

        /// <summary>
        /// Well上面横幅
        /// </summary>
        public decimal WellTopWidth_mm
        {
            // The top size setters raise no notification; the bottom size setters write them too,
            // so top and bottom are equal after any bottom change.
            get { return Source.WellTopWidth_mm; }
            set
            {
                Source.WellTopWidth_mm = value;
            }
        }

        /// <summary>
        /// well上面縦幅
        /// </summary>
        public decimal WellTopHeight_mm
        {
            get { return Source.WellTopHeight_mm; }
            set
            {
                Source.WellTopHeight_mm = value;
            }
        }

        /// <summary>
        /// Well底面横幅
        /// </summary>
        public decimal WellBottomWidth_mm
        {
            get { return Source.WellBottomWidth_mm; }
            set
            {
                // Writing the bottom width also writes the top width and, if the new width exceeds
                // the pitch, raises the pitch to match. This ends because the ColumnPitch_mm
                // setter only trims the width when it is larger than the pitch, and here they are
                // equal.
                Source.WellBottomWidth_mm = value;
                WellTopWidth_mm = value;
                if (value > ColumnPitch_mm)
                {
                    this.ColumnPitch_mm = value;
                }
                this.RaisePropertyChanged("WellBottomWidth_mm");
            }
        }

        /// <summary>
        /// well底面縦幅
        /// </summary>
        public decimal WellBottomHeight_mm
        {
            get { return Source.WellBottomHeight_mm; }
            set
            {
                // Same rule for rows: the top height follows the bottom height, and a height above
                // the row pitch lifts the pitch to it.
                Source.WellBottomHeight_mm = value;
                WellTopHeight_mm = value;
                if (value > RowPitch_mm)
                {
                    this.RowPitch_mm = value;
                }
                this.RaisePropertyChanged("WellBottomHeight_mm");
            }
        }

        public decimal MaxWellWidth_mm
        {
            get => maxWellWidth_mm;
            set
            {
                maxWellWidth_mm = value;
                this.RaisePropertyChanged("MaxWellWidth_mm");
            }
        }

        public decimal MinWellWidth_mm
        {
            get => minWellWidth_mm;
            set
            {
                minWellWidth_mm = value;
                this.RaisePropertyChanged("MinWellWidth_mm");
            }
        }

        public decimal MaxWellHeight_mm
        {
            get => maxWellHeight_mm;
            set
            {
                maxWellHeight_mm = value;
                this.RaisePropertyChanged("MaxWellHeight_mm");
            }
        }

        public decimal MinWellHeight_mm
        {
            get => minWellHeight_mm;
            set
            {
                minWellHeight_mm = value;
                this.RaisePropertyChanged("MinWellHeight_mm");
            }
        }

        /// <summary>
        /// Read-only; it is neither edited here nor copied on commit.
        /// </summary>
        public decimal WellVolume_ul
        {
            get { return this.Source.WellVolume_ul; }
        }

        /// <summary>
        /// ウェル底面検出の必要性判断（nullの場合判断しない）
        /// </summary>
        public bool? IsBottomDetect
        {
            get { return Source.IsBottomDetect; }
            set
            {
                // Each of these two setters raises the other's notification as well, so bindings
                // to both re-read Source after either changes.
                Source.IsBottomDetect = value;
                this.RaisePropertyChanged("IsBottomDetect");
                this.RaisePropertyChanged("LaserAFDetection"); //update LaserAFDetection when IsBottomDetect changed
            }
        }

        /// <summary>
        /// Laser AF検出タイプ
        /// </summary>
        public LaserAFDetectType LaserAFDetection
        {
            get { return Source.LaserAFDetectType; }
            set
            {
                Source.LaserAFDetectType = value;
                this.RaisePropertyChanged("LaserAFDetection");
                this.RaisePropertyChanged("IsBottomDetect");
            }
        }

        /// <summary>
        /// Laser AF検出タイプリスト
        /// </summary>
        public LaserAFDetectType[] LaserAFDetectionList
        {
            // Built once from Enum.GetValues on first read, after which the same array is
            // returned; callers share it, so writing into it changes the list for every later
            // read.
            get
            {
                if (laserAFDetectionList == null)
                {
                    laserAFDetectionList = (LaserAFDetectType[])Enum.GetValues(typeof(LaserAFDetectType));
                }
                return laserAFDetectionList;
            }
        }

        /// <summary>
        /// Plate製品ID
        /// </summary>
        public string ProductID
        {
            get { return Source.ProductID; }
            set
            {
                Source.ProductID = value;
                this.RaisePropertyChanged("ProductID");
            }
        }

        /// <summary>
        /// Plateメーカ
        /// </summary>
        public string Manufacturer
        {
            get { return Source.Manufacturer; }
            set
            {
                Source.Manufacturer = value;
                this.RaisePropertyChanged("Manufacturer");
            }
        }

        /// <summary>
        /// カバーガラス厚
        /// </summary>
        public decimal CoverGlassThickness_mm
        {
            get { return Source.CoverGlassThickness_mm; }
            set
            {
                Source.CoverGlassThickness_mm = value;
                this.RaisePropertyChanged("CoverGlassThickness_mm");
            }
        }

        /// <summary>
        /// カバーガラス厚（公差下限）
        /// </summary>
        public decimal? CoverGlassThicknessMin_mm
        {
            get { return Source.CoverGlassThicknessMin_mm; }
            set
            {
                Source.CoverGlassThicknessMin_mm = value;
                this.RaisePropertyChanged("CoverGlassThicknessMin_mm");
            }
        }

        /// <summary>
        /// カバーガラス材質
        /// </summary>
        public MaterialType CoverGlassMaterial
        {
            get { return Source.CoverGlassMaterial; }
            set
            {
                Source.CoverGlassMaterial = value;
                this.RaisePropertyChanged("CoverGlassMaterial");
            }
        }

        /// <summary>
        /// ウェルセルの位置
        /// </summary>
        public ECellPosition CellPosition
        {
            get { return Source.CellPosition; }
            set
            {
                Source.CellPosition = value;
                this.RaisePropertyChanged("CellPosition");
            }
        }

        /// <summary>
        /// カバーガラス材質リスト
        /// </summary>
        public MaterialType[] CoverGlassMaterials
        {
            // Cached the same way as LaserAFDetectionList.
            get
            {
                if (coverGlassMaterials == null)
                {
                    coverGlassMaterials = (MaterialType[])Enum.GetValues(typeof(MaterialType));
                }
                return coverGlassMaterials;
            }
        }

        /// <summary>
        /// ウェルセルの位置
        /// </summary>
        public ECellPosition[] CellPositions
        {
            get
            {
                if (cellPositions == null)
                {
                    cellPositions = (ECellPosition[])Enum.GetValues(typeof(ECellPosition));
                }
                return cellPositions;
            }
        }

        /// <summary>
        /// ウェルメディア屈折率
        /// </summary>
        public decimal MediumRefractiveIndex
        {
            get { return Source.MediumRefractiveIndex; }
            set
            {
                Source.MediumRefractiveIndex = value;
                this.RaisePropertyChanged("MediumRefractiveIndex");
            }
        }

        public string ID_Number
        {
            get { return Source.ID_Number; }
            set
            {
                Source.ID_Number = value;
                this.RaisePropertyChanged("ID_Number");
            }
        }

        /// <summary>
        /// オリジナルデータかどうか
        /// </summary>
        public bool IsOriginalData
        {
            get { return Source.IsOriginalData; }
            set
            {
                Source.IsOriginalData = value;
                this.RaisePropertyChanged("IsOriginalData");
            }
        }

        /// <summary>
        /// Read on each access from the static MainViewModel.Current.
        /// </summary>
        public MainCommands MainCommands
        {
            get
            {
                return MainViewModel.Current.MainCommands;
            }
        }

        private bool isEditMode = false;
        /// <summary>
        /// Setting it also announces IsEditModeAndAFmounted, which depends on it.
        /// </summary>
        public bool IsEditMode
        {
            get { return isEditMode; }
            set
            {
                isEditMode = value;
                this.RaisePropertyChanged("IsEditMode");
                this.RaisePropertyChanged("IsEditModeAndAFmounted");
            }
        }

        public bool IsEditModeAndAFmounted
        {
            get
            {
                // Computed on each read; a change to the auto-focus option raises no notification
                // here, only a change of IsEditMode does.
                return IsEditMode && MainViewModel.Current.EquipmentProvider.OptionUnits.IsAutoFocusUnit;
            }
        }

        /// <summary>
        /// Hold the original slide and its clone for the length of an edit; only BeginEditMode sets
        /// them, and neither is cleared after commit or cancel.
        /// </summary>
        private PreparedSlide previousSourceValue;
        private PreparedSlide editingCopy;

        public void BeginEditMode()
        {
            // Source becomes the clone, so every setter during the edit writes to the copy and the
            // original stays unchanged until commit. The ranges are computed last, which can
            // already move the copy's margins.
            IsEditMode = true;
            previousSourceValue = Source;
            editingCopy = (PreparedSlide)this.source.Clone();
            Source = editingCopy;
            MaxMin_PitchAndWidth();
        }

        public void CommitEditMode()
        {
            // Commit writes back into the original rather than adopting the clone: Source is
            // switched back first, then each value is copied through its setter so notifications
            // and cascades run. A prior BeginEditMode is needed, or editingCopy is null.
            Source = previousSourceValue;

            this.ProductID = editingCopy.ProductID;
            this.Manufacturer = editingCopy.Manufacturer;
            this.CoverGlassThickness_mm = editingCopy.CoverGlassThickness_mm;
            this.CoverGlassThicknessMin_mm = editingCopy.CoverGlassThicknessMin_mm;
            this.CoverGlassMaterial = editingCopy.CoverGlassMaterial;
            this.CellPosition = editingCopy.CellPosition;
            this.MediumRefractiveIndex = editingCopy.MediumRefractiveIndex;
            this.ID_Number = editingCopy.ID_Number;
            this.LeftMarginOffset_mm = editingCopy.LeftMarginOffset_mm;
            this.TopMarginOffset_mm = editingCopy.TopMarginOffset_mm;
            this.Width_mm = editingCopy.Width_mm;
            this.Depth_mm = editingCopy.Depth_mm;
            this.Height_mm = editingCopy.Height_mm;
            this.LeftMargin_mm = editingCopy.LeftMargin_mm;
            this.TopMargin_mm = editingCopy.TopMargin_mm;
            // Order matters: the well setters may raise a pitch, and the pitch setters re-run
            // MaxMin_PitchAndWidth, which can move the margins copied just above.
            this.WellBottomWidth_mm = editingCopy.WellBottomWidth_mm;
            this.WellBottomHeight_mm = editingCopy.WellBottomHeight_mm;
            this.WellTopWidth_mm = editingCopy.WellTopWidth_mm;
            this.WellTopHeight_mm = editingCopy.WellBottomHeight_mm;
            this.ColumnPitch_mm = editingCopy.ColumnPitch_mm;
            this.RowPitch_mm = editingCopy.RowPitch_mm;
            // The field, not the property, is cleared here so the count setters below neither
            // reject values nor recompute the layout over the copied pitches and sizes; the
            // property is set afterwards to raise the notifications.
            this.isEditMode = false;
            this.ColumnCount = editingCopy.ColumnCount;
            this.RowCount = editingCopy.RowCount;
            this.IsBottomDetect = editingCopy.IsBottomDetect;

            IsEditMode = false;
        }

        public void CancelEditMode()
        {
            // Restores the original, which the edit never touched, and raises a notification for
            // each bound property because the Source setter announces only some of them. A prior
            // BeginEditMode is needed, or the Source setter reads a null slide.
            Source = previousSourceValue;
            UpdatePresetWellCount();

            this.RaisePropertyChanged("ProductID");
            this.RaisePropertyChanged("Manufacturer");
            this.RaisePropertyChanged("CoverGlassThickness_mm");
            this.RaisePropertyChanged("CoverGlassThicknessMin_mm");
            this.RaisePropertyChanged("CoverGlassMaterial");
            this.RaisePropertyChanged("CellPosition");
            this.RaisePropertyChanged("MediumRefractiveIndex");
            this.RaisePropertyChanged("ID_Number");
            this.RaisePropertyChanged("LeftMarginOffset_mm");
            this.RaisePropertyChanged("TopMarginOffset_mm");
            this.RaisePropertyChanged("LeftMargin_mm");
            this.RaisePropertyChanged("TopMargin_mm");
            this.RaisePropertyChanged("WellBottomWidth_mm");
            this.RaisePropertyChanged("WellBottomHeight_mm");
            this.RaisePropertyChanged("ColumnPitch_mm");
            this.RaisePropertyChanged("RowPitch_mm");
            this.RaisePropertyChanged("ColumnCount");
            this.RaisePropertyChanged("RowCount");
            this.RaisePropertyChanged("WellCount");
            this.RaisePropertyChanged("Width_mm");
            this.RaisePropertyChanged("Depth_mm");
            this.RaisePropertyChanged("Height_mm");
            this.RaisePropertyChanged("IsBottomDetect");
            this.RaisePropertyChanged("LaserAFDetection");

            IsEditMode = false;
        }

        public SampleContainer SaveAs()
        {
            // Cancelling leaves the original as it was, so the edited clone is returned as a
            // separate container.
            CancelEditMode();
            return editingCopy;
        }

        /// <summary>
        /// Only returns the current Source, which is the clone during an edit; nothing is removed
        /// here.
        /// </summary>
        public SampleContainer Delete()
        {
            return Source;
        }

        /// <summary>The copy being edited; null outside an edit.</summary>
        public SampleContainer GetEditingSampleContainer() => editingCopy;

        /// <summary>
        /// Returns the field, so during an edit this is the clone, not the original.
        /// </summary>
        public SampleContainer SourceSampleContainer
        {
            get
            {
                return source;
            }
        }
    }
}
