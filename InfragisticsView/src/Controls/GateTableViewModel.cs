/*
 * Holds the gate rows for the gate table and rebuilds them from the GateAnalysisProtocol of the
 * assigned MeasurementProtocol. UpdateGateTable turns every gate output into a row, links rows by
 * name, and passes the single ALL root to the view through SetItemsSource. UpdateGateTableValue
 * only refreshes the range text. MeasurementProtocol and SetItemsSource must both be set before a
 * rebuild, because the rebuild reads the first and calls the second.
 */
namespace Welbetor.LS.ICM.Views.InfragisticsView.Controls
{
    using GalaSoft.MvvmLight;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Welbetor.LS.ICM.Models.ModelData.Schema;

    public class GateTableViewModel : ViewModelBase
    {
        /// <summary>
        /// Names of all rows in GateTableList order, refilled on each rebuild.
        /// </summary>
        private List<string> gateTableNameList = new List<string>();
        private List<GateTableRowViewModel> gateTableList = new List<GateTableRowViewModel>();
        private List<GateTableRowViewModel> showGateTableList = new List<GateTableRowViewModel>();
        private GateSetting selectedGateSetting;

        public GateTableViewModel()
        {
            // Starts with a lone ALL root so the table has a row before any protocol is loaded.
            this.ShowGateTableList = new List<GateTableRowViewModel> { new GateTableRowViewModel { Name = "ALL", Parent = "" } };
        }

        public void DeleteGateTable()
        {
        }

        private void GateTableViewModel_GateTableChanged(object sender, EventArgs e)
        {
            this.UpdateGateTable();
        }

        public void GateChartScatterViewModel_GateTableChanged(object sender, EventArgs e)
        {
            this.UpdateGateTable();
        }

        public void GateChartScatterViewModel_GateTableValueChanged(object sender, EventArgs e)
        {
            this.UpdateGateTableValue();
        }

        /// <summary>
        /// Clear empties the previous list instances for any holder of them before fresh lists
        /// replace them.
        /// </summary>
        public void UpdateGateTable()
        {
            this.GateTableList.Clear();
            this.ShowGateTableList.Clear();
            this.GateTableNameList.Clear();
            this.GateTableList = new List<GateTableRowViewModel>();
            this.ShowGateTableList = new List<GateTableRowViewModel>();



            // ShowGateTableList keeps only the root; every other row is reached through
            // SubGateTableRowViewModels.
            this.ShowGateTableList.Add(new GateTableRowViewModel { Name = "ALL", Parent = "", Source = null });
            this.GateTableList.Add(this.ShowGateTableList.First<GateTableRowViewModel>());
            foreach (GateSetting setting in this.GateAnalysisProtocol.GateSettingList)
            {
                foreach (string str in setting.OutputNames)
                {
                    this.GateTableList.Add(new GateTableRowViewModel { Name = str, Parent = setting.InputName, Source = setting });
                }
            }
            // Matching is by name, so two outputs with the same name both receive the same
            // children, and outputs of a gate whose input names no row cannot be reached from ALL.
            foreach (GateTableRowViewModel model2 in this.GateTableList)
            {
                Func<GateTableRowViewModel, bool> condition = (GateTableRowViewModel item2) => (model2.Name == item2.Parent);
                IEnumerable<GateTableRowViewModel> enumerable = this.GateTableList.Where<GateTableRowViewModel>(condition).ToList<GateTableRowViewModel>();
                model2.SubGateTableRowViewModels = enumerable;
            }
            // The tree is handed over only after every row is linked, so the view expands a
            // complete hierarchy.
            this.SetItemsSource(this.ShowGateTableList);
            foreach (GateTableRowViewModel model3 in this.GateTableList)
            {
                this.GateTableNameList.Add(model3.Name);
            }
        }

        /// <summary>
        /// Rows and links stay as they are; each row only raises Description so that displayed
        /// ranges follow changed gate values.
        /// </summary>
        public void UpdateGateTableValue()
        {
            foreach (GateTableRowViewModel model in this.GateTableList)
            {
                model.DescriptionUpdate();
            }
        }

        public System.Action<IEnumerable> SetItemsSource { get; set; }

        public MeasurementProtocol MeasurementProtocol { get; set; }

        /// <summary>
        /// Throws NullReferenceException when MeasurementProtocol has not been set.
        /// </summary>
        public GateAnalysisProtocol GateAnalysisProtocol
        {
            get
            {
                return this.MeasurementProtocol.GateAnalysisProtocol;
            }
        }

        public List<string> GateTableNameList
        {
            get
            {
                return this.gateTableNameList;
            }
            set
            {
                this.gateTableNameList = value;
            }
        }

        public List<GateTableRowViewModel> GateTableList
        {
            get
            {
                return this.gateTableList;
            }
            set
            {
                this.gateTableList = value;
            }
        }

        public List<GateTableRowViewModel> ShowGateTableList
        {
            get
            {
                return this.showGateTableList;
            }
            set
            {
                this.showGateTableList = value;
            }
        }
    }
}
