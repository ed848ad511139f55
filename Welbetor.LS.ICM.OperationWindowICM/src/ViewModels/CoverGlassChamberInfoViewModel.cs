/*
 * Wraps a CoverGlassChamber model for editing in a view. Most properties read and write straight
 * through to the wrapped Source and raise change notifications. Choosing a layout in
 * SelectedWellCountViewModel fills in default pitches, well size and margins for that well count,
 * with x and y swapped unless the machine is a CV1000. It then derives min/max ranges and clamps
 * the margins. Editing runs through BeginEditMode, which swaps a clone in as Source, and then
 * CommitEditMode (copy the clone's values back onto the original through the setters),
 * CancelEditMode (restore the original and re-notify) or SaveAs (restore the original and return
 * the clone), while the pitch and well-size setters push each other to stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using System.ComponentModel;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// View model of a cover glass chamber.
    /// </summary>
    public class CoverGlassChamberInfoViewModel : ViewModelBase, ISampleContainerVM
    {
        /// <summary>
        /// The wrapped chamber, which nearly every geometry and detail property reads and writes
        /// through, so it must be assigned before they are used. While in edit mode it holds the
        /// editing clone rather than the stored chamber.
        /// </summary>
        private CoverGlassChamber source;

        /// <summary>
        /// Layout choices built once in the constructor; the Source setter and
        /// SelectedWellCountViewModel look entries up here.
        /// </summary>
        private List<WellCountViewModel> wellCountViewModels;
        /// <summary>
        /// Backing field for the chosen layout. The Source setter writes it directly, so matching a
        /// loaded chamber does not rerun the default-filling done by the public setter.
        /// </summary>
        private WellCountViewModel selectedWellCountViewModel;

        /// <summary>
        /// These limits are recomputed by MaxMin_PitchAndWidth (pitches and well size) and by
        /// AdjustLeftMargin/AdjustTopMargin (margins). They are published for the view, and the
        /// value setters in this class do not read them.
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
        /// Cached enum value array, filled on the first read of LaserAFDetectionList.
        /// </summary>
        private LaserAFDetectType[] laserAFDetectionList;
        /// <summary>
        /// Cached enum value array, filled on the first read of CoverGlassMaterials.
        /// </summary>
        private MaterialType[] coverGlassMaterials;

        #region For V CV1000
        /// <summary>
        /// Evaluated once when the object is built, so MainViewModel.Current and its equipment
        /// config must already exist when an instance is created. It decides both which layout list
        /// is built and whether the x and y defaults below are used as they are or swapped.
        /// </summary>
        private readonly bool isCV1000 = (MainViewModel.Current.EquipmentProvider.Config.MachineType == EMachineType.CV1000);
        //default value
        private readonly decimal w1r1h1wwx = 0.0m;
        /// <summary>
        /// One-well defaults. Set_PitchAndWidth copies wwx/wwy to the pitches, wcx/wcy to the well
        /// bottom size and tmx/tmy to the margins, mapping x to column/left on a CV1000 and to
        /// row/top otherwise. MaxMin_PitchAndWidth centers its ranges on the same values.
        /// </summary>
        private readonly decimal w1r1h1wwy = 0.0m;
        private readonly decimal w1r1h1wcx = 49.0m;
        private readonly decimal w1r1h1wcy = 20.0m;
        private readonly decimal w1r1h1tmx = 27.0m;     //default : Left-Margin
        private readonly decimal w1r1h1tmy = 12.0m;     //default : Top-Margin

        /// <summary>
        /// Two-well defaults, used when WellCount is 2 (1 row by 2 columns on a CV1000, 2 rows by 1
        /// column otherwise).
        /// </summary>
        private readonly decimal w2r1h1wwx = 26.0m;
        private readonly decimal w2r1h1wwy = 0.0m;
        private readonly decimal w2r1h1wcx = 24.0m;
        private readonly decimal w2r1h1wcy = 20.0m;
        private readonly decimal w2r1h1tmx = 15.0m;
        private readonly decimal w2r1h1tmy = 12.0m;

        /// <summary>
        /// Four-well defaults; wwy is 0 because the four-well layout has a single row on a CV1000
        /// and a single column otherwise.
        /// </summary>
        private readonly decimal w4r1h1wwx = 12.5m;
        private readonly decimal w4r1h1wwy = 0.0m;
        private readonly decimal w4r1h1wcx = 10.0m;
        private readonly decimal w4r1h1wcy = 20.0m;
        private readonly decimal w4r1h1tmx = 8.0m;
        private readonly decimal w4r1h1tmy = 12.0m;

        /// <summary>
        /// Eight-well defaults, the only set with a nonzero wwy, since only the 2-by-4 or 4-by-2
        /// layout has spacing along both axes.
        /// </summary>
        private readonly decimal w8r1h1wwx = 12.5m;
        private readonly decimal w8r1h1wwy = 11.0m;
        private readonly decimal w8r1h1wcx = 10.0m;
        private readonly decimal w8r1h1wcy = 9.0m;
        private readonly decimal w8r1h1tmx = 8.0m;
        private readonly decimal w8r1h1tmy = 7.0m;
        #endregion

        /// <summary>
        /// Builds the four selectable layouts, written as rows by columns, with well counts 1, 2, 4
        /// and 8, the only counts the default tables handle. On a CV1000 wells are added along
        /// columns (1x1, 1x2, 1x4, 2x4); otherwise they are added along rows (1x1, 2x1, 4x1, 4x2),
        /// matching the x/y swap in Set_PitchAndWidth. Source stays unset here.
        /// </summary>
        public CoverGlassChamberInfoViewModel()
        {
            wellCountViewModels = new List<WellCountViewModel>();

            if(isCV1000)
            {
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 1, ColumnCount = 1 });
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 1, ColumnCount = 2 });
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 1, ColumnCount = 4 });
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 2, ColumnCount = 4 });
            }
            else
            {
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 1, ColumnCount = 1 });
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 2, ColumnCount = 1 });
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 4, ColumnCount = 1 });
                wellCountViewModels.Add(new WellCountViewModel() { RowCount = 4, ColumnCount = 2 });
            }
        }
        #region IContainerViewModelImplement
        /// <summary>
        /// To registration, for display source container details.
        /// </summary>
        public CoverGlassChamber Source
        {
            get { return source; }
            // After storing the chamber, it selects the layout entry with the same row and column
            // counts, writing the backing field so no defaults are applied and no change is
            // raised. If no entry matches, Find returns null and the selection is cleared. If
            // value is null, the lambda throws and the empty catch leaves the previous selection
            // in place.
            set
            {
                source = value;

                try
                {
                    var vm = WellCountViewModels.Find(item => item.RowCount == source.RowCount && item.ColumnCount == source.ColumnCount);
                    selectedWellCountViewModel = vm;
                }
                catch
                {

                }

            }
        }

        /// <summary>
        /// Lens access window size X[mm]
        /// </summary>
        public decimal LensAccessWindowSizeX_mm { get; set; }

        /// <summary>
        /// Lens access window size Y[mm]
        /// </summary>
        public decimal LensAccessWindowSizeY_mm { get; set; }

        /// <summary>
        /// Number of wells.
        /// </summary>
        public int WellCount
        {
            get
            {
                return Source.WellCount;
            }
        }

        /// <summary>
        /// Number of well rows.
        /// </summary>
        public int RowCount
        {
            get
            {
                return Source.RowCount;
            }
            set
            {
                // Only the count is written. Pitches, sizes, margins and ranges are not refreshed
                // here, unlike when a layout is chosen through SelectedWellCountViewModel.
                Source.RowCount = value;
                // WellCount is read from the model, so it is re-notified together with the count.
                this.RaisePropertyChanged(nameof(RowCount));
                this.RaisePropertyChanged(nameof(WellCount));
            }
            
        }

        /// <summary>
        /// Number of well columns.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                return Source.ColumnCount;
            }
            set
            {
                // Same as RowCount: only the count is written, and WellCount is re-notified.
                Source.ColumnCount = value;
                this.RaisePropertyChanged(nameof(ColumnCount));
                this.RaisePropertyChanged(nameof(WellCount));
            }
        }

        public List<WellCountViewModel> WellCountViewModels
        {
            get
            {
                return this.wellCountViewModels;
            }
            set
            {
                this.wellCountViewModels = value;
            }
        }

        public WellCountViewModel SelectedWellCountViewModel
        {
            get
            {
                return selectedWellCountViewModel;
            }
            // The value must be non-null. Its counts are copied into the model first, because
            // Set_PitchAndWidth and MaxMin_PitchAndWidth branch on WellCount, RowCount and
            // ColumnCount. Defaults are set before the ranges, because the ranges and margin
            // clamping read the pitches just written.
            set
            {
                selectedWellCountViewModel = value;
                // Written to source directly, so no change notification is raised for RowCount,
                // ColumnCount, WellCount or this property.
                source.RowCount = value.RowCount;
                source.ColumnCount = value.ColumnCount;
                
                Set_PitchAndWidth();

                MaxMin_PitchAndWidth();
            }   
        }

        /// <summary>
        /// Derives min/max for the pitches and the well size around the default values for the
        /// current well count, not around the current values, then recomputes the margin limits. As
        /// in Set_PitchAndWidth, dfr1r1 becomes the column-pitch center, dfr2r1 the row-pitch
        /// center, dfr4r2 the width center and dfr8r2 the height center. Example, a CV1000 with 8
        /// wells (2 by 4): column pitch 7.5-17.5, row pitch 8-14, width 8-12, height 7-11. A well
        /// count other than 1, 2, 4 or 8 leaves every center and OuterJudge at 0.
        /// </summary>
        private void MaxMin_PitchAndWidth()
        {
            decimal dfr1r1, dfr2r1, dfr4r2, dfr8r2;
            dfr1r1 = 0m;
            dfr2r1 = 0m;
            dfr4r2 = 0m;
            dfr8r2 = 0m;
            // The plus/minus band for well width and height; each handled well count sets it to 2.
            decimal OuterJudge = 0m;
            if (isCV1000)
            {
                if (WellCount == 1)
                {   
                    dfr1r1 = w1r1h1wwx; 
                    dfr2r1 = w1r1h1wwy; 
                    dfr4r2 = w1r1h1wcx; 
                    dfr8r2 = w1r1h1wcy; 
                    
                    OuterJudge = 2m;
                }
                else if (WellCount == 2)
                {

                    dfr1r1 = w2r1h1wwx; 
                    dfr2r1 = w2r1h1wwy; 
                    dfr4r2 = w2r1h1wcx; 
                    dfr8r2 = w2r1h1wcy;
                    
                    OuterJudge = 2m;
                }
                else if (WellCount == 4)
                {
                    dfr1r1 = w4r1h1wwx; 
                    dfr2r1 = w4r1h1wwy; 
                    dfr4r2 = w4r1h1wcx; 
                    dfr8r2 = w4r1h1wcy;
                    
                    OuterJudge = 2m;

                }
                else if (WellCount == 8)//WellCount==8
                {
                    dfr1r1 = w8r1h1wwx; 
                    dfr2r1 = w8r1h1wwy; 
                    dfr4r2 = w8r1h1wcx; 
                    dfr8r2 = w8r1h1wcy; 
                    
                    OuterJudge = 2m;

                }
            }
            else
            {
                // Outside a CV1000, the y defaults fill the column slots and the x defaults fill
                // the row slots. For example, 2 wells (2 by 1) give a row-pitch center of 26 and a
                // column-pitch center of 0.
                if (WellCount == 1)
                {
                    dfr1r1 = w1r1h1wwy; 
                    dfr2r1 = w1r1h1wwx; 
                    dfr4r2 = w1r1h1wcy; 
                    dfr8r2 = w1r1h1wcx;
                    
                    OuterJudge = 2m;
                }
                else if (WellCount == 2)
                {

                    dfr1r1 = w2r1h1wwy; 
                    dfr2r1 = w2r1h1wwx; 
                    dfr4r2 = w2r1h1wcy; 
                    dfr8r2 = w2r1h1wcx; 
                    
                    OuterJudge = 2m;
                }
                else if (WellCount == 4)
                {
                    dfr1r1 = w4r1h1wwy; 
                    dfr2r1 = w4r1h1wwx; 
                    dfr4r2 = w4r1h1wcy; 
                    dfr8r2 = w4r1h1wcx; 
                    
                    OuterJudge = 2m;

                }
                else if (WellCount == 8)//WellCount==8
                {
                    dfr1r1 = w8r1h1wwy; 
                    dfr2r1 = w8r1h1wwx; 
                    dfr4r2 = w8r1h1wcy; 
                    dfr8r2 = w8r1h1wcx; 
                    
                    OuterJudge = 2m;

                }
            }

            //範囲
            if (RowCount == 1)
            {
                this.MinRowPitch_mm = 0;
                this.MaxRowPitch_mm = 0;

            }
            else
            {
                this.MinRowPitch_mm = dfr2r1 - 3m;
                this.MaxRowPitch_mm = dfr2r1 + 3m; //R1 vs R2 Pitch range = 3 
            }

            // Same rule for columns with a band of 5, e.g. a center of 12.5 gives 7.5-17.5.
            if (ColumnCount == 1)
            {
                this.MinColumnPitch_mm = 0;
                this.MaxColumnPitch_mm = 0;
            }
            else
            {
                this.MinColumnPitch_mm = dfr1r1 - 5m;
                this.MaxColumnPitch_mm = dfr1r1 + 5m; // V1r1 vs V2r1 Pitch range = 5
            }


            // Width and height ranges are centered on the default well size, even for a single row
            // or column.
            this.MinWellHeight_mm = dfr8r2 - OuterJudge ;
            this.MaxWellHeight_mm = dfr8r2 + OuterJudge ;
            this.MinWellWidth_mm = dfr4r2 - OuterJudge ;
            this.MaxWellWidth_mm = dfr4r2 + OuterJudge ;

            // The margin limits come last because they depend on the pitches, which are already
            // final at this point.
            AdjustLeftMargin();
            AdjustTopMargin();
        }

        /// <summary>
        /// Overwrites the pitches, well bottom size and both margins with the defaults for the
        /// current well count; counts other than 1, 2, 4 and 8 leave all of them unchanged. Order
        /// matters: the pitch setters can lower the well size and the size setters can raise a
        /// pitch, so sizes are written after pitches and the shown defaults end up stored as given.
        /// Example, CV1000 with 2 wells (1 by 2): column pitch 26, row pitch 0, width 24, height
        /// 20, left margin 15, top margin 12.
        /// </summary>
        private void Set_PitchAndWidth()
        {
            if (isCV1000)
            {
                if (WellCount == 1)
                {
                    this.ColumnPitch_mm = w1r1h1wwx;
                    this.RowPitch_mm = w1r1h1wwy;
                    this.WellBottomWidth_mm = w1r1h1wcx;
                    this.WellBottomHeight_mm = w1r1h1wcy;
                    this.LeftMargin_mm = w1r1h1tmx;
                    this.TopMargin_mm = w1r1h1tmy;
                }
                else if (WellCount == 2)
                {
                    this.ColumnPitch_mm = w2r1h1wwx;
                    this.RowPitch_mm = w2r1h1wwy;
                    this.WellBottomWidth_mm = w2r1h1wcx;
                    this.WellBottomHeight_mm = w2r1h1wcy;
                    this.LeftMargin_mm = w2r1h1tmx;
                    this.TopMargin_mm = w2r1h1tmy;
                }
                else if (WellCount == 4)
                {
                    this.ColumnPitch_mm = w4r1h1wwx;
                    this.RowPitch_mm = w4r1h1wwy;
                    this.WellBottomWidth_mm = w4r1h1wcx;
                    this.WellBottomHeight_mm = w4r1h1wcy;
                    this.LeftMargin_mm = w4r1h1tmx;
                    this.TopMargin_mm = w4r1h1tmy;
                }
                else if (WellCount == 8)
                {
                    this.ColumnPitch_mm = w8r1h1wwx;
                    this.RowPitch_mm = w8r1h1wwy;
                    this.WellBottomWidth_mm = w8r1h1wcx;
                    this.WellBottomHeight_mm = w8r1h1wcy;
                    this.LeftMargin_mm = w8r1h1tmx;
                    this.TopMargin_mm = w8r1h1tmy;
                }
            }
            else// V1000
            {
                // Here each x default goes to the row/top side and each y default to the
                // column/left side. For example, 2 wells (2 by 1) give row pitch 26, column pitch
                // 0, height 24, width 20, top margin 15 and left margin 12.
                if (WellCount == 1)
                {
                    this.ColumnPitch_mm = w1r1h1wwy;
                    this.RowPitch_mm = w1r1h1wwx;
                    this.WellBottomWidth_mm = w1r1h1wcy;
                    this.WellBottomHeight_mm = w1r1h1wcx;
                    this.LeftMargin_mm = w1r1h1tmy;
                    this.TopMargin_mm = w1r1h1tmx;
                }
                else if (WellCount == 2)
                {
                    this.ColumnPitch_mm = w2r1h1wwy;
                    this.RowPitch_mm = w2r1h1wwx;
                    this.WellBottomWidth_mm = w2r1h1wcy;
                    this.WellBottomHeight_mm = w2r1h1wcx;
                    this.LeftMargin_mm = w2r1h1tmy;
                    this.TopMargin_mm = w2r1h1tmx;
                }
                else if (WellCount == 4)
                {
                    this.ColumnPitch_mm = w4r1h1wwy;
                    this.RowPitch_mm = w4r1h1wwx;
                    this.WellBottomWidth_mm = w4r1h1wcy;
                    this.WellBottomHeight_mm = w4r1h1wcx;
                    this.LeftMargin_mm = w4r1h1tmy;
                    this.TopMargin_mm = w4r1h1tmx;
                }
                else if (WellCount == 8)
                {
                    this.ColumnPitch_mm = w8r1h1wwy;
                    this.RowPitch_mm = w8r1h1wwx;
                    this.WellBottomWidth_mm = w8r1h1wcy;
                    this.WellBottomHeight_mm = w8r1h1wcx;
                    this.LeftMargin_mm = w8r1h1tmy;
                    this.TopMargin_mm = w8r1h1tmx;
                }
            }

            //マイクロウェルプレートバグの(暫定)修正
            if (this.Width_mm > 70)
            {
                // Applies on either machine after the table values: a chamber wider than 70 mm
                // gets 20 mm added to its default left margin, e.g. 12 becomes 32.
                // AdjustLeftMargin may then clamp it when there are several columns.
                this.LeftMargin_mm += 20;
            }
          
        }
        /// <summary>
        /// With one column, the limits are 8 mm in from each edge of Width_mm, and LeftMargin_mm
        /// itself is not moved. With several columns, the limits keep the first well center at
        /// least half a pitch from the left edge and the last one at least half a pitch from the
        /// right edge: max = Width - pitch * (ColumnCount - 0.5). Example: Width 76, pitch 12.5, 4
        /// columns gives 6.25-32.25, and a margin of 40 becomes 32.25. Max is applied before min,
        /// so if the range is inverted the min wins.
        /// </summary>
        private void AdjustLeftMargin()
        {
            if (ColumnCount == 1)
            {
                this.MinLeftMargin_mm = 8.0m;
                this.MaxLeftMargin_mm = Source.Width_mm - 8.0m;
            }
            else
            {
                // margin is 0 here, so no extra gap is added at either end; AdjustTopMargin uses
                // 1.
                var margin = 0.0m;
                this.MinLeftMargin_mm = margin + ColumnPitch_mm / 2.0m;
                this.MaxLeftMargin_mm = Source.Width_mm - margin - (this.ColumnPitch_mm * ((ColumnCount) - 0.5m));
                if (this.LeftMargin_mm > this.MaxLeftMargin_mm)
                {
                    this.LeftMargin_mm = this.MaxLeftMargin_mm;
                }
                if (this.LeftMargin_mm < MinLeftMargin_mm)
                {
                    this.LeftMargin_mm = this.MinLeftMargin_mm;
                }
            }
        }
        /// <summary>
        /// Same scheme applied to Depth_mm and rows, with single-row limits 15 mm in from each edge
        /// and an extra 1 mm at both ends of the multi-row range. Example: Depth 26, pitch 11, 2
        /// rows gives min 1 + 5.5 = 6.5 and max 26 - 1 - 16.5 = 8.5.
        /// </summary>
        private void AdjustTopMargin()
        {
            if (RowCount == 1)
            {
                this.MinTopMargin_mm = 15.0m;
                this.MaxTopMargin_mm = Source.Depth_mm - 15.0m;
            }
            else
            {
                var margin = 1.0m;
                this.MinTopMargin_mm = margin + RowPitch_mm / 2.0m;
                this.MaxTopMargin_mm = Source.Depth_mm - margin - (this.RowPitch_mm * ((RowCount) - 0.5m));
                if (this.TopMargin_mm > this.MaxTopMargin_mm)
                {
                    this.TopMargin_mm = this.MaxTopMargin_mm;
                }
                if (this.TopMargin_mm < MinTopMargin_mm)
                {
                    this.TopMargin_mm = this.MinTopMargin_mm;
                }
            }
        }
        #endregion IContainerViewModelImplement

        #region Serch Criteria Properties
        /// <summary>
        /// Width of the container.
        /// </summary>
        public decimal Width_mm
        {
            get
            {
                return Source.Width_mm;
            }
            // Changing the width does not recompute the margin limits; they are refreshed on the
            // next layout choice or BeginEditMode.
            set
            {
                Source.Width_mm = value;
                this.RaisePropertyChanged(nameof(Width_mm));
            }
        }

        /// <summary>
        /// Depth of the container.
        /// </summary>
        public decimal Depth_mm
        {
            get
            {
                return Source.Depth_mm;
            }
            set
            {
                Source.Depth_mm = value;
                this.RaisePropertyChanged(nameof(Depth_mm));
            }
        }

        /// <summary>
        /// Height of the microplate.
        /// </summary>
        public decimal Height_mm
        {
            get
            {
                return Source.Height_mm;
            }
            set
            {
                Source.Height_mm = value;
                this.RaisePropertyChanged(nameof(Height_mm));
            }
        }


        /// <summary>
        /// Pitch spacing between wells horizontally.
        /// </summary>
        public decimal ColumnPitch_mm
        {
            get
            {
                return Source.ColumnPitch_mm;
            }
            // With several columns, the well width is lowered to the new pitch before the pitch is
            // stored, so the stored width does not exceed it. For example, width 24 and a new
            // pitch of 20 with 2 columns gives width 20. With one column, the pitch does not
            // constrain the width.
            set
            {
                //ウェルの幅よりはみ出る場合
                if (this.WellBottomWidth_mm > value && ColumnCount != 1)
                {
                    this.WellBottomWidth_mm = value;
                }
                
                Source.ColumnPitch_mm = value;
                this.RaisePropertyChanged(nameof(ColumnPitch_mm));
            }
        }

        public decimal MaxColumnPitch_mm
        {
            get
            {
                return maxColumnPitch_mm;
            }

            set
            {
                maxColumnPitch_mm = value;
                this.RaisePropertyChanged(nameof(MaxColumnPitch_mm));
            }
        }

        public decimal MinColumnPitch_mm
        {
            get
            {
                return minColumnPitch_mm;
            }

            set
            {
                minColumnPitch_mm = value;
                this.RaisePropertyChanged(nameof(MinColumnPitch_mm));
            }
        }

        /// <summary>
        /// Pitch spacing between wells vertically.
        /// </summary>
        public decimal RowPitch_mm
        {
            get
            {
                return Source.RowPitch_mm;
            }
            // Unlike ColumnPitch_mm, the pitch is stored first. When the height setter then runs,
            // its own check sees a pitch equal to the new height and does not set the pitch again.
            set
            {
                Source.RowPitch_mm = value;

                //ウェルの高さよりはみ出る場合
                if (this.WellBottomHeight_mm > value && RowCount!=1)
                {
                    this.WellBottomHeight_mm = value;
                }

                this.RaisePropertyChanged(nameof(RowPitch_mm));
                
            }
        }

        public decimal MaxRowPitch_mm
        {
            get
            {
                return maxRowPitch_mm;
            }

            set
            {
                maxRowPitch_mm = value;
                this.RaisePropertyChanged(nameof(MaxRowPitch_mm));
            }
        }

        public decimal MinRowPitch_mm
        {
            get
            {
                return minRowPitch_mm;
            }

            set
            {
                minRowPitch_mm = value;
                this.RaisePropertyChanged(nameof(MinRowPitch_mm));
            }
        }
        /// <summary>
        /// Distance from well center and the left end of microplate.
        /// </summary>
        public decimal LeftMargin_mm
        {
            get
            {
                return Source.LeftMargin_mm;
            }
            // No clamping here; the Min/Max limits are applied only by AdjustLeftMargin.
            set
            {
                Source.LeftMargin_mm = value;
                this.RaisePropertyChanged(nameof(LeftMargin_mm));
            }
        }

        public decimal MaxLeftMargin_mm
        {
            get
            {
                return maxLeftMargin_mm;
            }

            set
            {
                maxLeftMargin_mm = value;
                this.RaisePropertyChanged(nameof(MaxLeftMargin_mm));
            }
        }

        public decimal MinLeftMargin_mm
        {
            get
            {
                return minLeftMargin_mm;
            }

            set
            {
                minLeftMargin_mm = value;
                this.RaisePropertyChanged(nameof(MinLeftMargin_mm));
            }
        }

        /// <summary>
        /// Distance from LeftMargin to actual well (X) [mm].
        /// </summary>
        public decimal LeftMarginOffset_mm
        {
            get
            {
                return Source.LeftMarginOffset_mm;
            }
            set
            {
                Source.LeftMarginOffset_mm = value;
                this.RaisePropertyChanged(nameof(LeftMarginOffset_mm));
            }
        }

        /// <summary>
        /// Distance from well center and the upper end of microplate.
        /// </summary>
        public decimal TopMargin_mm
        {
            get
            {
                return Source.TopMargin_mm;
            }
            // No clamping here; the Min/Max limits are applied only by AdjustTopMargin.
            set
            {
                Source.TopMargin_mm = value;
                this.RaisePropertyChanged(nameof(TopMargin_mm));
            }
        }

        public decimal MaxTopMargin_mm
        {
            get
            {
                return maxTopMargin_mm;
            }

            set
            {
                maxTopMargin_mm = value;
                this.RaisePropertyChanged(nameof(MaxTopMargin_mm));
            }
        }

        public decimal MinTopMargin_mm
        {
            get
            {
                return minTopMargin_mm;
            }

            set
            {
                minTopMargin_mm = value;
                this.RaisePropertyChanged(nameof(MinTopMargin_mm));
            }
        }
        /// <summary>
        /// Distance from TopMargin to actual well (Y) [mm].
        /// </summary>
        public decimal TopMarginOffset_mm
        {
            get
            {
                return Source.TopMarginOffset_mm;
            }
            set
            {
                Source.TopMarginOffset_mm = value;
                this.RaisePropertyChanged(nameof(TopMarginOffset_mm));
            }
        }

        /// <summary>
        /// Nominal diameter of the well (width at the top of well).
        /// </summary>
        public decimal WellTopWidth_mm
        {
            get
            {
                return Source.WellTopWidth_mm;
            }
            set
            {
                Source.WellTopWidth_mm = value;
            }
        }

       

        /// <summary>
        /// Nominal diameter of the well (height at the top of well).
        /// </summary>
        public decimal WellTopHeight_mm
        {
            get
            {
                return Source.WellTopHeight_mm;
            }
            set
            {
                Source.WellTopHeight_mm = value;
            }
        }

        /// <summary>
        /// Nominal diameter of the well (width at the bottom of well).
        /// </summary>
        public decimal WellBottomWidth_mm
        {
            get
            {
                return Source.WellBottomWidth_mm;
            }
            // Writing the bottom width also writes the top width, so both match unless
            // WellTopWidth_mm is set afterward, as CommitEditMode does. With several columns, a
            // width above the pitch raises the pitch to it: pitch 12.5 and width 14 with 4 columns
            // gives pitch 14. The nested ColumnPitch_mm setter then finds the width not above the
            // pitch and stops.
            set
            {
                Source.WellBottomWidth_mm = value;
                this.WellTopWidth_mm = value;

                //ピッチより大きい場合相談しピッチを変更
                if (this.ColumnPitch_mm < value && ColumnCount !=1)
                {
                    this.ColumnPitch_mm = value;
                }
                this.RaisePropertyChanged(nameof(WellBottomWidth_mm));
            }
        }

        /// <summary>
        /// Nominal diameter of the well (height at the bottom of well).
        /// </summary>
        public decimal WellBottomHeight_mm
        {
            get
            {
                return Source.WellBottomHeight_mm;
            }
            // Mirrors WellBottomWidth_mm for rows: the top height follows, and with several rows a
            // height above the row pitch raises the pitch to it.
            set
            {
                Source.WellBottomHeight_mm = value;
                this.WellTopHeight_mm = value;

                //ピッチより大きい場合相談しピッチを変更
                if (this.RowPitch_mm < value && RowCount != 1)
                {
                    this.RowPitch_mm = value;
                }

                this.RaisePropertyChanged(nameof(WellBottomHeight_mm));
            }
        }
        public decimal MaxWellWidth_mm
        {
            get
            {
                return maxWellWidth_mm;
            }

            set
            {
                maxWellWidth_mm = value;
                this.RaisePropertyChanged(nameof(MaxWellWidth_mm));
            }
        }

        public decimal MinWellWidth_mm
        {
            get
            {
                return minWellWidth_mm;
            }

            set
            {
                minWellWidth_mm = value;
                this.RaisePropertyChanged(nameof(MinWellWidth_mm));
            }
        }

        public decimal MaxWellHeight_mm
        {
            get
            {
                return maxWellHeight_mm;
            }

            set
            {
                maxWellHeight_mm = value;
                this.RaisePropertyChanged(nameof(MaxWellHeight_mm));
            }
        }

        public decimal MinWellHeight_mm
        {
            get
            {
                return minWellHeight_mm;
            }

            set
            {
                minWellHeight_mm = value;
                this.RaisePropertyChanged(nameof(MinWellHeight_mm));
            }
        }

        /// <summary>
        /// Nominal amount of the fluid (volume) for each well [uL].
        /// </summary>
        public decimal WellVolume_ul
        {
            // Read-only pass-through; the view model offers no way to set the volume.
            get
            {
                return Source.WellVolume_ul;
            }
        }
        #endregion


        #region For Detail dialog Binding properties
        /// <summary>
        /// This property and LaserAFDetection each re-notify the other, so views bound to either
        /// one reread the model after a change.
        /// </summary>
        public bool? IsBottomDetect
        {
            get
            {
                return Source.IsBottomDetect;
            }
            set
            {
                Source.IsBottomDetect = value;
                this.RaisePropertyChanged(nameof(IsBottomDetect));
                this.RaisePropertyChanged(nameof(LaserAFDetection));
            }
        }
        public LaserAFDetectType LaserAFDetection
        {
            get
            {
                return Source.LaserAFDetectType;
            }
            set
            {
                Source.LaserAFDetectType = value;
                this.RaisePropertyChanged(nameof(LaserAFDetection));
                this.RaisePropertyChanged(nameof(IsBottomDetect));
            }
        }
        public LaserAFDetectType[] LaserAFDetectionList
        {
            get
            {
                // Filled once with every LaserAFDetectType value and reused on later reads for
                // binding.
                if (laserAFDetectionList == null)
                {
                    laserAFDetectionList = (LaserAFDetectType[])Enum.GetValues(typeof(LaserAFDetectType));
                }

                return laserAFDetectionList;
            }
        }
        public string ProductID
        {
            get
            {
                return Source.ProductID;
            }
            set
            {
                Source.ProductID = value;
                this.RaisePropertyChanged(nameof(ProductID));
            }
        }
        public string Manufacturer
        {
            get
            {
                return Source.Manufacturer;
            }
            set
            {
                Source.Manufacturer = value;
                this.RaisePropertyChanged(nameof(Manufacturer));
            }
        }
        public decimal CoverGlassThickness_mm
        {
            get
            {
                return Source.CoverGlassThickness_mm;
            }
            set
            {
                Source.CoverGlassThickness_mm = value;
                this.RaisePropertyChanged(nameof(CoverGlassThickness_mm));
            }
        }
        public decimal? CoverGlassThicknessMin_mm
        {
            get
            {
                return Source.CoverGlassThicknessMin_mm;
            }
            set
            {
                Source.CoverGlassThicknessMin_mm = value;
                this.RaisePropertyChanged(nameof(CoverGlassThicknessMin_mm));
            }
        }
        public MaterialType CoverGlassMaterial
        {
            get
            {
                return Source.CoverGlassMaterial;
            }
            set
            {
                Source.CoverGlassMaterial = value;
                this.RaisePropertyChanged(nameof(CoverGlassMaterial));
            }
        }
        public MaterialType[] CoverGlassMaterials
        {
            get
            {
                // Filled once with every MaterialType value and reused on later reads.
                if (coverGlassMaterials == null)
                {
                    coverGlassMaterials = (MaterialType[])Enum.GetValues(typeof(MaterialType));
                }

                return coverGlassMaterials;
            }
        }
        public decimal MediumRefractiveIndex
        {
            get
            {
                return Source.MediumRefractiveIndex;
            }
            set
            {
                Source.MediumRefractiveIndex = value;
                this.RaisePropertyChanged(nameof(MediumRefractiveIndex));
            }
        }
        public string ID_Number
        {
            get
            {
                return Source.ID_Number;
            }
            set
            {
                Source.ID_Number = value;
                this.RaisePropertyChanged(nameof(ID_Number));
            }
        }
        public bool IsOriginalData
        {
            get
            {
                return Source.IsOriginalData;
            }
            set
            {
                Source.IsOriginalData = value;
                this.RaisePropertyChanged(nameof(IsOriginalData));
            }
        }

        /// <summary>
        /// base view model must have
        /// </summary>
        public MainCommands MainCommands
        {
            get
            {
                // Forwarded from the application-wide MainViewModel.Current on each read.
                return MainViewModel.Current.MainCommands;
            }
        }


        #endregion
        private bool isEditMode;
        /// <summary>
        /// Also notifies IsEditModeAndAFmounted, because that value is computed from this flag.
        /// </summary>
        public bool IsEditMode
        {
            get
            {
                return this.isEditMode;
            }
            set
            {
                this.isEditMode = value;
                this.RaisePropertyChanged(nameof(IsEditMode));
                this.RaisePropertyChanged(nameof(IsEditModeAndAFmounted));
            }
        }

        public bool IsEditModeAndAFmounted
        {
            get
            {
                // True only in edit mode with an autofocus option unit fitted; recomputed on each
                // read.
                return this.IsEditMode && MainViewModel.Current.EquipmentProvider.OptionUnits.IsAutoFocusUnit;
            }
        }

        // Field for Container editing
        private CoverGlassChamber previousSourceValue;
        /// <summary>
        /// previousSourceValue is the chamber that was Source when editing began. editingCopy is
        /// its clone, and it is kept after commit or cancel, which lets SaveAs return it.
        /// </summary>
        private CoverGlassChamber editingCopy;
        /// <summary>
        /// Swaps a clone in as Source so edits made through the properties change only the clone
        /// until CommitEditMode. Source must be non-null, since Clone is called on it. Setting
        /// Source reselects the matching layout without applying defaults. MaxMin_PitchAndWidth
        /// then refreshes the ranges, which can clamp the clone's margins in a multi-column or
        /// multi-row layout.
        /// </summary>
        public void BeginEditMode()
        {
            this.IsEditMode = true;

            this.previousSourceValue = this.Source;
            this.editingCopy = (CoverGlassChamber)this.source.Clone();
            this.Source = editingCopy;
            MaxMin_PitchAndWidth();
        }
        /// <summary>
        /// Puts the original chamber back as Source and copies the clone's values onto it through
        /// the public setters, so each change is notified and the pitch/size coupling runs. Pitches
        /// are copied before sizes, and a size setter may still raise a pitch that is smaller than
        /// the copied size. Counts are copied last, so during the geometry copy the pitch/size
        /// checks use the original chamber's counts.
        /// </summary>
        public void CommitEditMode()
        {
            this.Source = previousSourceValue;
            this.ProductID = editingCopy.ProductID;
            this.Manufacturer = editingCopy.Manufacturer;
            this.CoverGlassThickness_mm = editingCopy.CoverGlassThickness_mm;
            this.CoverGlassThicknessMin_mm = editingCopy.CoverGlassThicknessMin_mm;
            this.CoverGlassMaterial = editingCopy.CoverGlassMaterial;
            this.MediumRefractiveIndex = editingCopy.MediumRefractiveIndex;
            this.ID_Number = editingCopy.ID_Number;

            this.LeftMarginOffset_mm = editingCopy.LeftMarginOffset_mm;
            this.TopMarginOffset_mm = editingCopy.TopMarginOffset_mm;

            this.Width_mm = editingCopy.Width_mm;
            this.Depth_mm = editingCopy.Depth_mm;
            this.Height_mm = editingCopy.Height_mm;

            this.LeftMargin_mm = editingCopy.LeftMargin_mm;
            this.TopMargin_mm = editingCopy.TopMargin_mm;

            this.ColumnPitch_mm = editingCopy.ColumnPitch_mm;
            this.RowPitch_mm = editingCopy.RowPitch_mm;

            this.WellBottomWidth_mm = editingCopy.WellBottomWidth_mm;
            this.WellBottomHeight_mm = editingCopy.WellBottomHeight_mm;

            // Copied after WellBottomWidth_mm because that setter also overwrote the top width.
            this.WellTopWidth_mm = editingCopy.WellTopWidth_mm;
            this.WellTopHeight_mm = editingCopy.WellBottomHeight_mm;

            // Wellが変わったら s_Volumeが反応して正しくない値が入る。だからここで変更する
            this.ColumnCount = editingCopy.ColumnCount;
            this.RowCount = editingCopy.RowCount;

            this.IsBottomDetect = editingCopy.IsBottomDetect;

            this.IsEditMode = false;
        }
        /// <summary>
        /// Restores the original as Source and re-notifies each shown value so bindings reread the
        /// original. The layout selection follows through the Source setter, but the min/max limits
        /// are not recomputed. editingCopy is kept.
        /// </summary>
        public void CancelEditMode()
        {
            this.Source = previousSourceValue;
            this.RaisePropertyChanged(nameof(ProductID));
            this.RaisePropertyChanged(nameof(Manufacturer));
            this.RaisePropertyChanged(nameof(CoverGlassThickness_mm));
            this.RaisePropertyChanged(nameof(CoverGlassThicknessMin_mm));
            this.RaisePropertyChanged(nameof(CoverGlassMaterial));
            this.RaisePropertyChanged(nameof(MediumRefractiveIndex));
            this.RaisePropertyChanged(nameof(ID_Number));

            this.RaisePropertyChanged(nameof(LeftMarginOffset_mm));
            this.RaisePropertyChanged(nameof(TopMarginOffset_mm));

            this.RaisePropertyChanged(nameof(LeftMargin_mm));
            this.RaisePropertyChanged(nameof(TopMargin_mm));

            this.RaisePropertyChanged(nameof(WellBottomWidth_mm));
            this.RaisePropertyChanged(nameof(WellBottomHeight_mm));
            this.RaisePropertyChanged(nameof(ColumnPitch_mm));
            this.RaisePropertyChanged(nameof(RowPitch_mm));

            this.RaisePropertyChanged(nameof(ColumnCount));
            this.RaisePropertyChanged(nameof(RowCount));
            this.RaisePropertyChanged(nameof(WellCount));

            this.RaisePropertyChanged(nameof(Width_mm));
            this.RaisePropertyChanged(nameof(Depth_mm));
            this.RaisePropertyChanged(nameof(Height_mm));

            this.RaisePropertyChanged(nameof(IsBottomDetect));
            this.RaisePropertyChanged(nameof(LaserAFDetection));

            this.IsEditMode = false;
        }
        /// <summary>
        /// Leaves the original chamber as it was before editing and returns the edited clone as a
        /// separate container. Returns null if BeginEditMode was never called.
        /// </summary>
        public SampleContainer SaveAs()
        {
            this.CancelEditMode();
            return this.editingCopy;
        }

        public SampleContainer Delete()
        {
            // Returns the current Source without changing this view model; in edit mode that is
            // the clone.
            return this.Source;
        }

        #region ISampleContainerVM member
        /// <summary>The copy being edited; null outside an edit.</summary>
        public SampleContainer GetEditingSampleContainer() => editingCopy;

        public SampleContainer SourceSampleContainer
        {
            get
            {
                // Returns the backing field, so in edit mode this is the clone, the same object
                // GetEditingSampleContainer returns.
                return this.source;
            }
        }
        #endregion ISampleContainerVM member
    }

    /// <summary>
    /// One selectable rows-by-columns layout. Its WellCount is the product of the two counts, e.g.
    /// 2 rows and 4 columns give 8, which is the value the chamber's default tables are chosen by.
    /// </summary>
    public class WellCountViewModel : ViewModelBase
    {
        private int rowCount;
        public int RowCount
        {
            get
            {
                return this.rowCount;
            }
            set
            {
                this.rowCount = value;
                // Either count change notifies WellCount, because it is computed from both.
                this.RaisePropertyChanged(nameof(RowCount));
                this.RaisePropertyChanged(nameof(WellCount));
            }
        }

        private int columnCount;
        public int ColumnCount
        {
            get
            {
                return this.columnCount;
            }
            set
            {
                this.columnCount = value;
                this.RaisePropertyChanged(nameof(ColumnCount));
                this.RaisePropertyChanged(nameof(WellCount));
            }
        }

        public int WellCount
        {
            get
            {
                return this.RowCount * this.ColumnCount;
            }
        }

    }
}
