/*
 * Holds the CV metadata output target for the settings screen. Initialize copies the value from a
 * CV8kMetadataSystemParameter, the setter raises change notification for binding, and UpdateSource
 * writes the chosen value back into the given parameter object.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// CV形式のメタデータ出力設定の ViewModel
    /// </summary>
    public class CVFormatSettingViewModel : ViewModelBase
    {
        private CVMetadataOutputTarget outputTarget;

        /// <summary>
        /// 選べる出力対象
        /// </summary>
        public CVMetadataOutputTarget[] OutputTargetList
        {
            // Builds a new array of every enum value on each read, ordered by underlying value.
            get { return Enum.GetValues(typeof(CVMetadataOutputTarget)).Cast<CVMetadataOutputTarget>().ToArray(); }
        }

        /// <summary>
        /// 出力対象
        /// </summary>
        public CVMetadataOutputTarget OutputTarget
        {
            get { return outputTarget; }
            set
            {
                // The notification is raised even when the value is unchanged.
                outputTarget = value;
                RaisePropertyChanged("OutputTarget");
            }
        }

        /// <summary>
        /// 設定から画面の値を作る
        /// </summary>
        public void Initialize(CV8kMetadataSystemParameter source)
        {
            OutputTarget = source.OutputTarget;
        }

        /// <summary>
        /// 画面の値を設定に書き戻す
        /// </summary>
        public void UpdateSource(CV8kMetadataSystemParameter source)
        {
            source.OutputTarget = OutputTarget;
        }
    }
}
