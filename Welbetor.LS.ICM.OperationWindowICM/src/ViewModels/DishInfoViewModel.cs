/*
 * Exposes one Dish sample container to WPF bindings by forwarding most properties to the Dish held
 * in Source and raising a change notification on each write. Editing follows a begin, then commit
 * or cancel, order. BeginEditMode swaps Source to a clone so bindings write into the copy.
 * CommitEditMode points Source back at the original and replays the copy's values through the
 * setters, while CancelEditMode points back and re-announces the original values. SaveAs and
 * GetEditingSampleContainer hand out that clone, while Delete and SourceSampleContainer return
 * whatever Source currently refers to.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;


namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class DishInfoViewModel : GalaSoft.MvvmLight.ViewModelBase, ISampleContainerVM
    {
        private Dish source;      

        /// <summary>
        /// The setter raises no change notification, so after the object is swapped every bound
        /// property still shows the old values until each is raised by name, which CancelEditMode
        /// does explicitly.
        /// </summary>
        public Dish Source 
        {
            get => source;
            set => source = value;
        }

        /// <summary>
        /// Defaults to 20 mm and also serves as ObservableCircleDiameterMax_mm; its setter raises
        /// nothing, so a later change refreshes the bindings on neither property.
        /// </summary>
        private decimal lensAccessWindowSize_mm = 20;
        public decimal LensAccessWindowSize_mm
        {
            get => lensAccessWindowSize_mm;
            set => lensAccessWindowSize_mm = value;         
        }

        public decimal OuterDiameter_mm
        {
            get => Source.OuterDiameter_mm;
            set
            {
                Source.OuterDiameter_mm = value;
                RaisePropertyChanged(nameof(OuterDiameter_mm));                
            }
        }

        public decimal ObservableCircleDiameter_mm
        {
            get => Source.ObservableCircleDiameter_mm;
            set
            {
                Source.ObservableCircleDiameter_mm = value;
                RaisePropertyChanged(nameof(ObservableCircleDiameter_mm));                
            }
        }

        public decimal BottomOffset_mm
        {
            get => Source.BottomOffset_mm;
            set
            {
                Source.BottomOffset_mm = value;
                RaisePropertyChanged(nameof(BottomOffset_mm));
            }
        }

        /// <summary>
        /// Fixed lower limit; with the default window the allowed observable circle range is 8 to
        /// 20 mm.
        /// </summary>
        private decimal observableCircleDiameterMin_mm = 8;

        public decimal ObservableCircleDiameterMax_mm { get => LensAccessWindowSize_mm; }
        public decimal ObservableCircleDiameterMin_mm { get => observableCircleDiameterMin_mm; }


        /// <summary>
        /// Choices offered for RingType; RingType itself accepts any string, and replacing this
        /// array through RingTypes raises no notification.
        /// </summary>
        private string[] ringTypes = { "M3838PF", "M3838NW", "M3840TN", "M3850FG", "M3850GK" };

        public string RingType
        {
            get => source.RingType;
            set
            {
                source.RingType = value;
                RaisePropertyChanged(nameof(RingType));
            }
        }

        public string[] RingTypes
        {
            get => ringTypes;
            set => ringTypes = value;
        }

        /// <summary>
        /// Raising LaserAFDetection as well makes bindings to that property re-read the Dish after
        /// this write; the LaserAFDetection setter does the same in reverse.
        /// </summary>
        public bool? IsBottomDetect
        {
            get => Source.IsBottomDetect;
            set
            {
                Source.IsBottomDetect = value;
                RaisePropertyChanged(nameof(IsBottomDetect));
                RaisePropertyChanged(nameof(LaserAFDetection));
            }
        }

        public LaserAFDetectType LaserAFDetection
        {
            get => Source.LaserAFDetectType;
            set
            {
                Source.LaserAFDetectType = value;
                RaisePropertyChanged(nameof(LaserAFDetection));
                RaisePropertyChanged(nameof(IsBottomDetect));
            }
        }

        private LaserAFDetectType[] laserAFDetectionList;

        /// <summary>
        /// Built once from Enum.GetValues on first read and returned unchanged after that, so every
        /// reader shares one array instance.
        /// </summary>
        public LaserAFDetectType[] LaserAFDetectionList
        {
            get
            {
                if (laserAFDetectionList == null)
                {
                    laserAFDetectionList = (LaserAFDetectType[])Enum.GetValues(typeof(LaserAFDetectType));
                }

                return laserAFDetectionList;
            }
        }


        public string ProductID
        {
            get => Source.ProductID;
            set
            {
                Source.ProductID = value;
                RaisePropertyChanged(nameof(ProductID));

            }
        }

        public string Manufacturer
        {
            get => Source.Manufacturer;
            set
            {
                Source.Manufacturer = value;
                RaisePropertyChanged(nameof(Manufacturer));

            }
        }

        public decimal CoverGlassThickness_mm
        {
            get => Source.CoverGlassThickness_mm;
            set
            {
                Source.CoverGlassThickness_mm = value;
                RaisePropertyChanged(nameof(CoverGlassThickness_mm));

            }
        }

        public decimal? CoverGlassThicknessMin_mm
        {
            get => Source.CoverGlassThicknessMin_mm;
            set
            {
                Source.CoverGlassThicknessMin_mm = value;
                RaisePropertyChanged(nameof(CoverGlassThicknessMin_mm));

            }
        }

        public MaterialType CoverGlassMaterial
        {
            get => Source.CoverGlassMaterial;
            set
            {
                Source.CoverGlassMaterial = value;
                RaisePropertyChanged(nameof(CoverGlassMaterial));

            }
        }

        private MaterialType[] coverGlassMaterials;

        /// <summary>
        /// Cached the same way as LaserAFDetectionList, from the MaterialType values.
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
            get => Source.MediumRefractiveIndex;
            set
            {
                Source.MediumRefractiveIndex = value;
                RaisePropertyChanged(nameof(MediumRefractiveIndex));

            }
        }

        public string ID_Number
        {
            get => Source.ID_Number;
            set
            {
                Source.ID_Number = value;
                RaisePropertyChanged(nameof(ID_Number));

            }
        }

        public bool IsOriginalData
        {
            get => Source.IsOriginalData;
            set
            {
                Source.IsOriginalData = value;
                RaisePropertyChanged(nameof(IsOriginalData));
            }
        }

        private bool isEditMode = false;

        public bool IsEditMode
        {
            get => isEditMode;
            set
            {
                isEditMode = value;
                RaisePropertyChanged(nameof(IsEditMode));
                RaisePropertyChanged(nameof(IsEditModeAndAFmounted));
            }
        }

        /// <summary>
        /// True only while editing on equipment whose option units report an auto-focus unit; only
        /// the IsEditMode setter raises this name, so a change in the equipment flag alone is not
        /// reported.
        /// </summary>
        public bool IsEditModeAndAFmounted
        {
            get
            {
                return IsEditMode && MainViewModel.Current.EquipmentProvider.OptionUnits.IsAutoFocusUnit;
            }
        }

        /// <summary>
        /// Order matters: the original is saved before Source is replaced, and the clone comes from
        /// SampleContainer.Clone cast back to Dish. From here every bound setter writes into
        /// editingCopy, leaving the original untouched until commit.
        /// </summary>
        public void BeginEditMode()
        {
            IsEditMode = true;
            previousSourceValue = this.Source;
            editingCopy = (Dish)((SampleContainer)source).Clone();
            Source = editingCopy;
        }

        public void CommitEditMode()
        {
            // Source is pointed back first so that each following assignment goes through a setter
            // into the original Dish and raises its notification; without this the copy would only
            // be written onto itself.
            Source = previousSourceValue;

            ProductID = editingCopy.ProductID;
            Manufacturer = editingCopy.Manufacturer;
            CoverGlassThickness_mm = editingCopy.CoverGlassThickness_mm;
            CoverGlassThicknessMin_mm = editingCopy.CoverGlassThicknessMin_mm;
            CoverGlassMaterial = editingCopy.CoverGlassMaterial;
            MediumRefractiveIndex = editingCopy.MediumRefractiveIndex;
            ID_Number = editingCopy.ID_Number;
            OuterDiameter_mm = editingCopy.OuterDiameter_mm;
            ObservableCircleDiameter_mm = editingCopy.ObservableCircleDiameter_mm;
            BottomOffset_mm = editingCopy.BottomOffset_mm;
            // Only the listed fields are copied back, RingType included. IsBottomDetect carries
            // the LaserAFDetection edit, as both stand for the same LaserAFDetectType.
            RingType = editingCopy.RingType;
            IsBottomDetect = editingCopy.IsBottomDetect;

            // Cleared last, which also re-raises IsEditModeAndAFmounted.
            IsEditMode = false;
        }


        /// <summary>
        /// Nothing is copied; the edited clone is simply dropped from Source. Each name is raised
        /// because the Source setter does not notify, so bindings would otherwise keep showing the
        /// edited values.
        /// </summary>
        public void CancelEditMode()
        {
            Source = previousSourceValue;

            RaisePropertyChanged(nameof(ProductID));
            RaisePropertyChanged(nameof(Manufacturer));
            RaisePropertyChanged(nameof(CoverGlassThickness_mm));
            RaisePropertyChanged(nameof(CoverGlassThicknessMin_mm));
            RaisePropertyChanged(nameof(CoverGlassMaterial));
            RaisePropertyChanged(nameof(MediumRefractiveIndex));
            RaisePropertyChanged(nameof(ID_Number));

            RaisePropertyChanged(nameof(RingType));
            RaisePropertyChanged(nameof(OuterDiameter_mm));
            RaisePropertyChanged(nameof(ObservableCircleDiameter_mm));
            RaisePropertyChanged(nameof(BottomOffset_mm));
            RaisePropertyChanged(nameof(IsBottomDetect));

            RaisePropertyChanged(nameof(LaserAFDetection));

            IsEditMode = false;
        }


        /// <summary>
        /// Set only by BeginEditMode: the Dish that was in Source, and its clone that receives the
        /// edits. Nothing here resets them, so they keep their values after commit or cancel.
        /// </summary>
        Dish previousSourceValue;
        Dish editingCopy;


        /// <summary>
        /// Cancels the edit so the original Dish keeps its values, then returns the edited clone as
        /// a separate container. It relies on a prior BeginEditMode, since cancelling restores
        /// previousSourceValue and the return value is editingCopy.
        /// </summary>
        public SampleContainer SaveAs()
        {
            CancelEditMode();

            return editingCopy;
        }

        /// <summary>
        /// Returns the Dish in Source, which during an edit is the clone, not the original.
        /// </summary>
        public SampleContainer Delete()
        {
            return Source;
        }

        /// <summary>The copy being edited; null outside an edit.</summary>
        public SampleContainer GetEditingSampleContainer() => editingCopy;

        /// <summary>
        /// Like Delete, reads Source, so it yields the clone while an edit is open.
        /// </summary>
        public SampleContainer SourceSampleContainer => Source;
    }
}
