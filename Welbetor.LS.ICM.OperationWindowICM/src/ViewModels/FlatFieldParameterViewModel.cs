/*
 * Loads the shared flat-field and affine calibration parameters into editable properties and
 * writes them back on save. The constructor reads stored values from SettingProvider. It derives a
 * bead count from the stored density and the field of view, which comes from the first protocol
 * channel's camera and the current objective lens. The BeadsCount setter runs that conversion in
 * reverse. Density changes reach the view through an assignable string callback. The Save
 * command's CanExecute depends on the base emission name and, for Ver2, on the order of the
 * pair-area ratios; executing it calls CopySave, which copies every property into the shared
 * parameter object and saves it to the application's calibration path.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Edits the bead-slide calibration, covering both the flat-field correction values and the
    /// affine calculation values. CopySave writes both back and saves the file.
    /// </summary>
    public class FlatFieldParameterViewModel : PropertyChangingViewModelBase
    {
        private decimal fluorescentBeadsDiameter;
        private int scaleOfSlideRatio;
        private int beadsCount;
        private int densityOfFluorescentBeadsValue;
        private Action<string> setDensityOfFluorescentBeadsValue;
        /// <summary>
        /// Holds one pair from baseMethodTypeDic; CopySave stores only its Key as BaseMethodType.
        /// </summary>
        private KeyValuePair<MethodType, string> selectedBaseMethodType;
        /// <summary>
        /// Maps each offered method type to its display text, which is just the enum name.
        /// AutoSelect has to stay present, because GetSelectedBaseMethodType falls back to it.
        /// </summary>
        private Dictionary<MethodType, string> baseMethodTypeDic = new Dictionary<MethodType, string>()
        {
            {MethodType.AutoSelect,MethodType.AutoSelect.ToString() },
            {MethodType.Manual,MethodType.Manual.ToString()},
        };
        private string selectedBaseEmissionName;
        private List<string> emissionNameList;
        private bool autoMorphologyPixel = true;
        private int morphologyPixel = 3;
        private int pairDistancePixel = 10;
        private decimal selectAreaSigma = 5;
        private bool useManualArea = true;
        /// <summary>
        /// Built once from every AffineAlgorithm value, ordered by underlying value, so a new enum
        /// member appears in the list without other changes.
        /// </summary>
        private List<AffineAlgorithm> algorithmList = Enum.GetValues(typeof(AffineAlgorithm)).Cast<AffineAlgorithm>().ToList();
        private AffineAlgorithm algorithm;
        private decimal pairAreaMinRatio;
        private decimal pairAreaMaxRatio;
        private List<ThresholdMode> thresholdModeList = Enum.GetValues(typeof(ThresholdMode)).Cast<ThresholdMode>().ToList();
        private ThresholdMode thresholdMode;
        /// <summary>
        /// Created on the first read of Save and reused afterwards, so only one SaveCommand
        /// subscribes to PropertyChanged.
        /// </summary>
        private ICommand _saveCommand;

        public FlatFieldParameterViewModel(SettingProvider setting, EquipmentProvider equipmentProvider, ProtocolProvider protocolProvider, ObjectiveLens lens)
        {
            // This no-op stands in until the view assigns a callback, so the density setter can
            // always invoke it.
            this.setDensityOfFluorescentBeadsValue = (str) => { };
            this.SettingProvider = setting;
            this.ProtocolProvider = protocolProvider;
            // The lens must be set before GetFieldSize_mm runs below, because that method reads
            // its Magnification.
            this.CurrentObjectiveLens = lens;

            var flatField = FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;
            // Density must be loaded before the bead count is derived from it below.
            DensityOfFluorescentBeadsValue = flatField.DensityOfFluorescentBeads.Value;
            FluorescentBeadsDiameter = flatField.SampleDiameter;
            ScaleOfSlideRatio = flatField.ScaleOfSlideRatio;

            //ビーズ数算出
            var cameraSetting = ProtocolProvider.Imaging.Protocol.ChannelList.First().CameraSetting;
            // The field size comes from the first channel's camera. First throws if the channel
            // list is empty.
            GetFieldSize_mm(cameraSetting, out var xSize, out var ySize);
            // Beads per field = ceil(density × field area in mm²). For example, 1000 per mm² ×
            // 0.4356 mm² = 435.6, which becomes 436. The field is written directly so the
            // BeadsCount setter does not recompute the density.
            beadsCount = (int)Math.Ceiling(DensityOfFluorescentBeadsValue * (xSize * ySize));
            // beadsCount was written to the field, bypassing its setter, so its notification is
            // raised here by hand.
            this.RaisePropertyChanging(nameof(BeadsCount));

            var affine = FlatFieldCalibrationParameter.AffineCalculateParameter;
            // The names come from the equipment configuration, not from the stored parameters. A
            // stored base name missing from this list leaves CanExecute false until another name
            // is chosen.
            EmissionNameList = equipmentProvider.Config.EmissionFilters.GetEmissionFilter().Select(item => item.Name).ToList();
            // Field initializers run before this constructor body, so baseMethodTypeDic is already
            // filled when this lookup runs.
            SelectedBaseMethodType = GetSelectedBaseMethodType(affine.BaseMethodType);
            SelectedBaseEmissionName = affine.BaseEmissionName;
            AutoMorphologyPixel = affine.AutoMorphologyPixel;
            MorphologyPixel = affine.MorphologyPixel;
            PairDistancePixel = affine.PairDistancePixel;
            SelectAreaSigma = affine.SelectAreaSigma;
            UseManualArea = affine.UseManualArea;
            // Stored names that do not parse fall back to Ver2 and Mean.
            Algorithm = Enum.TryParse<AffineAlgorithm>(affine.Algorithm, out var algo) ? algo : AffineAlgorithm.Ver2;
            ThresholdMode = Enum.TryParse<ThresholdMode>(affine.ThresholdMode, out var mode) ? mode : ThresholdMode.Mean;
            // The double-to-decimal casts throw OverflowException for NaN, infinity or magnitudes
            // beyond the decimal range, and that stops construction.
            PairAreaMinRatio = (decimal)affine.PairAreaMinRatio;
            PairAreaMaxRatio = (decimal)affine.PairAreaMaxRatio;
        }
        /// <summary>
        /// Field size in mm = effective pixels × cell size in µm / 1000 / magnification. For
        /// example, 2048 px × 6.5 µm at 20x gives 2048 × 0.0065 / 20 = 0.6656 mm.
        /// </summary>
        private void GetFieldSize_mm(CameraSetting cameraSetting, out decimal horizontal_mm, out decimal vertical_mm)
        {
            // Magnification is used as a divisor in decimal arithmetic, so a lens with
            // magnification 0 throws DivideByZeroException here and in both callers.
            var mag = CurrentObjectiveLens.Magnification;
            horizontal_mm =
                (decimal)cameraSetting.Camera.EffectiveHorizontalPixels_pixel
                * (cameraSetting.Camera.HorizonalCellSize_um / 1000)
                / mag;
            // Uses the vertical pixel count and cell size in the same way. For example, 2048 ×
            // 2048 px at 6.5 µm and 20x gives 0.6656 × 0.6656, about 0.4430 mm² of area.
            vertical_mm =
                (decimal)cameraSetting.Camera.EffectiveVerticalPixels_pixel
                * (cameraSetting.Camera.VerticalCellSize_um / 1000)
                / mag;
        }
        /// <summary>
        /// Returns the entry for type, or the AutoSelect entry. If BaseMethodTypeDic has been
        /// replaced by a dictionary without AutoSelect, FirstOrDefault yields the default pair,
        /// whose Value is null.
        /// </summary>
        private KeyValuePair<MethodType, string> GetSelectedBaseMethodType(MethodType type)
        {
            // Base method types missing from the dictionary fall back to AutoSelect.
            var key = this.baseMethodTypeDic.ContainsKey(type) ? type : MethodType.AutoSelect;
            return this.baseMethodTypeDic.FirstOrDefault(item => item.Key == key);
        }

        public SettingProvider SettingProvider { get; set; }
        public EquipmentProvider EquipmentProvider { get; set; }
        public ObjectiveLens CurrentObjectiveLens { get; set; }
        public ProtocolProvider ProtocolProvider { get; set; }
        /// <summary>
        /// Every access goes through SettingProvider, so CopySave writes into whichever parameter
        /// object SettingProvider holds at save time.
        /// </summary>
        public FlatFieldCalibrationParameter FlatFieldCalibrationParameter => this.SettingProvider.FlatFieldCalibrationParameter;
        public decimal FluorescentBeadsDiameter
        {
            get { return fluorescentBeadsDiameter; }
            set
            {
                fluorescentBeadsDiameter = value;
                this.RaisePropertyChanging(nameof(FluorescentBeadsDiameter));
            }
        }
        public int ScaleOfSlideRatio
        {
            get { return scaleOfSlideRatio; }
            set
            {
                scaleOfSlideRatio = value;
                RaisePropertyChanged(nameof(ScaleOfSlideRatio));
            }
        }
        /// <summary>
        /// Supplies the Minimum and Maximum used by the BeadsCount setter. These bounds are read
        /// live from the settings on each access.
        /// </summary>
        public NumericSettingItemBase<int> DensityOfFluorescentBeads
        {
            get
            {
                return this.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.DensityOfFluorescentBeads;
            }
        }

        public int BeadsCount
        {
            get { return beadsCount; }
            set
            {
                // The entered count is kept even when the density below is clamped. For example,
                // 10 beads over 0.4430 mm² gives 22; if Minimum were 100, the density becomes 100
                // while BeadsCount stays 10.
                beadsCount = value;

                //計算
                var cameraSetting = ProtocolProvider.Imaging.Protocol.ChannelList.First().CameraSetting;
                // A zero field area, from zero pixels or zero cell size, makes the division below
                // throw DivideByZeroException.
                GetFieldSize_mm(cameraSetting, out var xSize, out var ySize);
                // This reverses the constructor: density = beads / area, truncated, then clamped
                // to the setting's range. For example, 436 / 0.4356 = 1000.9, which becomes 1000.
                // So a ceil then truncate round trip can drift by one.
                var densityValue = (int)(beadsCount / (xSize * ySize));
                // A bound without a value compares false, so that branch is skipped; the casts
                // inside run only when the bound has a value.
                if (densityValue < DensityOfFluorescentBeads.Minimum)
                {
                    DensityOfFluorescentBeadsValue = (int)DensityOfFluorescentBeads.Minimum;
                }
                else if (densityValue > DensityOfFluorescentBeads.Maximum)
                {
                    DensityOfFluorescentBeadsValue = (int)DensityOfFluorescentBeads.Maximum;
                }
                else
                {
                    DensityOfFluorescentBeadsValue = densityValue;
                }
                this.RaisePropertyChanging(nameof(BeadsCount));
            }
        }
        public int DensityOfFluorescentBeadsValue
        {
            get
            {
                return densityOfFluorescentBeadsValue;
            }
            set
            {
                // Changing the density after construction does not recompute beadsCount; only the
                // constructor derives the count from the density.
                densityOfFluorescentBeadsValue = value;
                this.RaisePropertyChanging(nameof(DensityOfFluorescentBeadsValue));
                SetDensityOfFluorescentBeadsValue(densityOfFluorescentBeadsValue.ToString());
            }
        }
        public Action<string> SetDensityOfFluorescentBeadsValue
        {
            get { return setDensityOfFluorescentBeadsValue; }
            set
            {
                setDensityOfFluorescentBeadsValue = value;
                // A newly assigned callback receives the current density at once, so the view
                // shows it without waiting for a change.
                setDensityOfFluorescentBeadsValue?.Invoke(densityOfFluorescentBeadsValue.ToString());
            }
        }
        public KeyValuePair<MethodType, string> SelectedBaseMethodType
        {
            get { return selectedBaseMethodType; }
            set
            {
                selectedBaseMethodType = value;
                RaisePropertyChanged(nameof(SelectedBaseMethodType));
            }
        }

        /// <summary>
        /// Replacing the dictionary does not reset SelectedBaseMethodType, so the selection can
        /// keep a key that the new dictionary lacks.
        /// </summary>
        public Dictionary<MethodType, string> BaseMethodTypeDic
        {
            get { return baseMethodTypeDic; }
            set
            {
                baseMethodTypeDic = value;
                RaisePropertyChanged(nameof(BaseMethodTypeDic));
            }
        }

        public string SelectedBaseEmissionName
        {
            get { return selectedBaseEmissionName; }
            set
            {
                selectedBaseEmissionName = value;
                RaisePropertyChanged(nameof(SelectedBaseEmissionName));
            }
        }

        /// <summary>
        /// CanExecute calls Contains on this list, so the list must not be null while the Save
        /// command is queried.
        /// </summary>
        public List<string> EmissionNameList
        {
            get { return emissionNameList; }
            set
            {
                emissionNameList = value;
                RaisePropertyChanged(nameof(EmissionNameList));
            }
        }

        public bool AutoMorphologyPixel
        {
            get { return autoMorphologyPixel; }
            set
            {
                autoMorphologyPixel = value;
                RaisePropertyChanged(nameof(AutoMorphologyPixel));
                // IsEnableMorphologyPixel has no storage of its own, so its notification is raised
                // here whenever the flag it negates changes.
                RaisePropertyChanged(nameof(IsEnableMorphologyPixel));
            }
        }
        public bool IsEnableMorphologyPixel
        {
            // The pixel value is editable only when automatic morphology is off.
            get { return !autoMorphologyPixel; }
        }

        public int MorphologyPixel
        {
            get { return morphologyPixel; }
            set
            {
                // The manual value is kept and saved even while AutoMorphologyPixel is on, because
                // CopySave writes both.
                morphologyPixel = value;
                RaisePropertyChanged(nameof(MorphologyPixel));
            }
        }

        public int PairDistancePixel
        {
            get { return pairDistancePixel; }
            set
            {
                pairDistancePixel = value;
                RaisePropertyChanged(nameof(PairDistancePixel));
            }
        }

        public decimal SelectAreaSigma
        {
            get { return selectAreaSigma; }
            set
            {
                selectAreaSigma = value;
                RaisePropertyChanged(nameof(SelectAreaSigma));
            }
        }

        public bool UseManualArea
        {
            get { return useManualArea; }
            set
            {
                useManualArea = value;
                RaisePropertyChanged(nameof(UseManualArea));
            }
        }

        public List<AffineAlgorithm> AlgorithmList
        {
            get { return algorithmList; }
            set
            {
                algorithmList = value;
                RaisePropertyChanged(nameof(AlgorithmList));
            }
        }

        public AffineAlgorithm Algorithm
        {
            get { return algorithm; }
            set
            {
                algorithm = value;
                RaisePropertyChanged(nameof(Algorithm));
                // IsAlgorithmVer2 is computed from Algorithm, so its notification follows every
                // algorithm change. CanExecute reads it to decide whether the ratio order matters.
                RaisePropertyChanged(nameof(IsAlgorithmVer2));
            }
        }
        public bool IsAlgorithmVer2
        {
            get
            {
                // Only Ver2 returns true; every other AffineAlgorithm value returns false.
                return Algorithm == AffineAlgorithm.Ver2;
            }
        }
        /// <summary>
        /// Held as decimal while being edited. CopySave converts it back to double, and that
        /// conversion can round; for example, 0.1 has no exact double form.
        /// </summary>
        public decimal PairAreaMinRatio
        {
            get { return pairAreaMinRatio; }
            set
            {
                pairAreaMinRatio = value;
                RaisePropertyChanged(nameof(PairAreaMinRatio));
            }
        }

        public decimal PairAreaMaxRatio
        {
            get { return pairAreaMaxRatio; }
            set
            {
                pairAreaMaxRatio = value;
                RaisePropertyChanged(nameof(PairAreaMaxRatio));
            }
        }

        public List<ThresholdMode> ThresholdModeList
        {
            get { return thresholdModeList; }
            set
            {
                thresholdModeList = value;
                RaisePropertyChanged(nameof(ThresholdModeList));
            }
        }

        public ThresholdMode ThresholdMode
        {
            get { return thresholdMode; }
            set
            {
                thresholdMode = value;
                RaisePropertyChanged(nameof(ThresholdMode));
            }
        }

        public ICommand Save
        {
            get
            {
                if (this._saveCommand == null)
                {
                    this._saveCommand = new SaveCommand(this);
                }
                return this._saveCommand;
            }
        }
        /// <summary>
        /// Nothing here checks CanExecute, so a direct call saves whatever the properties hold,
        /// including a null base emission name or a minimum above the maximum. The in-memory
        /// parameter objects are changed before Save runs, so they keep the new values even if Save
        /// throws.
        /// </summary>
        public void CopySave()
        {
            var flatField = FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;
            flatField.DensityOfFluorescentBeads.Value = this.DensityOfFluorescentBeadsValue;
            flatField.SampleDiameter = FluorescentBeadsDiameter;
            flatField.ScaleOfSlideRatio = ScaleOfSlideRatio;
            var affine = FlatFieldCalibrationParameter.AffineCalculateParameter;
            // The diameter and slide ratio go to both parameter sets so they stay equal.
            affine.SampleDiameter = FluorescentBeadsDiameter;
            affine.ScaleOfSlideRatio = ScaleOfSlideRatio;
            // Only the Key is stored. A default pair yields the default MethodType value.
            affine.BaseMethodType = this.SelectedBaseMethodType.Key;
            affine.BaseEmissionName = this.SelectedBaseEmissionName;
            affine.AutoMorphologyPixel = AutoMorphologyPixel;
            affine.MorphologyPixel = MorphologyPixel;
            affine.PairDistancePixel = PairDistancePixel;
            affine.SelectAreaSigma = SelectAreaSigma;
            affine.UseManualArea = UseManualArea;
            // Enums are stored by name, and the constructor's Enum.TryParse reads them back by
            // name. Renaming a member therefore makes previously stored names fall back to Ver2 or
            // Mean.
            affine.Algorithm = Algorithm.ToString();
            affine.ThresholdMode = ThresholdMode.ToString();
            // The decimal-to-double conversion does not throw, but it may round, so a reloaded
            // ratio can differ slightly from the edited value.
            affine.PairAreaMinRatio = (double)PairAreaMinRatio;
            affine.PairAreaMaxRatio = (double)PairAreaMaxRatio;
            // All values are copied into the shared parameter before it is written to the current
            // calibration path.
            var path = Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.FlatFieldCalibrationParameterPath;
            FlatFieldCalibrationParameter.Save(path);
        }

        private class SaveCommand : ICommand
        {
            /// <summary>
            /// Kept for the command's lifetime. The PropertyChanged subscription also gives the
            /// view model a reference back to this command.
            /// </summary>
            private FlatFieldParameterViewModel _viewModel;

            /// <summary>
            /// The empty handler means the event always has a subscriber.
            /// </summary>
            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public SaveCommand(FlatFieldParameterViewModel viewModel)
            {
                _viewModel = viewModel;
                // Any property change re-raises CanExecuteChanged so the save button re-evaluates.
                _viewModel.PropertyChanged += ViewModel_Changed;
            }
            public bool CanExecute(object parameter)
            {
                // Saving needs a base emission name that is in the list. For Ver2 it also needs
                // min ≤ max. For example, 0.5 to 2.0 passes, but 3 to 2 is blocked. Other
                // algorithms ignore the ratios.
                return _viewModel.SelectedBaseEmissionName != null
                && _viewModel.EmissionNameList.Contains(_viewModel.SelectedBaseEmissionName)
                && (!_viewModel.IsAlgorithmVer2 || _viewModel.PairAreaMinRatio <= _viewModel.PairAreaMaxRatio);
            }
            /// <summary>
            /// Every property change triggers this handler, including changes to properties that
            /// CanExecute never reads.
            /// </summary>
            private void ViewModel_Changed(Object sender, EventArgs e)
            {
                this.OnCanExecuteChanged();
            }

            /// <summary>
            /// CanExecute is not checked again here, so a caller that ignores it reaches CopySave
            /// with whatever values are set.
            /// </summary>
            public void Execute(object parameter)
            {
                _viewModel.CopySave();
            }

            private void OnCanExecuteChanged()
            {
                this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
