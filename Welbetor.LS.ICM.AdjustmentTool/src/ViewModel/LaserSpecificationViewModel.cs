/*
 * Presents one LaserSpecification to the view by forwarding its light source index, name and
 * tolerances, and builds a collection of such wrappers from a list. The shading tolerance is shown
 * only while the checking flag is on. Switching that flag also tells bindings to re-read the
 * tolerance, so the displayed value appears or disappears without touching the stored one.
 */
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    public class LaserSpecificationViewModel : ViewModelBase
    {
        #region Field
        private LaserSpecification source;
        private bool isCheckingToleranceShading;

        #endregion

        #region Property

        public LaserSpecification Source
        {
            get { return this.source; }
            set
            {
                this.source = value;
                this.RaisePropertyChanged(nameof(this.Source));
            }
        }

        public bool IsCheckingToleranceShading
        {
            get { return this.isCheckingToleranceShading; }
            set
            {
                this.isCheckingToleranceShading = value;
                this.RaisePropertyChanged(nameof(this.IsCheckingToleranceShading));
                // ToleranceShading depends on this flag, so its bindings are refreshed too;
                // without this they would keep showing the old value or null.
                this.RaisePropertyChanged(nameof(this.ToleranceShading));
            }
        }

        /// <summary>
        /// This and the following forwarding properties read and write source directly, so Source
        /// must be assigned before any of them is used.
        /// </summary>
        public int LightSourceIndex
        {
            get
            {
                return this.source.LightSourceIndex;
            }
            set
            {
                this.source.LightSourceIndex = value;
                this.RaisePropertyChanged(nameof(this.LightSourceIndex));
            }
        }

        public string Name
        {
            get
            {
                return this.source.Name;
            }
            set
            {
                this.source.Name = value;
                this.RaisePropertyChanged(nameof(this.Name));
            }
        }

        public double? ToleranceBeamCenter
        {
            get
            {
                return this.source.ToleranceBeamCenter;
            }
            set
            {
                this.source.ToleranceBeamCenter = value;
                this.RaisePropertyChanged(nameof(this.ToleranceBeamCenter));
            }
        }

        public double? ToleranceShading
        {
            get
            {
                // With the flag off the getter yields null even if the specification holds a
                // value: a stored 0.5 shows as empty, and shows as 0.5 again once the flag is
                // turned on.
                if (!this.isCheckingToleranceShading)
                {
                    return null;
                }
                return this.source.ToleranceShading;
            }
            set
            {
                // The setter always writes through, even while the flag is off.
                this.source.ToleranceShading = value;
                this.RaisePropertyChanged(nameof(this.ToleranceShading));
            }
        }
        #endregion

        #region Method


        /// <summary>
        /// Creates one wrapper per entry in list order, all sharing the same flag; an empty list
        /// gives an empty collection. The initializer assigns Source before the flag.
        /// </summary>
        public static ObservableCollection<LaserSpecificationViewModel> GenDefault(List<LaserSpecification> sourceList, bool isCheckingToleranceShading)
        {
            var result = new ObservableCollection<LaserSpecificationViewModel>();

            foreach (var source in sourceList)
            {
                LaserSpecificationViewModel vm = new LaserSpecificationViewModel
                {
                    Source = source,
                    IsCheckingToleranceShading = isCheckingToleranceShading,
                };
                result.Add(vm);
            }

            return result;
        }
        #endregion
    }
}
