using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;
using Xunit;

namespace ICM.Tests.Views
{
    // The gate chart's view model (GateChartScatterViewModel) holds chart components whose fields
    // are WPF types, so it cannot be made under Mono; the gate table is driven here as the main
    // panel drives it: UpdateGateTable when a measurement is loaded, and the chart's
    // GateTableValueChanged handler when a gate's thresholds move.
    public class GateTests
    {
        private readonly MeasurementProtocol protocol = new MeasurementProtocol();
        private readonly GateTableViewModel table = new GateTableViewModel();
        private readonly QuadScatterGateSetting quad = new QuadScatterGateSetting
        {
            Name = "A",
            InputName = "ALL",
            OutputNames = new List<string> { "A1", "A2", "A3", "A4" },
        };

        private IEnumerable shownRows;

        public GateTests()
        {
            this.protocol.GateAnalysisProtocol.GateSettingList.Add(this.quad);
            this.protocol.GateAnalysisProtocol.GateSettingList.Add(
                new RectScatterGateSetting { Name = "B", InputName = "A1", OutputNames = new List<string> { "B1" } });
            this.table.MeasurementProtocol = this.protocol;
            this.table.SetItemsSource = rows => this.shownRows = rows;
        }

        private GateTableRowViewModel Row(string name)
        {
            return this.table.GateTableList.Single(row => row.Name == name);
        }

        [Fact]
        public void GateTable_ShowsThePopulationTreeUnderAll()
        {
            this.table.UpdateGateTable();

            GateTableRowViewModel all = this.shownRows.Cast<GateTableRowViewModel>().Single();
            Assert.Equal("ALL", all.Name);
            Assert.Equal(new[] { "A1", "A2", "A3", "A4" }, all.SubGateTableRowViewModels.Select(row => row.Name));
            Assert.Equal("B1", this.Row("A1").SubGateTableRowViewModels.Single().Name);
            Assert.Empty(this.Row("B1").SubGateTableRowViewModels);
            Assert.Equal(new[] { "ALL", "A1", "A2", "A3", "A4", "B1" }, this.table.GateTableNameList);

            // A second load starts from the protocol again instead of adding to the old rows.
            this.table.UpdateGateTable();
            Assert.Equal(6, this.table.GateTableList.Count);
        }

        [Fact]
        public void MovedQuadGate_RefreshesEachQuadrantsRange()
        {
            this.table.UpdateGateTable();
            var refreshed = new List<string>();
            foreach (var row in this.table.GateTableList)
            {
                row.PropertyChanged += (sender, e) => refreshed.Add(((GateTableRowViewModel)sender).Name + "." + e.PropertyName);
            }

            this.quad.XValue = 12.5m;
            this.quad.YValue = 3m;
            // The descriptions show the thresholds in the current culture; a fixed one here.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                this.table.GateChartScatterViewModel_GateTableValueChanged(null, System.EventArgs.Empty);

                Assert.Contains("A4.Description", refreshed);
                Assert.Equal("", this.Row("ALL").Description);
                Assert.Equal("", this.Row("B1").Description);
                Assert.Equal("X>12.5,y>3", this.Row("A1").Description);
                Assert.Equal("X<12.5,y>3", this.Row("A2").Description);
                Assert.Equal("X<12.5,y<3", this.Row("A3").Description);
                Assert.Equal("X>12.50,y<3", this.Row("A4").Description);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
