/*
 * Lets the user edit the stitching settings of the current imaging protocol. The constructor
 * copies the protocol's stitch parameter into local fields. When both flat-field correction and
 * geometric correction are on, it also applies the system's geometry trimming limits to what can
 * be changed and how high the overlap percentages may go. SetParameter writes the local values
 * back and runs the main window's stitch update command only if they differ from what was stored.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Helper;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class StitchParameterViewModel : ViewModelBase
    {
        private bool isStitchEnabled;
        private bool canStitchEnabled = true;
        private bool isWritingStitchedImageEnabled;
        private bool canWritingStitchedImageEnabled = true;
        private decimal naX_percent;
        private decimal maxNaX_percent = 100;
        private decimal naY_percent;
        private decimal maxNaY_percent = 100;

        public StitchParameterViewModel(ProtocolProvider provider, SystemSetting systemSetting)
        {
            ProtocolProvider = provider;
            SystemSetting = systemSetting;

            IsStitchEnabled = ImagingProtocol.Wells.StitchParameter.IsStitchEnabled;
            NaX_percent = ImagingProtocol.Wells.StitchParameter.NaX;
            NaY_percent = ImagingProtocol.Wells.StitchParameter.NaY;
            IsWritingStitchedImageEnabled = ImagingProtocol.Wells.StitchParameter.IsWritingStitchedImageEnabled;

            FlatFieldCorrectSetting correct = ImagingProtocol.FlatFieldCorrectSetting;
            if (correct.DoCorrection && correct.DoGeometricCorrection)
            {
                TrimmingParameterLimit tLimit = systemSetting.TrimmingParameterLimitOfGeometry;
                // A limit that carries a value locks the corresponding toggle. The locked flag
                // keeps whatever value the protocol already had; this code does not apply the
                // limit's value.
                CanStitchEnabled = !tLimit.IsStitch.HasValue;
                CanWritingStitchedImageEnabled = !tLimit.IsWritingStitchedImage.HasValue;
                // Without both corrections enabled, these maxima stay at their default of 100 and
                // both toggles stay editable.
                MaxNaX_percent = tLimit.MaxNaX;
                MaxNaY_percent = tLimit.MaxNaY;
            }


            IsChenged = false;
        }

        public SystemSetting SystemSetting { get; set; }
        public ProtocolProvider ProtocolProvider { get; set; }

        public ImagingProtocol ImagingProtocol
        {
            get
            {
                return ProtocolProvider.Imaging.Protocol;
            }
        }

        public bool IsChenged { get; set; }

        public bool IsStitchEnabled
        {
            get { return isStitchEnabled; }
            set
            {
                isStitchEnabled = value;
                RaisePropertyChanged("IsStitchEnabled");
                RaisePropertyChanged("ChangingWritingStitchedImageEnabled");

            }
        }

        public bool CanStitchEnabled
        {
            get { return canStitchEnabled; }
            set
            {
                canStitchEnabled = value;
                RaisePropertyChanged("CanStitchEnabled");

            }
        }

        public bool IsWritingStitchedImageEnabled
        {
            get { return isWritingStitchedImageEnabled; }
            set
            {
                isWritingStitchedImageEnabled = value;
                RaisePropertyChanged("IsWritingStitchedImageEnabled");


            }
        }

        public bool CanWritingStitchedImageEnabled
        {
            get { return canWritingStitchedImageEnabled; }
            set
            {
                canWritingStitchedImageEnabled = value;
                RaisePropertyChanged("CanWritingStitchedImageEnabled");
                RaisePropertyChanged("ChangingWritingStitchedImageEnabled");
            }
        }

        /// <summary>
        /// The writing-image toggle is editable only while stitching is on and geometry limits do
        /// not lock it. Both the IsStitchEnabled and CanWritingStitchedImageEnabled setters raise
        /// this property's change notification.
        /// </summary>
        public bool ChangingWritingStitchedImageEnabled
        {
            get { return canWritingStitchedImageEnabled && IsStitchEnabled; }
        }

        public decimal NaX_percent
        {
            get { return naX_percent; }
            set
            {
                naX_percent = value;
                RaisePropertyChanged("NaX_percent");
            }
        }
        public decimal MaxNaX_percent
        {
            get { return maxNaX_percent; }
            set
            {
                maxNaX_percent = value;
                RaisePropertyChanged("MaxNaX_percent");
            }
        }

        public decimal NaY_percent
        {
            get { return naY_percent; }
            set
            {
                naY_percent = value;
                RaisePropertyChanged("NaY_percent");
            }
        }

        public decimal MaxNaY_percent
        {
            get { return maxNaY_percent; }
            set
            {
                maxNaY_percent = value;
                RaisePropertyChanged("MaxNaY_percent");
            }
        }


        /// <summary>
        /// The change check must run before the write-back; afterwards the stored parameter would
        /// always equal the local values. Equality relies on StitchParameter.Equals across the four
        /// fields. The update command receives the protocol's own parameter instance, now holding
        /// the new values.
        /// </summary>
        public void SetParameter()
        {
            // 変更があったかどうか
            bool isChange = !ImagingProtocol.Wells.StitchParameter.Equals(new StitchParameter()
            {
                IsStitchEnabled = IsStitchEnabled,
                NaX = NaX_percent,
                NaY = NaY_percent,
                IsWritingStitchedImageEnabled = IsWritingStitchedImageEnabled

            });

            // ステッチパラメータをセット
            ImagingProtocol.Wells.StitchParameter.IsStitchEnabled = IsStitchEnabled;
            ImagingProtocol.Wells.StitchParameter.NaX = NaX_percent;
            ImagingProtocol.Wells.StitchParameter.NaY = NaY_percent;
            ImagingProtocol.Wells.StitchParameter.IsWritingStitchedImageEnabled = IsWritingStitchedImageEnabled;

            if (isChange)
            {
                MainViewModel.Current.MainCommands.UpdateStitchParameterCommand.Execute(ImagingProtocol.Wells.StitchParameter);
            }
        }
    }
}
