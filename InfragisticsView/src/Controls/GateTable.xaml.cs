/*
 * Hosts an Infragistics data grid that shows gate rows as a tree, where each row's
 * SubGateTableRowViewModels collection forms the child band beneath it. When the DataContext
 * becomes a GateTableViewModel, the control hands that view model a delegate to SetItemsSourece.
 * The view model then decides when rows are rebuilt, and the control assigns them to the grid and
 * expands every level. DataGrid_ColumnLayoutAssigned defines the columns for each level as it is
 * created and indents the Name column by depth. On load, a sample protocol with three gates is
 * turned into linked rows in the same way as the view model does.
 */
namespace Welbetor.LS.ICM.Views.InfragisticsView.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using GalaSoft.MvvmLight;
    using Infragistics.Collections;
    using Infragistics.Controls.Grids;
    using Infragistics.Controls.Menus;
    using Welbetor.LS.ICM.Models.ModelData.Schema;

    public partial class GateTable : UserControl
    {
        /// <summary>
        /// Optional base for the generated cell styles; when it is null, the styles are built
        /// without a BasedOn style.
        /// </summary>
        private Style CellBaseStyle;

        public GateTable()
        {
            this.InitializeComponent();
        }

        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The view model stores this delegate and calls it to push a rebuilt row list into the
            // grid; if the DataContext is not a GateTableViewModel the cast yields null and the
            // delegate is not handed over.
            Action<IEnumerable> action = new Action<IEnumerable>(this.SetItemsSourece);
            GateTableViewModel viewModel = this.DataContext as GateTableViewModel;
            if (viewModel != null)
            {
                viewModel.SetItemsSource = action;
            }
        }

        private void OnSampleLoaded(object sender, RoutedEventArgs e)
        {
            this.DownloadDataSource();
        }

        /// <summary>
        /// Builds a fixed sample gate tree: a quad gate A on ALL with outputs A1 to A4, and
        /// rectangle gates B on A1 and C on A3.
        /// </summary>
        private void DownloadDataSource()
        {
            GateAnalysisProtocol protocol = new GateAnalysisProtocol {
                GateSettingList = new List<GateSetting> { new QuadScatterGateSetting { Name = "A", InputName = "ALL", OutputNames = new List<string> { "A1", "A2", "A3", "A4" } }, new RectScatterGateSetting { Name = "B", InputName = "A1", OutputNames = new List<string> { "B1" } }, new RectScatterGateSetting { Name = "C", InputName = "A3", OutputNames = new List<string> { "C1" } }
                } };
            List<GateTableRowViewModel> item = new List<GateTableRowViewModel>();
            // ALL is the root row, and its empty Parent matches none of the sample row names, so
            // it never becomes a child.
            List<GateTableRowViewModel> source = new List<GateTableRowViewModel> { new GateTableRowViewModel { Name = "ALL", Parent = "" } };
            item.Add(source.First<GateTableRowViewModel>());
            // Each output of each gate becomes a row whose Parent is the gate's input name, so A1
            // to A4 hang under ALL, B1 under A1 and C1 under A3.
            foreach (GateSetting setting in protocol.GateSettingList)
            {
                foreach (string str in setting.OutputNames)
                {
                    item.Add(new GateTableRowViewModel { Name = str, Parent = setting.InputName });
                }
            }
            // Links children by matching each row's Name against every row's Parent; rows with no
            // match, such as A2 or B1, get an empty list rather than null, and ToList fixes the
            // matches at this point.
            foreach (GateTableRowViewModel model2 in item)
            {
                Func<GateTableRowViewModel, bool> condition = (GateTableRowViewModel item2) => model2.Name == item2.Parent;
                IEnumerable<GateTableRowViewModel> enumerable = item.Where<GateTableRowViewModel>(condition).ToList<GateTableRowViewModel>();
                model2.SubGateTableRowViewModels = enumerable;
            }
            this.ExpandRows(this.dataGrid.Rows);
        }

        /// <summary>
        /// Expansion runs after the assignment so that it walks the rows built for the new source.
        /// </summary>
        public void SetItemsSourece(IEnumerable itemsSource)
        {
            this.dataGrid.ItemsSource = itemsSource;
            this.ExpandRows(this.dataGrid.Rows);
        }

        /// <summary>
        /// Recursively expands each row and descends into its first child band, which is the only
        /// child layout that DataGrid_ColumnLayoutAssigned defines; recursion depth follows the
        /// depth of the gate tree.
        /// </summary>
        private void ExpandRows(RowCollection rows)
        {
            foreach (Row row in (CollectionBase<Row>) rows)
            {
                row.IsExpanded = true;
                if (row.HasChildren)
                {
                    this.ExpandRows(row.ChildBands[0].Rows);
                }
            }
        }

        
        /// <summary>
        /// Fills only layouts that have no columns yet and whose rows are GateTableRowViewModel, so
        /// each level's layout is set up once.
        /// </summary>
        private void DataGrid_ColumnLayoutAssigned(object sender, ColumnLayoutAssignedEventArgs e)
        {
            if ((e.ColumnLayout.Columns.Count == 0) && (e.DataType == typeof(GateTableRowViewModel)))
            {
                // style carries the depth indent and is used only by the Name column; style2 stays
                // unindented for the other text columns.
                Style style = new Style {
                    TargetType = typeof(CellControl)
                };
                if (this.CellBaseStyle != null)
                {
                    style.BasedOn = this.CellBaseStyle;
                }
                Style style2 = new Style {
                    TargetType = typeof(CellControl)
                };
                if (this.CellBaseStyle != null)
                {
                    style2.BasedOn = this.CellBaseStyle;
                }
               // Left padding grows by 20 per nesting level, so level 0 gives 5 and level 2 gives
               // 45, which makes names read as a tree.
               style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness((double) (5 + (e.Level * 20)), 0.0, 0.0, 0.0)));
                e.ColumnLayout.Columns.Add(new TextColumn { HeaderText = "Number", Key = "Number", Width = new ColumnWidth?(new ColumnWidth(100.0, false)), CellStyle = style2 });
                e.ColumnLayout.Columns.Add(new TextColumn { HeaderText = "Name", Key = "Name", Width = new ColumnWidth?(new ColumnWidth(350.0, false)), CellStyle = style });
                // Shows the row's computed Description text under the Range header.
                e.ColumnLayout.Columns.Add(new TextColumn { HeaderText = "Range", Key = "Description", Width = new ColumnWidth?(new ColumnWidth(250.0, false)), CellStyle = style2 });
                // Nesting a ColumnLayout keyed to the child collection makes each row expandable
                // into its sub-gates, and that band's header is hidden.
                e.ColumnLayout.Columns.Add(new ColumnLayout { Key = "SubGateTableRowViewModels", HeaderVisibility = new Visibility?(Visibility.Collapsed) });
            }
        }

        private void dataGrid_ActiveCellChanged_1(object sender, EventArgs e)
        {
        }

        private void contextMenu1_Opening_1(object sender, OpeningEventArgs e)
        {

        }

        private void dataGrid_SelectedRowsCollectionChanged_1(object sender, SelectionCollectionChangedEventArgs<SelectedRowsCollection> e)
        {
        }
    }
}
