/*
 * Lets the user edit the flat-field calibration settings and the affine-calculation settings, and
 * writes them back to the shared calibration parameter object. The constructor copies stored
 * values into its own fields, so edits stay local until CopySave runs. Bead count and bead density
 * are two views of one value: each converts to the other through the imaged field area, which
 * comes from the first channel's camera and the current objective lens. A lazily created
 * SaveCommand listens to PropertyChanged to re-evaluate whether saving is allowed, and its Execute
 * calls CopySave. CopySave persists the parameter object to the application's configured path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Correction;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class FlatFieldParameterViewModel : ViewModelBase
    {
        public FlatFieldParameterViewModel(SettingProvider setting, EquipmentProvider equipmentProvider, ProtocolProvider protocolProvider, ObjectiveLens lens)
        {
            SettingProvider = setting;
            ProtocolProvider = protocolProvider;
            CurrentObjectiveLens = lens;

            // FlatFieldCalibrationParameter reads through SettingProvider, so SettingProvider must
            // be assigned before this line.
            var param = FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;

            DensityOfFluorescentBeadsValue = param.DensityOfFluorescentBeads.Value;
            FluorescentBeadsDiameter = param.SampleDiameter;
            ScaleOfSlideRatio = param.ScaleOfSlideRatio;

            // First() throws InvalidOperationException when the protocol has no channel, so
            // construction requires at least one channel.
            CameraSetting camera = ProtocolProvider.Imaging.Protocol.ChannelList.First().CameraSetting;
            decimal horizontalMm;
            decimal verticalMm;
            GetFieldSize_mm(camera, out horizontalMm, out verticalMm);
            // The count is written to the field, not the property, so the stored density is not
            // recomputed and clamped on load. Example: 2048 pixels × 6.5 µm ÷ 1000 at 10× gives
            // 1.3312 mm per side, an area of about 1.7721 mm²; a density of 100 gives 177.21,
            // which rounds up to 178.
            beadsCount = (int)Math.Ceiling(DensityOfFluorescentBeadsValue * (horizontalMm * verticalMm));

            RaisePropertyChanging("BeadsCount");

            var affineParam = FlatFieldCalibrationParameter.AffineCalculateParameter;

            EmissionNameList = equipmentProvider
                .Config
                .EmissionFilters
                .GetEmissionFilter()
                .Select(item => item.Name)
                .ToList();

            SelectedBaseEmissionName = affineParam.BaseEmissionName;
            AutoMorphologyPixel = affineParam.AutoMorphologyPixel;
            MorphologyPixel = affineParam.MorphologyPixel;
            PairDistancePixel = affineParam.PairDistancePixel;
            SelectAreaSigma = affineParam.SelectAreaSigma;
            UseManualArea = affineParam.UseManualArea;

            AffineAlgorithm algorithm;
            // The algorithm and threshold mode are stored as enum names by CopySave. A name that
            // does not parse falls back to the defaults chosen here, RemoveOutlier and
            // ShapeModeAndConnectionMode.
            Algorithm = Enum.TryParse(affineParam.Algorithm, out algorithm)
                ? algorithm
                : AffineAlgorithm.RemoveOutlier;

            ThresholdMode thresholdMode;
            ThresholdMode = Enum.TryParse(affineParam.ThresholdMode, out thresholdMode)
                ? thresholdMode
                : ThresholdMode.ShapeModeAndConnectionMode;

            // The stored ratios are double, and the UI edits decimal. A stored value outside
            // decimal's range would throw OverflowException here.
            PairAreaMinRatio = (decimal)affineParam.PairAreaMinRatio;
            PairAreaMaxRatio = (decimal)affineParam.PairAreaMaxRatio;
        }

        /// <summary>
        /// Field of view in millimetres per axis: effective pixel count × cell size (µm converted
        /// to mm) ÷ objective magnification. Both the constructor and the BeadsCount setter use it,
        /// so they share one area for the count/density conversion.
        /// </summary>
        private void GetFieldSize_mm(CameraSetting cameraSetting, out decimal horizontal_mm, out decimal vertical_mm)
        {
            var Magnification = CurrentObjectiveLens.Magnification;

            horizontal_mm = cameraSetting.Camera.EffectiveHorizontalPixels_pixel
                            * (cameraSetting.Camera.HorizonalCellSize_um / 1000m)
                            / Magnification;

            vertical_mm = cameraSetting.Camera.EffectiveVerticalPixels_pixel
                          * (cameraSetting.Camera.VerticalCellSize_um / 1000m)
                          / Magnification;
        }


        public SettingProvider SettingProvider { get; set; }
        public EquipmentProvider EquipmentProvider { get; set; }
        public ObjectiveLens CurrentObjectiveLens { get; set; }
        public ProtocolProvider ProtocolProvider { get; set; }

        public FlatFieldCalibrationParameter FlatFieldCalibrationParameter
        {
            get { return SettingProvider.FlatFieldCalibrationParameter; }
        }

        private decimal fluorescentBeadsDiameter;
        public decimal FluorescentBeadsDiameter
        {
            get { return fluorescentBeadsDiameter; }
            set
            {
                fluorescentBeadsDiameter = value;
                RaisePropertyChanging("FluorescentBeadsDiameter");
            }
        }

        private int scaleOfSlideRatio;
        public int ScaleOfSlideRatio
        {
            get { return scaleOfSlideRatio; }
            set
            {
                scaleOfSlideRatio = value;
                RaisePropertyChanged("ScaleOfSlideRatio");
            }
        }

        /// <summary>
        /// The live setting item, not a copy. Its Minimum and Maximum bound the density that the
        /// BeadsCount setter can produce.
        /// </summary>
        public Models.ModelData.Primitive.NumericSettingItemBase<int> DensityOfFluorescentBeads
        {
            get { return SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.DensityOfFluorescentBeads; }
        }

        private int beadsCount;
        /// <summary>
        /// Bead count in one field of view. Setting it derives and clamps the density, which is
        /// what gets saved; the count itself is never persisted.
        /// </summary>
        public int BeadsCount
        {
            get { return beadsCount; }
            set
            {
                beadsCount = value;
                CameraSetting camera = ProtocolProvider.Imaging.Protocol.ChannelList.First().CameraSetting;

                decimal horizontalMm;
                decimal verticalMm;

                GetFieldSize_mm(camera, out horizontalMm, out verticalMm);

                // The cast truncates toward zero. Example: 178 beads over 1.7721 mm² gives about
                // 100.45, which becomes 100. A zero area makes decimal division throw
                // DivideByZeroException.
                var density = (int) (beadsCount/(horizontalMm*verticalMm));

                // The density is clamped to the setting item's range. A null Minimum or Maximum
                // makes that lifted comparison false, so that side is not clamped. beadsCount
                // keeps the typed value even when the density is clamped.
                DensityOfFluorescentBeadsValue = density < DensityOfFluorescentBeads.Minimum
                    ? DensityOfFluorescentBeads.Minimum.Value
                    : density > DensityOfFluorescentBeads.Maximum
                        ? DensityOfFluorescentBeads.Maximum.Value
                        : density;

                RaisePropertyChanging("BeadsCount");
            }
        }

        private int densityOfFluorescentBeadsValue;
        /// <summary>
        /// Density per square millimetre of field. Every assignment is also forwarded as a string
        /// to the SetDensityOfFluorescentBeadsValue callback.
        /// </summary>
        public int DensityOfFluorescentBeadsValue
        {
            get { return densityOfFluorescentBeadsValue; }
            set
            {
                densityOfFluorescentBeadsValue = value;
                RaisePropertyChanging("DensityOfFluorescentBeadsValue");

                SetDensityOfFluorescentBeadsValue(densityOfFluorescentBeadsValue.ToString());
            }
        }

        /// <summary>
        /// The default is a no-op, so density changes before a view attaches a callback do nothing
        /// extra.
        /// </summary>
        private Action<string> setDensityOfFluorescentBeadsValue =
            str => { };

        public Action<string> SetDensityOfFluorescentBeadsValue
        {
            get { return setDensityOfFluorescentBeadsValue; }
            // Assigning a callback immediately pushes the current density, so a view that attaches
            // after construction still shows the loaded value.
            set
            {
                setDensityOfFluorescentBeadsValue = value; 
                if(setDensityOfFluorescentBeadsValue != null)
                    setDensityOfFluorescentBeadsValue(densityOfFluorescentBeadsValue.ToString());
            }
        }

        private string selectedBaseEmissionName;
        public string SelectedBaseEmissionName
        {
            get { return selectedBaseEmissionName; }
            set { selectedBaseEmissionName = value;
                RaisePropertyChanged("SelectedBaseEmissionName");
            }
        }

        private List<string> emissionNameList;
        public List<string> EmissionNameList
        {
            get { return emissionNameList; }
            set { emissionNameList = value;
            RaisePropertyChanged("EmissionNameList");
            }
        }

        /// <summary>
        /// The defaults on this and the following fields are overwritten by the constructor from
        /// the stored affine parameters.
        /// </summary>
        private bool autoMorphologyPixel = true;
        public bool AutoMorphologyPixel
        {
            get { return autoMorphologyPixel; }
            set { autoMorphologyPixel = value;
            RaisePropertyChanged("AutoMorphologyPixel");
                RaisePropertyChanged("IsEnableMorphologyPixel");
            }
        }

        /// <summary>
        /// Inverse of AutoMorphologyPixel. The AutoMorphologyPixel setter raises change
        /// notification for this property, so bindings stay in step.
        /// </summary>
        public bool IsEnableMorphologyPixel
        {
            get { return !autoMorphologyPixel; }
        }

        private int morphologyPixel = 3;
        public int MorphologyPixel
        {
            get { return morphologyPixel; }
            set { morphologyPixel = value;
            RaisePropertyChanged("MorphologyPixel");
            }
        }

        private int pairDistancePixel = 10;
        public int PairDistancePixel
        {
            get { return pairDistancePixel; }
            set { pairDistancePixel = value;
            RaisePropertyChanged("PairDistancePixel");
            }
        }

        private decimal selectAreaSigma = 5;
        public decimal SelectAreaSigma
        {
            get { return selectAreaSigma; }
            set { selectAreaSigma = value;
                RaisePropertyChanged("SelectAreaSigma");
            }
        }

        private bool useManualArea = true;
        public bool UseManualArea
        {
            get { return useManualArea; }
            set { useManualArea = value;
                RaisePropertyChanged("UseManualArea");

            }
        }

        /// <summary>
        /// Built from every AffineAlgorithm value, in declaration order, for selection lists.
        /// </summary>
        private List<AffineAlgorithm> algorithmList =
            new List<AffineAlgorithm>(
                Enum.GetValues(typeof(AffineAlgorithm))
                .Cast<AffineAlgorithm>());

        public List<AffineAlgorithm> AlgorithmList
        {
            get { return algorithmList; }
            set { algorithmList = value;
                RaisePropertyChanged("AlgorithmList");
            }
        }

        private AffineAlgorithm algorithm;

        public AffineAlgorithm Algorithm
        {
            get { return algorithm; }
            set { algorithm = value;
                RaisePropertyChanged("Algorithm");
                RaisePropertyChanged("IsAlgorithmVer2");
            }
        }

        /// <summary>
        /// True only for RemoveOutlier. Under that algorithm, CanExecute also requires
        /// PairAreaMinRatio ≤ PairAreaMaxRatio.
        /// </summary>
        public bool IsAlgorithmVer2
        {
            get { return algorithm == AffineAlgorithm.RemoveOutlier; }
        }

        private decimal pairAreaMinRatio;
        public decimal PairAreaMinRatio
        {
            get { return pairAreaMinRatio; }
            set { pairAreaMinRatio = value;
            RaisePropertyChanged("PairAreaMinRatio");
            }
        }

        private decimal pairAreaMaxRatio;
        public decimal PairAreaMaxRatio
        {
            get { return pairAreaMaxRatio; }
            set { pairAreaMaxRatio = value;
            RaisePropertyChanged("PairAreaMaxRatio");
            }
        }

        private List<ThresholdMode> thresholdModeList =
            new List<ThresholdMode>(Enum.GetValues(typeof(ThresholdMode)).Cast<ThresholdMode>());

        public List<ThresholdMode> ThresholdModeList
        {
            get { return thresholdModeList; }
            set { thresholdModeList = value;
            RaisePropertyChanged("ThresholdModeList");
            }
        }


        private ThresholdMode thresholdMode;
        public ThresholdMode ThresholdMode
        {
            get { return thresholdMode; }
            set
            {
                thresholdMode = value;
                RaisePropertyChanged("ThresholdMode");

            }
        }

        private ICommand _saveCommand = null;
        /// <summary>
        /// Created once per view model on first access, so SaveCommand subscribes to
        /// PropertyChanged only once.
        /// </summary>
        public ICommand Save
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new SaveCommand(this);
                }
                return _saveCommand;
            }
        }

        class SaveCommand : ICommand
        {
            /// <summary>
            /// Initialised with an empty handler, so the event is never null while no view has
            /// subscribed.
            /// </summary>
            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            FlatFieldParameterViewModel _viewModel;

            public SaveCommand(FlatFieldParameterViewModel viewModel)
            {
                _viewModel = viewModel;
                // Every PropertyChanged of the view model raises CanExecuteChanged, so bound
                // controls re-query CanExecute after each edit.
                _viewModel.PropertyChanged += ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // Saving needs a selected base emission name that is present in EmissionNameList.
                // When IsAlgorithmVer2 is true, the minimum ratio must also not exceed the
                // maximum. Example: 0.5 and 2.0 allow saving, equal values allow it, and 2.0 and
                // 0.5 block it.
                return _viewModel.SelectedBaseEmissionName != null
                       && _viewModel.EmissionNameList.Contains(_viewModel.SelectedBaseEmissionName)
                       && (!_viewModel.IsAlgorithmVer2 || _viewModel.PairAreaMinRatio <= _viewModel.PairAreaMaxRatio);
            }

            void ViewModel_Changed(object sender, EventArgs e)
            {
                OnCanExecuteChanged();
            }

            public void Execute(object parameter)
            {
                _viewModel.CopySave();
            }

            void OnCanExecuteChanged()
            {
                if (CanExecuteChanged != null) CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Writes every edited value into the shared parameter object and then saves it to disk.
        /// Diameter and slide ratio go into both the correction and the affine sections.
        /// </summary>
        public void CopySave()
        {
            var flatFieldParamerter = FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;
            flatFieldParamerter.DensityOfFluorescentBeads.Value = DensityOfFluorescentBeadsValue;
            flatFieldParamerter.SampleDiameter = FluorescentBeadsDiameter;
            flatFieldParamerter.ScaleOfSlideRatio = ScaleOfSlideRatio;

            var affineParameter = FlatFieldCalibrationParameter.AffineCalculateParameter;
            affineParameter.SampleDiameter = FluorescentBeadsDiameter;
            affineParameter.ScaleOfSlideRatio = ScaleOfSlideRatio;
            affineParameter.BaseEmissionName = SelectedBaseEmissionName;
            affineParameter.AutoMorphologyPixel = AutoMorphologyPixel;
            affineParameter.MorphologyPixel = MorphologyPixel;
            affineParameter.PairDistancePixel = PairDistancePixel;
            affineParameter.SelectAreaSigma = SelectAreaSigma;
            affineParameter.UseManualArea = UseManualArea;
            // Enums are stored as their names, which the constructor parses back with
            // Enum.TryParse.
            affineParameter.Algorithm = Algorithm.ToString();
            affineParameter.ThresholdMode = ThresholdMode.ToString();
            affineParameter.PairAreaMinRatio = (double)PairAreaMinRatio;
            affineParameter.PairAreaMaxRatio = (double)PairAreaMaxRatio;

            var path = AppModel.CurrentInstance.FlatFieldCalibrationParameterPath;
            // The save happens after all assignments, so the written file includes every edited
            // field.
            FlatFieldCalibrationParameter.Save(path);
        }
    }
}
