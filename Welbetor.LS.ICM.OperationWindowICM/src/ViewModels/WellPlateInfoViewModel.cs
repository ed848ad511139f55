/*
 * Wraps a Microplate for the sample container list and passes five of its fields through
 * properties that raise change notices. Editing works on a clone. BeginEditMode keeps the original
 * and points Source at a copy, so every setter until commit or cancel writes to the copy.
 * CommitEditMode points Source back and copies four fields over through the setters.
 * CancelEditMode points back and only re-raises the notices. SaveAs cancels and hands out the copy
 * as a separate container.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Exposes a Microplate to the sample container list and edits it on a cloned copy, as the
    /// other container view models do.
    /// </summary>
    public class WellPlateInfoViewModel : ViewModelBase, ISampleContainerVM
    {
        /// <summary>
        /// Holds the original Microplate from BeginEditMode until Source is pointed back at it.
        /// </summary>
        private Microplate previousSourceValue;
        /// <summary>
        /// Stays set after commit or cancel, so SaveAs and GetEditingSampleContainer return the
        /// last clone made.
        /// </summary>
        private Microplate editingCopy;
        private bool isEditMode;

        public Microplate Source { get; set; }

        /// <summary>
        /// Stored on the view model only, not on Source, so the edit methods neither clone nor
        /// restore them.
        /// </summary>
        public decimal LensAccessWindowSizeX_mm { get; set; }

        public decimal LensAccessWindowSizeY_mm { get; set; }

        public string ProductID
        {
            // Reads through whatever Source points at, so the same binding shows the original or
            // the edit copy.
            get { return Source.ProductID; }
            set
            {
                Source.ProductID = value;
                RaisePropertyChanged(nameof(ProductID));
            }
        }

        public string Manufacturer
        {
            get { return Source.Manufacturer; }
            set
            {
                Source.Manufacturer = value;
                RaisePropertyChanged(nameof(Manufacturer));
            }
        }

        public decimal CoverGlassThickness_mm
        {
            get { return Source.CoverGlassThickness_mm; }
            set
            {
                Source.CoverGlassThickness_mm = value;
                RaisePropertyChanged(nameof(CoverGlassThickness_mm));
            }
        }

        public string ID_Number
        {
            get { return Source.ID_Number; }
            set
            {
                Source.ID_Number = value;
                RaisePropertyChanged(nameof(ID_Number));
            }
        }

        public bool IsOriginalData
        {
            get { return Source.IsOriginalData; }
            set
            {
                Source.IsOriginalData = value;
                RaisePropertyChanged(nameof(IsOriginalData));
            }
        }

        public bool IsEditMode
        {
            get { return isEditMode; }
            set
            {
                isEditMode = value;
                RaisePropertyChanged(nameof(IsEditMode));
            }
        }

        public void BeginEditMode()
        {
            IsEditMode = true;
            previousSourceValue = Source;
            editingCopy = (Microplate)Source.Clone();
            Source = editingCopy;
        }

        public void CommitEditMode()
        {
            // Source must point at the original before the setters run, so the copied values land
            // on it and each setter raises its notice; IsOriginalData is not among the values
            // copied.
            Source = previousSourceValue;
            ProductID = editingCopy.ProductID;
            Manufacturer = editingCopy.Manufacturer;
            CoverGlassThickness_mm = editingCopy.CoverGlassThickness_mm;
            ID_Number = editingCopy.ID_Number;
            IsEditMode = false;
        }

        public void CancelEditMode()
        {
            Source = previousSourceValue;
            RaisePropertyChanged(nameof(ProductID));
            RaisePropertyChanged(nameof(Manufacturer));
            RaisePropertyChanged(nameof(CoverGlassThickness_mm));
            RaisePropertyChanged(nameof(ID_Number));
            IsEditMode = false;
        }

        /// <summary>
        /// The original is restored and the edited copy returned as a separate container.
        /// </summary>
        public SampleContainer SaveAs()
        {
            CancelEditMode();
            return editingCopy;
        }

        /// <summary>
        /// During edit mode Source is the clone, so this returns the copy rather than the original.
        /// </summary>
        public SampleContainer Delete()
        {
            return Source;
        }

        public SampleContainer GetEditingSampleContainer()
        {
            return editingCopy;
        }

        public SampleContainer SourceSampleContainer
        {
            get { return Source; }
        }
    }
}
