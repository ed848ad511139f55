// Stand-in for the Infragistics hierarchical grid: rows are made from the items source, and each
// column layout that a layout holds makes a child band of rows from the item property its Key
// names. ColumnLayoutAssigned is raised once for each layout, with its nesting level and item
// type, before its rows are made. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Collections;

namespace Infragistics.Collections
{
    public class CollectionBase<T> : Collection<T>
    {
    }
}

namespace Infragistics.Controls.Grids
{
    public class XamGrid : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(XamGrid),
            new PropertyMetadata((d, e) => ((XamGrid)d).FillRows()));

        private readonly HashSet<ColumnLayout> assignedLayouts = new HashSet<ColumnLayout>();

#pragma warning disable CS0067 // raised on cell and row selection, which the stand-in does not offer
        public event EventHandler ActiveCellChanged;

        public event EventHandler<SelectionCollectionChangedEventArgs<SelectedRowsCollection>> SelectedRowsCollectionChanged;
#pragma warning restore CS0067

        public event EventHandler<ColumnLayoutAssignedEventArgs> ColumnLayoutAssigned;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)this.GetValue(ItemsSourceProperty);
            set => this.SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Has no effect in this stub, which never makes columns, so the root layout made in
        /// FillRows keeps an empty Columns list. In the XamGrid itself, true makes a column for
        /// each property of the data items.
        /// </summary>
        public bool AutoGenerateColumns { get; set; } = true;

        /// <summary>The top-level rows, one per item of the source.</summary>
        public RowCollection Rows { get; } = new RowCollection();

        private void FillRows()
        {
            this.Rows.Clear();
            this.assignedLayouts.Clear();
            this.Rows.Fill(this, new ColumnLayout(), 0, this.ItemsSource);
        }

        /// <summary>Raises ColumnLayoutAssigned for a layout the first time rows are made with it.</summary>
        internal void Assign(ColumnLayout layout, int level, Type dataType)
        {
            if (this.assignedLayouts.Add(layout))
            {
                this.ColumnLayoutAssigned?.Invoke(this, new ColumnLayoutAssignedEventArgs(layout, level, dataType));
            }
        }
    }

    public class RowCollection : CollectionBase<Row>
    {
        internal void Fill(XamGrid grid, ColumnLayout layout, int level, IEnumerable items)
        {
            if (items == null)
            {
                return;
            }

            foreach (object item in items)
            {
                grid.Assign(layout, level, item.GetType());
                this.Add(new Row(grid, layout, level, item));
            }
        }
    }

    public class Row
    {
        private readonly XamGrid grid;
        private readonly ColumnLayout layout;
        private readonly int level;
        private List<ChildBand> childBands;

        internal Row(XamGrid grid, ColumnLayout layout, int level, object data)
        {
            this.grid = grid;
            this.layout = layout;
            this.level = level;
            this.Data = data;
        }

        public object Data { get; }

        /// <summary>
        /// Only a stored flag in this stub: setting it builds and shows nothing. In the XamGrid
        /// itself it expands or collapses the row's child bands.
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>One band for each column layout of this row's layout, made on first use.</summary>
        public IList<ChildBand> ChildBands
        {
            get
            {
                if (this.childBands == null)
                {
                    this.childBands = new List<ChildBand>();
                    foreach (ColumnLayout child in this.layout.Columns.OfType<ColumnLayout>())
                    {
                        var band = new ChildBand();
                        var items = this.Data.GetType().GetProperty(child.Key)?.GetValue(this.Data) as IEnumerable;
                        band.Rows.Fill(this.grid, child, this.level + 1, items);
                        this.childBands.Add(band);
                    }
                }

                return this.childBands;
            }
        }

        public bool HasChildren => this.ChildBands.Any(band => band.Rows.Count > 0);
    }

    public class ChildBand
    {
        public RowCollection Rows { get; } = new RowCollection();
    }

    public abstract class ColumnBase
    {
        public string Key { get; set; }
    }

    public abstract class Column : ColumnBase
    {
        public string HeaderText { get; set; }

        public ColumnWidth? Width { get; set; }

        public Style CellStyle { get; set; }
    }

    public class TextColumn : Column
    {
    }

    /// <summary>The columns of one band; as a column itself, it defines a child band.</summary>
    public class ColumnLayout : ColumnBase
    {
        public Collection<ColumnBase> Columns { get; } = new Collection<ColumnBase>();

        public Visibility? HeaderVisibility { get; set; }
    }

    public struct ColumnWidth
    {
        public ColumnWidth(double value, bool isStarSized)
        {
            this.Value = value;
            this.IsStarSized = isStarSized;
        }

        public double Value { get; }

        public bool IsStarSized { get; }
    }

    public class ColumnLayoutAssignedEventArgs : EventArgs
    {
        public ColumnLayoutAssignedEventArgs(ColumnLayout columnLayout, int level, Type dataType)
        {
            this.ColumnLayout = columnLayout;
            this.Level = level;
            this.DataType = dataType;
        }

        public ColumnLayout ColumnLayout { get; }

        public int Level { get; }

        public Type DataType { get; }
    }

    public class CellControl : ContentControl
    {
    }

    public class SelectedRowsCollection : CollectionBase<Row>
    {
    }

    public class SelectionCollectionChangedEventArgs<T> : EventArgs
    {
    }
}
