/*
 * Holds an editable copy of the well stitching settings taken from the current imaging protocol
 * and writes it back on request. The constructor loads the four values and, only when flat field
 * correction with geometric correction is on, applies system limits that lock checkboxes and lower
 * the percentage maxima. SetParameter first compares the edited values with the protocol's, then
 * writes them, and only on a difference runs the update command and clears the flat field
 * correction cache.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class StitchParameterViewModel : ViewModelBase
    {
        private bool isStitchEnabled;
        private bool canStitchEnabled = true;
        private bool isWritingStitchedImageEnabled;
        private bool canWritingStitchedImageEnabled = true;
        private decimal naX_percent;
        /// <summary>
        /// 100 stays the maximum unless a geometric correction limit replaces it.
        /// </summary>
        private decimal maxNaX_percent = 100;
        private decimal naY_percent;
        private decimal maxNaY_percent = 100;

        public StitchParameterViewModel(ProtocolProvider provider, SystemSetting systemSetting)
        {
            // Assigned before anything else because ImagingProtocol reads through ProtocolProvider
            // on every access.
            ProtocolProvider = provider;
            SystemSetting = systemSetting;
            // Set through the property setters, so notifications are raised while loading.
            IsStitchEnabled = ImagingProtocol.Wells.StitchParameter.IsStitchEnabled;
            NaX_percent = ImagingProtocol.Wells.StitchParameter.NaX;
            NaY_percent = ImagingProtocol.Wells.StitchParameter.NaY;
            IsWritingStitchedImageEnabled = ImagingProtocol.Wells.StitchParameter.IsWritingStitchedImageEnabled;

            var geo = this.ImagingProtocol.FlatFieldCorrectSetting;
            // Limits apply only when both flags are on; otherwise both checkboxes stay changeable
            // and both maxima stay at 100.
            if (geo.DoCorrection && geo.DoGeometricCorrection)
            {
                TrimmingParameterLimit geoLimit = systemSetting.TrimmingParameterLimitOfGeometry;
                // A limit that holds a value makes the checkbox unchangeable; the loaded
                // IsStitchEnabled is not replaced by that value here.
                CanStitchEnabled = !geoLimit.IsStitch.HasValue;
                CanWritingStitchedImageEnabled = !geoLimit.IsWritingStitchedImage.HasValue;
                // The loaded NaX_percent and NaY_percent are left as read from the protocol.
                MaxNaX_percent = geoLimit.MaxNaX;
                MaxNaY_percent = geoLimit.MaxNaY;
            }
            // Cleared last so that loading through the setters above does not count as a change.
            IsChenged = false;
        }

        /// <summary>
        /// SystemSetting
        /// </summary>
        public SystemSetting SystemSetting { get; set; }

        /// <summary>
        /// プロトコルデータ
        /// </summary>
        public ProtocolProvider ProtocolProvider { get; set; }

        /// <summary>
        /// 撮像プロトコル
        /// </summary>
        public ImagingProtocol ImagingProtocol => ProtocolProvider.Imaging.Protocol;

        /// <summary>
        /// 変更したか
        /// </summary>
        public bool IsChenged { get; set; }

        /// <summary>
        /// 処理をする
        /// </summary>
        public bool IsStitchEnabled
        {
            get { return isStitchEnabled; }
            set
            {
                isStitchEnabled = value;
                RaisePropertyChanged(nameof(IsStitchEnabled));
                RaisePropertyChanged(nameof(ChangingWritingStitchedImageEnabled));
            }
        }

        /// <summary>
        /// 「処理をする」チェックボックスの変更可否
        /// </summary>
        public bool CanStitchEnabled
        {
            get { return canStitchEnabled; }
            set
            {
                canStitchEnabled = value;
                RaisePropertyChanged(nameof(CanStitchEnabled));
            }
        }

        /// <summary>
        /// 処理した結果をファイルに出力する
        /// </summary>
        public bool IsWritingStitchedImageEnabled
        {
            get { return isWritingStitchedImageEnabled; }
            set
            {
                isWritingStitchedImageEnabled = value;
                RaisePropertyChanged(nameof(IsWritingStitchedImageEnabled));
            }
        }

        /// <summary>
        /// 「処理した結果をファイルに出力する」チェックボックスの変更可否
        /// </summary>
        public bool CanWritingStitchedImageEnabled
        {
            get { return canWritingStitchedImageEnabled; }
            set
            {
                canWritingStitchedImageEnabled = value;
                RaisePropertyChanged(nameof(CanWritingStitchedImageEnabled));
                RaisePropertyChanged(nameof(ChangingWritingStitchedImageEnabled));
            }
        }

        /// <summary>
        /// 「処理した結果をファイルに出力する」ラジオボタンの変更可否
        /// </summary>
        public bool ChangingWritingStitchedImageEnabled
        {
            // True only when the option may be changed and stitching is on, e.g. stitching off
            // gives false whatever the limit says.
            get { return canWritingStitchedImageEnabled && IsStitchEnabled; }
        }

        /// <summary>
        /// 取得割合X
        /// </summary>
        public decimal NaX_percent
        {
            get { return naX_percent; }
            set
            {
                naX_percent = value;
                RaisePropertyChanged(nameof(NaX_percent));
            }
        }

        /// <summary>
        /// 取得割合Xの最大値
        /// </summary>
        public decimal MaxNaX_percent
        {
            get { return maxNaX_percent; }
            set
            {
                maxNaX_percent = value;
                RaisePropertyChanged(nameof(MaxNaX_percent));
            }
        }

        /// <summary>
        /// 取得割合Y
        /// </summary>
        public decimal NaY_percent
        {
            get { return naY_percent; }
            set
            {
                naY_percent = value;
                RaisePropertyChanged(nameof(NaY_percent));
            }
        }

        /// <summary>
        /// 取得割合Yの最大値
        /// </summary>
        public decimal MaxNaY_percent
        {
            get { return maxNaY_percent; }
            set
            {
                maxNaY_percent = value;
                RaisePropertyChanged(nameof(MaxNaY_percent));
            }
        }

        public void SetParameter()
        {
            // The comparison uses StitchParameter.Equals against a new instance holding the four
            // edited values, and is made before the writes below, which would otherwise make the
            // two always match.
            bool isChanged = !(ImagingProtocol.Wells.StitchParameter.Equals(new StitchParameter()
            {
                IsStitchEnabled = IsStitchEnabled,
                NaX = NaX_percent,
                NaY = NaY_percent,
                IsWritingStitchedImageEnabled = IsWritingStitchedImageEnabled,
            }));
            // All four values are written even when nothing differs.
            ImagingProtocol.Wells.StitchParameter.IsStitchEnabled = IsStitchEnabled;
            ImagingProtocol.Wells.StitchParameter.NaX = NaX_percent;
            ImagingProtocol.Wells.StitchParameter.NaY = NaY_percent;
            ImagingProtocol.Wells.StitchParameter.IsWritingStitchedImageEnabled = IsWritingStitchedImageEnabled;

            if (isChanged)
            {
                // Runs after the writes, so the command receives the protocol's own
                // StitchParameter object already holding the new values.
                MainViewModel.Current.MainCommands.UpdateStitchParameterCommand.Execute(ImagingProtocol.Wells.StitchParameter);
                // Clears the cache of the current measurement's flat field corrector only when the
                // stitch values differed.
                MainViewModel.Current.AppModel.Experiment.CurrentMeasurement.FlatFieldCorrector.ResetCache();
            }
        }
    }
}
