/*
 * Holds the options for a batch image calibration run: which corrections to perform and which
 * objective lenses to include. The constructor lists every configured lens, unchecks them all,
 * then pre-checks those GetEnabledLensName picks for the installed units. Check validates the
 * choices and leaves the reasons for failure in CheckMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.Measurement.Protocol.Analysis;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models;


namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class BatchImageCalibrationSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private bool doFlatFieldCorrection = true;
        private bool doAffineCaluculation = true;
        private CheckListViewModel objectiveLensSources = new CheckListViewModel();

        public BatchImageCalibrationSettingViewModel(EquipmentProvider equip)
        {
            foreach (var l in equip.Config.ObjectiveLenses)
            {
                ObjectiveLensSources.AddItem(l.ProductInformation.Name);
            }

            // Every item is cleared first so that only names returned by GetEnabledLensName end up
            // checked. This also gives each Checked a value, which Check reads through .Value.
            foreach (var si in ObjectiveLensSources.SelectableItems)
            {
                si.Checked = false;
            }

            // Matching is by exact lens name; if names repeat, every matching item is checked.
            foreach (var si in GetEnabledLensName(equip).SelectMany(eln => ObjectiveLensSources.SelectableItems, (eln, si) => new { eln, si }).Where(a => a.eln == a.si.Item).Select(a => a.si))
            {
                si.Checked = true;
            }
        }

        private List<String> GetEnabledLensName(EquipmentProvider provider)
        {
            List<string> returnValue = new List<string>();
            foreach (var l in provider.Config.ObjectiveLenses)
            {
                // Lenses below 10x are preselected only when there is no autofocus unit, and 10x
                // or above only when there is one. For example, with the unit a 4x lens stays
                // unchecked and a 20x lens is checked.
                if (l.Magnification < 10)
                {//4 10倍レンズ未満
                    if (!provider.OptionUnits.IsAutoFocusUnit)
                        returnValue.Add(l.ProductInformation.Name);
                }
                else
                {//4 10倍レンズ以上
                    if (provider.OptionUnits.IsAutoFocusUnit)
                        returnValue.Add(l.ProductInformation.Name);
                }



            }

            return returnValue;
        }


        #region NotifyProperty

        public bool DoFlatFieldCorrection
        {
            get
            {
                return doFlatFieldCorrection;
            }
            set
            {
                doFlatFieldCorrection = value;
                RaisePropertyChanging("DoFlatFieldCorrection");
            }
        }

        public bool DoAffineCaluculation
        {
            get
            {
                return doAffineCaluculation;
            }
            set
            {
                doAffineCaluculation = value;
                RaisePropertyChanging("DoAffineCaluculation");
            }
        }

        public bool CanRun { get; set; }

        public CheckListViewModel ObjectiveLensSources
        {
            get
            {
                return objectiveLensSources;
            }
            set
            {
                objectiveLensSources = value;
            }
        }

        public List<string> CheckMessages { get; set; }

        public bool Check()
        {
            // A fresh list is built on each call. The run is valid only when at least one
            // correction is chosen and at least one lens is checked, and each failed rule adds one
            // message.
            CheckMessages = new List<string>();
            if (!this.DoFlatFieldCorrection && !this.DoAffineCaluculation)
            {
                CheckMessages.Add("Need at least one method.");
            }

            if (!this.objectiveLensSources.SelectableItems.Any(item => item.Checked.Value))
            {
                CheckMessages.Add("Need at least one lens.");
            }

            return CheckMessages.Count() == 0;
        }
        #endregion // NotifyProperty
    }
}
