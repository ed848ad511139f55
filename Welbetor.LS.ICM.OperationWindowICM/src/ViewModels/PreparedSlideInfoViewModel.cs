/*
 * Binds one prepared slide and its observable-area rectangle, whose limits are named after the
 * cover glass, to the editor view. Margin fields are set through the lens-access window sizes or
 * SetHorizontalMarginAttachmentSlide and bound the constraint properties. The X setter clamps the
 * area's left edge to those constraints. Commands centre the area or step it left or right, and
 * run a lens position test through the shared MainViewModel.Current. Edit mode swaps Source for a
 * clone, so edits can be committed into the original, cancelled, or handed out as a new container
 * by SaveAs.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class PreparedSlideInfoViewModel : ViewModelBase, ISampleContainerVM
    {

        private PreparedSlide source;

        /// <summary>
        /// The setter raises no change; CancelEditMode raises the property changes itself after
        /// swapping.
        /// </summary>
        public PreparedSlide Source
        {
            get { return source; }
            set { source = value; }
        }
        public ESampleContainerType ContainerType
        {
            get
            {
                return Source.ContainerType;
            }
        }

        #region 旧コードで順次レンガタイルとかに置き換えていくところ
        /// <summary>
        /// Default margins in mm, kept until the window-size setters or
        /// SetHorizontalMarginAttachmentSlide replace them; the constraint properties below read
        /// them.
        /// </summary>
        private decimal horizontalLeftMargin_mm = 8.0m;
        private decimal horizontalRightMargin_mm = 8.0m;
        private decimal verticalMargin_mm = 5.0m;
        /// <summary>
        /// Fixed minimum width and height in mm; nothing here changes them.
        /// </summary>
        private decimal coverGlassWidthMin_mm = 10m;
        private decimal coverGlassHeightMin_mm = 10m;
        /// <summary>
        /// ここ使っていいのは、Source.LensAccessiblePointをセットした後だけ
        /// </summary>
        public decimal LensAccessWindowSizeX_mm
        {
            // Splits the slide width not covered by the window evenly into left and right margins,
            // never below 0. Example: width 76 and a 60 mm window give 8 and 8; a window wider
            // than the slide gives 0 and 0.
            set
            {
                decimal margin = SlideGlassWidth_mm - value > 0 ? SlideGlassWidth_mm - value : 0;
                horizontalLeftMargin_mm = margin / 2;
                horizontalRightMargin_mm = margin / 2;
            }
        }
        public decimal LensAccessWindowSizeY_mm
        {
            set
            {
                // Same for height: slide height 26 and a 16 mm window give a vertical margin of 5
                // at top and bottom.
                decimal margin = SlideGlassHeight_mm - value > 0 ? SlideGlassHeight_mm - value : 0;
                VerticalMargin_mm = margin / 2;
            }
        }
        /// <summary>
        /// Sets unequal left and right margins directly and leaves the vertical margin as is.
        /// </summary>
        public void SetHorizontalMarginAttachmentSlide(decimal left, decimal right)
        {
            this.horizontalLeftMargin_mm = left;
            this.horizontalRightMargin_mm = right;
        }
        public decimal HorizontalLeftMargin_mm
        {
            get
            {
                return horizontalLeftMargin_mm;
            }
        }
        public decimal HorizontalRightMargin_mm
        {
            get
            {
                return horizontalRightMargin_mm;
            }
        }
        /// <summary>
        /// Private: set only by the Y window size and read only by CoverGlassHeightMax_mm.
        /// </summary>
        private decimal VerticalMargin_mm
        {
            get
            {
                return verticalMargin_mm;
            }

            set
            {
                verticalMargin_mm = value;
            }
        }
        #endregion

        #region CoverGlassLocationの制約式
        /// <summary>
        /// Largest left edge that keeps the area's right side inside the right margin. Example:
        /// slide 76, area width 22 and right margin 8 give 46.
        /// </summary>
        public decimal CoverGlassLeftMax_mm
        {
            get
            {
                return SlideGlassWidth_mm - ObservableAreaRectWidth_mm - HorizontalRightMargin_mm;
            }
        }
        public decimal CoverGlassLeftMin_mm
        {
            get
            {
                return HorizontalLeftMargin_mm;
            }
        }
        public decimal CoverGlassWidthMin_mm
        {
            get
            {
                return coverGlassWidthMin_mm;
            }
        }
        /// <summary>
        /// Largest width for the current left edge: slide 76, X 8 and right margin 8 give 60.
        /// </summary>
        public decimal CoverGlassWidthMax_mm
        {
            get
            {
                return SlideGlassWidth_mm - ObservableAreaRectX_mm - HorizontalRightMargin_mm;
            }
        }
        public decimal CoverGlassHeightMin_mm
        {
            get
            {
                return coverGlassHeightMin_mm;
            }
        }
        /// <summary>
        /// Slide height less the vertical margin on both sides: 26 - 2 * 5 = 16.
        /// </summary>
        public decimal CoverGlassHeightMax_mm
        {
            get
            {
                return SlideGlassHeight_mm - VerticalMargin_mm * 2;
            }
        }

        #endregion

        #region スライドガラスに対するカバーガラスの配置と寸法の編集
        public decimal ObservableAreaRectX_mm
        {
            get
            {
                return Source.ObservableAreaRectX_mm;
            }
            // Clamps to the max first, then the min, so when the max is below the min (area too
            // wide for the slide) the min wins. Right and WidthMax depend on X, so their changes
            // are raised as well.
            set
            {
                decimal newValue = value;
                if (newValue > CoverGlassLeftMax_mm)
                {
                    newValue = CoverGlassLeftMax_mm;
                }
                if (newValue < CoverGlassLeftMin_mm)
                {
                    newValue = CoverGlassLeftMin_mm;
                }
                Source.ObservableAreaRectX_mm = newValue;
                this.RaisePropertyChanged("ObservableAreaRectX_mm");
                this.RaisePropertyChanged("ObservableAreaRectRight_mm");
                this.RaisePropertyChanged("CoverGlassWidthMax_mm");
            }
        }
        public decimal ObservableAreaRectRight_mm
        {
            get
            {
                return ObservableAreaRectX_mm + ObservableAreaRectWidth_mm;
            }
        }
        public decimal ObservableAreaRectY_mm
        {
            get
            {
                return Source.ObservableAreaRectY_mm;
            }
            set
            {
                Source.ObservableAreaRectY_mm = value;
                this.RaisePropertyChanged("ObservableAreaRectY_mm");
            }
        }
        public decimal ObservableAreaRectWidth_mm
        {
            get
            {
                return Source.ObservableAreaRectWidth_mm;
            }
            // Width is stored without clamping and X is not re-clamped; the notices let bindings
            // re-read X, Right and LeftMax, which depend on width.
            set
            {
                Source.ObservableAreaRectWidth_mm = value;
                this.RaisePropertyChanged("ObservableAreaRectWidth_mm");
                this.RaisePropertyChanged("ObservableAreaRectX_mm");
                this.RaisePropertyChanged("ObservableAreaRectRight_mm");
                this.RaisePropertyChanged("CoverGlassLeftMax_mm");
            }
        }
        public decimal ObservableAreaRectHeight_mm
        {
            get
            {
                return Source.ObservableAreaRectHeight_mm;
            }
            // Setting the height also re-centres the area vertically through the Y setter: slide
            // height 26 and area height 22 put Y at 2.
            set
            {
                Source.ObservableAreaRectHeight_mm = value;
                this.RaisePropertyChanged("ObservableAreaRectHeight_mm");
                ObservableAreaRectY_mm = (SlideGlassHeight_mm - ObservableAreaRectHeight_mm) / 2;
            }
        }

        /// <summary>
        /// Width maps to the slide's Width_mm and height to its Depth_mm; neither setter raises
        /// changes for the constraint properties that depend on them.
        /// </summary>
        public decimal SlideGlassWidth_mm
        {
            get
            {
                return Source.Width_mm;
            }
            set
            {
                Source.Width_mm = value;
                this.RaisePropertyChanged("SlideGlassWidth_mm");
            }
        }
        public decimal SlideGlassHeight_mm
        {
            get
            {
                return Source.Depth_mm;
            }
            set
            {
                Source.Depth_mm = value;
                this.RaisePropertyChanged("SlideGlassHeight_mm");
            }
        }
        public decimal XOffset_mm
        {
            get
            {
                return Source.XOffset_mm;
            }
        }
        public decimal YOffset_mm
        {
            get
            {
                return Source.YOffset_mm;
            }
        }
        /// <summary>
        /// VM側に持たせる参照用のフラグ。
        /// </summary>
        public bool IsPreparedSlide
        {
            get
            {
                return PreparedSlide.IsPreparedSlide(Source);
            }
        }

        /// <summary>
        /// モデルコード側に保存する可能性があるプロパティ
        /// </summary>
        public decimal CoverGlassZOffset_mm
        {
            get
            {
                return Source.CoverGlassZOffset_mm;
            }
            // Unlike the neighbouring setters, raises no property change.
            set
            {
                Source.CoverGlassZOffset_mm = value;
            }
        }

        #endregion

        #region 共通属性周りの実装
        public string ProductID
        {
            get
            {
                return Source.ProductID;
            }
            set
            {
                Source.ProductID = value;
                this.RaisePropertyChanged("ProductID");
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
                this.RaisePropertyChanged("Manufacturer");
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
                this.RaisePropertyChanged("CoverGlassThickness_mm");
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
                this.RaisePropertyChanged("CoverGlassThicknessMin_mm");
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
                this.RaisePropertyChanged("CoverGlassMaterial");
            }
        }
        MaterialType[] coverGlassMaterials;
        /// <summary>
        /// Caches every MaterialType value on first read for a selection list.
        /// </summary>
        public MaterialType[] CoverGlassMaterials
        {
            get
            {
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
                this.RaisePropertyChanged("MediumRefractiveIndex");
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
                this.RaisePropertyChanged("ID_Number");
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
                this.RaisePropertyChanged("IsOriginalData");
            }
        }
        #endregion

        #region スライドボタンの位置を変更するコマンド
        DelegateCommand<string> setCoverGlassLocationToCommand;
        Dictionary<string, Action<PreparedSlide>> posActDic;

        /// <summary>
        /// Created on first read; the string parameter picks Center, Left or Right.
        /// </summary>
        public ICommand SetCoverGlassLocationToCommand
        {
            get
            {
                if (setCoverGlassLocationToCommand == null)
                {
                    setCoverGlassLocationToCommand = new DelegateCommand<string>
                        (SetCoverGlassLocationToCommand_Executed, SetCoverGlassLocationToCommand_CanExecute);
                }
                return setCoverGlassLocationToCommand;
            }
        }

        /// <summary>
        /// Enabled only while the measurement context's selected sample container is a
        /// PreparedSlide.
        /// </summary>
        private bool SetCoverGlassLocationToCommand_CanExecute(string param)
        {
            return MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer is PreparedSlide;
        }

        private void SetCoverGlassLocationToCommand_Executed(string param)
        {
            var preparedSlide = MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer as PreparedSlide;
            // Built once per instance; a parameter other than the three keys makes the indexer
            // throw KeyNotFoundException.
            if (posActDic == null)
            {
                posActDic = new Dictionary<string, Action<PreparedSlide>>
                {
                    {"Center", ToCenter },
                    {"Left", ToLeft },
                    {"Right", ToRight }
                };
            }
            // The action gets the selected slide but writes this view model's properties, so each
            // move passes through the X setter's clamp.
            posActDic[param].Invoke(preparedSlide);
        }

        /// <summary>
        /// Centres on the selected slide's size: width 76 and area width 22 give X = 27, which the
        /// X setter may still clamp.
        /// </summary>
        private void ToCenter(PreparedSlide preparedSlide)
        {
            ObservableAreaRectX_mm = (preparedSlide.Width_mm - ObservableAreaRectWidth_mm) / 2;
            ObservableAreaRectY_mm = (preparedSlide.Depth_mm - ObservableAreaRectHeight_mm) / 2;
        }

        /// <summary>
        /// Steps 5 mm left only while X is above 6 mm: from X = 10 one step gives 5 and the next is
        /// refused. The X setter can still raise the result to the left margin.
        /// </summary>
        private void ToLeft(PreparedSlide preparedSlide)
        {
            var stepX_mm = 5;
            var padding = 6;
            if (ObservableAreaRectX_mm > padding)
            {
                ObservableAreaRectX_mm -= stepX_mm;
            }
        }

        /// <summary>
        /// Steps 5 mm right only while X is below the selected slide's width less its area width
        /// less 6 mm. With 76 and 22 that limit is 48, and the X setter clamps the result to
        /// CoverGlassLeftMax_mm.
        /// </summary>
        private void ToRight(PreparedSlide preparedSlide)
        {
            var stepX_mm = 5;
            var padding = 6;
            if (ObservableAreaRectX_mm < preparedSlide.Width_mm - preparedSlide.ObservableAreaRectWidth_mm - padding)
            {
                ObservableAreaRectX_mm += stepX_mm;
            }
        }
        #endregion

        #region LensPositionTest
        DelegateCommand lensPositionTestCommand;

        public ICommand LensPositionTestCommand
        {
            get
            {
                // The null check means the interlock handler, which re-evaluates CanExecute on
                // each status change, is attached once per instance.
                if (lensPositionTestCommand == null)
                {
                    lensPositionTestCommand = new DelegateCommand(LensPositionTestCommand_Executed, LensPositionTestCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.SatusChanged += 
                        (sender, args) => { lensPositionTestCommand.RaiseCanExecuteChanged(); };
                }
                return lensPositionTestCommand;
            }
        }

        /// <summary>
        /// Follows whether the one-click acquisition command may run.
        /// </summary>
        private bool LensPositionTestCommand_CanExecute()
        {
            return MainViewModel.Current.MainCommands.StartOneClickAcquision.CanExecute(null);
        }

        private void LensPositionTestCommand_Executed()
        {
            // Z is moved to the objective-lens/cover-glass-surface position before the stage
            // action list runs.
            MainViewModel.Current.DeviceManager.DeviceZMotor
                .SetPos(IZMotor_Pos.ObjLensCoverGlassSurface);
            // First() throws if the area has no fields.
            var field = MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields.First();
            var posX = field.X;
            var posY = field.Y;
            // The first field is moved to (0, 0) for the test. Its coordinates and the
            // field-centre offset are put back afterwards, even if Exec throws.
            field.X = 0;
            field.Y = 0;
            var backup = FieldStageWrap.FieldCenterOffset_mm;
            try
            {
                // Builds the action list for the single area and runs it while the field sits at
                // the origin.
                MainViewModel.Current.ActionListMaker.MakeActionListOneField(MainViewModel.Current.MeasurementSetting.Protocol.OneArea).Exec();
            }
            finally
            {
                FieldStageWrap.FieldCenterOffset_mm = backup;
                field.X = posX;
                field.Y = posY;
            }
        }
        #endregion

        #region EditModeの編集機能
        bool isEditMode;
        public bool IsEditMode
        {
            get
            {
                return isEditMode;
            }
            set
            {
                isEditMode = value;
                this.RaisePropertyChanged("IsEditMode");
            }
        }
        private Welbetor.LS.ICM.Models.ModelData.Schema.PreparedSlide previousSourceValue;
        private Welbetor.LS.ICM.Models.ModelData.Schema.PreparedSlide editingCopy;
        /// <summary>
        /// Keeps the original and points Source at a clone, so every property write until commit or
        /// cancel lands in the clone.
        /// </summary>
        public void BeginEditMode()
        {
            IsEditMode = true;
            previousSourceValue = Source;
            editingCopy = (PreparedSlide)Source.Clone();
            Source = editingCopy;
        }
        public void CommitEditMode()
        {
            // Source must switch back to the original before the values are copied. Each setter
            // then writes into the original and raises its change. X is set after width and slide
            // size, so X is clamped against the edited width and slide size.
            Source = previousSourceValue;
            ProductID = editingCopy.ProductID;
            Manufacturer = editingCopy.Manufacturer;
            CoverGlassThickness_mm = editingCopy.CoverGlassThickness_mm;
            CoverGlassThicknessMin_mm = editingCopy.CoverGlassThicknessMin_mm;
            CoverGlassMaterial = editingCopy.CoverGlassMaterial;
            MediumRefractiveIndex = editingCopy.MediumRefractiveIndex;
            ID_Number = editingCopy.ID_Number;
            ObservableAreaRectY_mm = editingCopy.ObservableAreaRectY_mm;
            ObservableAreaRectWidth_mm = editingCopy.ObservableAreaRectWidth_mm;
            ObservableAreaRectHeight_mm = editingCopy.ObservableAreaRectHeight_mm;
            SlideGlassWidth_mm = editingCopy.Width_mm;
            SlideGlassHeight_mm = editingCopy.Depth_mm;
            ObservableAreaRectX_mm = editingCopy.ObservableAreaRectX_mm;
            CoverGlassZOffset_mm = editingCopy.CoverGlassZOffset_mm;
            IsEditMode = false;
        }
        /// <summary>
        /// Points Source back at the original and raises each edited property's change so bindings
        /// show the original values; the clone's edits are dropped. Must follow BeginEditMode,
        /// since previousSourceValue is null before it.
        /// </summary>
        public void CancelEditMode()
        {
            Source = previousSourceValue;
            this.RaisePropertyChanged("ProductID");
            this.RaisePropertyChanged("Manufacturer");
            this.RaisePropertyChanged("CoverGlassThickness_mm");
            this.RaisePropertyChanged("CoverGlassThicknessMin_mm");
            this.RaisePropertyChanged("CoverGlassMaterial");
            this.RaisePropertyChanged("MediumRefractiveIndex");
            this.RaisePropertyChanged("ID_Number");
            this.RaisePropertyChanged("ObservableAreaRectX_mm");
            this.RaisePropertyChanged("ObservableAreaRectY_mm");
            this.RaisePropertyChanged("ObservableAreaRectWidth_mm");
            this.RaisePropertyChanged("ObservableAreaRectHeight_mm");
            this.RaisePropertyChanged("SlideGlassWidth_mm");
            this.RaisePropertyChanged("SlideGlassHeight_mm");
            this.RaisePropertyChanged("CoverGlassZOffset_mm");
            IsEditMode = false;
        }
        /// <summary>
        /// Restores the original first, then returns the edited clone as a separate container; the
        /// original keeps its values.
        /// </summary>
        public SampleContainer SaveAs()
        {
            CancelEditMode();
            return editingCopy;
        }

        /// <summary>
        /// Returns whatever Source holds now: the original outside an edit, the clone during one.
        /// </summary>
        public SampleContainer Delete()
        {
            return Source;
        }

        /// <summary>The copy being edited; null outside an edit.</summary>
        public SampleContainer GetEditingSampleContainer() => editingCopy;

        /// <summary>
        /// Reads the backing field, so it always equals Source.
        /// </summary>
        public SampleContainer SourceSampleContainer
        {
            get
            {
                return source;
            }
        }

        #endregion
    }
}
