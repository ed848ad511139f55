/*
 * Wraps one output of a gate as a grid row: its name, the name of the input it hangs under, the
 * GateSetting that produced it, and its child rows. Name, Percent, Count and
 * SubGateTableRowViewModels raise change notifications when set, while Source and Parent do not.
 * Description is computed from Source on each read, and owners call DescriptionUpdate so that
 * bound views read it again.
 */
namespace Welbetor.LS.ICM.Views.InfragisticsView.Controls
{
    using GalaSoft.MvvmLight;
    using System;
    using System.Collections.Generic;
    using Welbetor.LS.ICM.Models.ModelData.Schema;

    public class GateTableRowViewModel : ViewModelBase
    {
        private GateSetting source;
        /// <summary>
        /// Name of the row this one nests under; GateTableViewModel compares it with other rows'
        /// Name by plain string equality.
        /// </summary>
        private string parent;
        private string name;
        private double percent;
        private int count;
        private IEnumerable<GateTableRowViewModel> subGateTableRowViewModels;

        public GateSetting Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        public string Parent
        {
            get
            {
                return this.parent;
            }
            set
            {
                this.parent = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
                base.RaisePropertyChanged("Name");
            }
        }

        public double Percent
        {
            get
            {
                return this.percent;
            }
            set
            {
                this.percent = value;
                base.RaisePropertyChanged("Percent");
            }
        }

        public int Count
        {
            get
            {
                return this.count;
            }
            set
            {
                this.count = value;
                base.RaisePropertyChanged("Count");
            }
        }

        public IEnumerable<GateTableRowViewModel> SubGateTableRowViewModels
        {
            get
            {
                return this.subGateTableRowViewModels;
            }
            set
            {
                this.subGateTableRowViewModels = value;
                base.RaisePropertyChanged("SubGateTableRowViewModels");
            }
        }

        /// <summary>
        /// Only quad gate rows get text; any other Source, including null for the ALL root, yields
        /// an empty string. The quadrant comes from the first digit test that matches, in the order
        /// 1, 2, 3, so A12 counts as quadrant 1. With XValue 2.5 and YValue 3, A2 reads
        /// X&lt;2.5,y&gt;3 and A4 reads X&gt;2.50,y&lt;3, because only the last case formats X to
        /// two decimals. Name must be non-null for quad rows.
        /// </summary>
        public string Description
        {
            get
            {
                string str = "";
                if (this.source is QuadScatterGateSetting)
                {
                    QuadScatterGateSetting source = this.source as QuadScatterGateSetting;
                    if (this.Name.Contains("1"))
                    {
                        str = "X>" + source.XValue + ",y>" + source.YValue;
                    }
                    else if (this.Name.Contains("2"))
                    {
                        str = "X<" + source.XValue + ",y>" + source.YValue;
                    }
                    else if (this.Name.Contains("3"))
                    {
                        str = "X<" + source.XValue + ",y<" + source.YValue;
                    }
                    else
                    {
                        str = "X>" + source.XValue.ToString("F2") + ",y<" + source.YValue;
                    }
                }
                return str;
            }
        }

        /// <summary>
        /// Raises the notification for the computed Description, which has no setter to raise it.
        /// </summary>
        public void DescriptionUpdate()
        {
            base.RaisePropertyChanged("Description");
        }
    }
}
