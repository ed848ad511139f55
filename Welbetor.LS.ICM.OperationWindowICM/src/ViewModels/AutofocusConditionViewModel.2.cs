/*
 * Binds the autofocus on/off flag to a shared FocusSetting alias and controls whether laser
 * autofocus settings are shown. The owner subscribes the two handlers: one recomputes visibility
 * when a sample container is selected, and the other re-raises UseAF after settings are reloaded
 * so the view re-reads the alias.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.DataModel;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class AutofocusConditionViewModel : ViewModelBase
    {
        private AliasObject<FocusSetting> focusSettingArias;
        private bool laserAFSettingVisibility = true;

        public AutofocusConditionViewModel(AliasObject<FocusSetting> focusSettingArias)
        {
            this.focusSettingArias = focusSettingArias;
        }
        public AliasObject<FocusSetting> SourceFocusSettingArias
        {
            get { return focusSettingArias; }
            set { focusSettingArias = value; }
        }
        public bool UseAF
        {
            get
            {
                // With no alias the getter reports autofocus as on, and the setter below discards
                // the value but still raises the notification.
                if (focusSettingArias == null) return true;
                return focusSettingArias.Target.IsUseAF;
            }
            set
            {
                if (focusSettingArias != null)
                {
                    focusSettingArias.Target.IsUseAF = value;
                }
                RaisePropertyChanged("UseAF");
            }
        }

        public bool LaserAFSettingVisibility
        {
            get
            {
                return laserAFSettingVisibility;
            }
            set
            {
                // The stored value is the request AND the current laser-AF availability, so
                // assigning true can still store false. It is not re-evaluated when availability
                // changes later.
                laserAFSettingVisibility = value
                    && MainViewModel.Current.ZRangeViewModel.IsAfAbailable; // 既定のレーザーAFセンサーがない場合はLaserセンサーとってこれない
                RaisePropertyChanged("LaserAFSettingVisibility");
            }
        }

        public void MeasurementContextViewModel_SampleContainerSelected(object sender, EventArgs e)
        {
            var mcvm = sender as MeasurementContextViewModel;
            if (mcvm != null && mcvm.SelectedSampleContainer != null)
            {
                //底面検出が使えるクラスかどうかでLaserAFSettingのアクセス制御をしている
                LaserAFSettingVisibility = mcvm.SelectedSampleContainer.IsBottomDetect != null;
            }
            else
            {
                LaserAFSettingVisibility = true;
            }
        }

        /// <summary>
        /// MeasurementSettingのインポート処理が行われた時に、設定を再表示
        /// </summary>
        public void MeasurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("UseAF");
        }
    }
}
