/*
 * Provides a user control for editing a two-value range. Value holds the pair as a list, with the
 * lower bound at index 0 and the upper bound at index 1. ValueMin and ValueMax read and write
 * those two entries and keep the lower bound from passing the upper. Every dependency property
 * binds two-way by default, and its change callback raises INotifyPropertyChanged so that the
 * inner panel, whose DataContext is the control itself, stays in step. DecimalPlaces is also
 * pushed straight into the two numeric up-down controls, and IsMaxLocationTop swaps the grid rows
 * that MinGridRow and MaxGridRow expose.
 */
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Collections.Generic;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls {
    /// <summary>
    /// Interaction logic for ItemRangeEditer.xaml
    /// </summary>
    public partial class ItemRangeEditer : UserControl, INotifyPropertyChanged {
        /// <summary>
        /// The event starts with an empty handler, so it can be raised without a null check. The
        /// field attribute keeps the delegate out of serialization.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        public ItemRangeEditer() {
            InitializeComponent();
            // Only the inner panel gets the control as its data context. The UserControl's own
            // DataContext is still inherited from its parent, so bindings a host sets on these
            // properties resolve against the host's data.
            this.mainPanel.DataContext = this;
            // ValueMin and ValueMax edit the list in place, so each control gets its own {0, 1}
            // rather than the one list the metadata default shares between all controls.
            this.SetCurrentValue(ValueProperty, new List<decimal>() { 0, 1 });
        }

        #region [static dependency property]
        /// <summary>
        /// TitleMin and TitleMax are strings defaulting to "Min" and "Max". UnitMin and UnitMax
        /// default to empty strings.
        /// </summary>
        public static readonly DependencyProperty TitleMinProperty =
            DependencyProperty.Register("TitleMin", typeof(string), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata("Min", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTitleMinChanged));

        public string TitleMin {
            get { return (string)GetValue(TitleMinProperty); }
            set { SetValue(TitleMinProperty, value); }
        }

        /// <summary>
        /// WPF calls this static callback on a change, and it forwards to the instance overload of
        /// the same name. Every property below repeats this pattern.
        /// </summary>
        private static void OnTitleMinChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnTitleMinChanged(args);
        }
        private void OnTitleMinChanged(DependencyPropertyChangedEventArgs args) {
            // The == here compares the old and new values as objects by reference. If they are the
            // same object, nothing is raised; otherwise PropertyChanged refreshes the panel's
            // bindings.
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.TitleMin)));
        }


        public static readonly DependencyProperty TitleMaxProperty =
            DependencyProperty.Register("TitleMax", typeof(string), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata("Max", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTitleMaxChanged));

        public string TitleMax {
            get { return (string)GetValue(TitleMaxProperty); }
            set { SetValue(TitleMaxProperty, value); }
        }
        private static void OnTitleMaxChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnTitleMaxChanged(args);
        }
        private void OnTitleMaxChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.TitleMax)));
        }

        public static readonly DependencyProperty UnitMaxProperty =
            DependencyProperty.Register("UnitMax", typeof(string), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnUnitMaxChanged));

        public string UnitMax {
            get { return (string)GetValue(UnitMaxProperty); }
            set { SetValue(UnitMaxProperty, value); }
        }
        private static void OnUnitMaxChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnUnitMaxChanged(args);
        }
        private void OnUnitMaxChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.UnitMax)));
        }

        public static readonly DependencyProperty UnitMinProperty =
            DependencyProperty.Register("UnitMin", typeof(string), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnUnitMinChanged));

        public string UnitMin {
            get { return (string)GetValue(UnitMinProperty); }
            set { SetValue(UnitMinProperty, value); }
        }
        private static void OnUnitMinChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnUnitMinChanged(args);
        }
        private void OnUnitMinChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.UnitMin)));
        }


        /// <summary>
        /// Value must hold at least two entries, because ValueMin and ValueMax index 0 and 1
        /// directly. A null or shorter list makes those accessors fail.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(IList<decimal>), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata(new List<decimal>() { 0, 1 }, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public IList<decimal> Value {
            get { return (IList<decimal>)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {

            (obj as ItemRangeEditer).OnValueChanged(args);
        }
        private void OnValueChanged(DependencyPropertyChangedEventArgs args) {
            // A new list replaces the whole pair, so the derived ValueMin and ValueMax are
            // announced along with Value.
            if (args.NewValue == args.OldValue) { return; }
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Value)));
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ValueMin)));
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ValueMax)));
        }

        /// <summary>
        /// Raising the lower bound above the upper bound pulls the upper bound up to match. From
        /// {2, 5}, setting ValueMin = 7 first writes {7, 5}; the check then sees 7 &gt; 5 and
        /// yields {7, 7}.
        /// </summary>
        public decimal ValueMin {
            get { return ((IList<decimal>)GetValue(ValueProperty))[0]; }
            set {
                // The list is edited in place, so any holder of the same list instance sees the
                // change at once.
                var list = this.Value; list[0] = value;
                if (this.ValueMin > this.ValueMax) {
                    list[1] = list[0];
                }
                // Assigning the same list instance back does not count as a new value for the
                // dependency property, so no change callback runs. That is why the three
                // notifications below are raised by hand.
                this.Value = list;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Value)));
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ValueMin)));
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ValueMax)));
            }
        }
        /// <summary>
        /// This mirrors ValueMin: lowering the upper bound below the lower one drags the lower
        /// bound down. From {2, 5}, setting ValueMax = 1 gives {2, 1} and then {1, 1}.
        /// </summary>
        public decimal ValueMax {
            get { return ((IList<decimal>)GetValue(ValueProperty))[1]; }
            set {
                var list = this.Value; list[1] = value;
                if (this.ValueMin > this.ValueMax) {
                    list[0] = list[1];
                }
                this.Value = list;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Value)));
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ValueMax)));
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.ValueMin)));
            }
        }

        /// <summary>
        /// Tick, Small and Large are doubles defaulting to 1, 1 and 5. Their callbacks only raise
        /// PropertyChanged.
        /// </summary>
        public static readonly DependencyProperty TickProperty =
            DependencyProperty.Register("Tick", typeof(double), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTickChanged));

        public double Tick {
            get { return (double)GetValue(TickProperty); }
            set { SetValue(TickProperty, value); }
        }
        private static void OnTickChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnTickChanged(args);
        }
        private void OnTickChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Tick)));
        }

        public static readonly DependencyProperty SmallProperty =
            DependencyProperty.Register("Small", typeof(double), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSmallChanged));

        public double Small {
            get { return (double)GetValue(SmallProperty); }
            set { SetValue(SmallProperty, value); }
        }
        private static void OnSmallChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnSmallChanged(args);
        }
        private void OnSmallChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Small)));
        }

        public static readonly DependencyProperty LargeProperty =
            DependencyProperty.Register("Large", typeof(double), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata(5.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLargeChanged));

        public double Large {
            get { return (double)GetValue(LargeProperty); }
            set { SetValue(LargeProperty, value); }
        }
        private static void OnLargeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnLargeChanged(args);
        }
        private void OnLargeChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Large)));
        }

        /// <summary>
        /// Min and Max are decimals defaulting to 0 and 100. No code in this class clamps Value
        /// against them.
        /// </summary>
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register("Min", typeof(decimal), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata((decimal)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnMinChanged));

        public decimal Min {
            get { return (decimal)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }
        private static void OnMinChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnMinChanged(args);
        }
        private void OnMinChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Min)));
        }

        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(decimal), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata((decimal)100, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnMaxChanged));

        public decimal Max {
            get { return (decimal)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
        private static void OnMaxChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnMaxChanged(args);
        }
        private void OnMaxChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Max)));
        }

        public static readonly DependencyProperty DecimalPlacesProperty =
            DependencyProperty.Register("DecimalPlaces", typeof(int), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata((int)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDecimalPlacesChanged));

        public int DecimalPlaces {
            get { return (int)GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }
        private static void OnDecimalPlacesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnDecimalPlacesChanged(args);
        }
        private void OnDecimalPlacesChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.DecimalPlaces)));
            // Besides the notification, the new count is written directly into both numeric
            // up-down controls.
            numericUpDown1.DecimalPlaces = DecimalPlaces;
            numericUpDown2.DecimalPlaces = DecimalPlaces;
        }

        public static readonly DependencyProperty IsMaxLocationTopProperty =
            DependencyProperty.Register("IsMaxLocationTop", typeof(bool), typeof(ItemRangeEditer),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsMaxLocationTopChanged));

        public bool IsMaxLocationTop {
            get { return (bool)GetValue(IsMaxLocationTopProperty); }
            set { SetValue(IsMaxLocationTopProperty, value); }
        }
        private static void OnIsMaxLocationTopChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            (obj as ItemRangeEditer).OnIsMaxLocationTopChanged(args);
        }
        private void OnIsMaxLocationTopChanged(DependencyPropertyChangedEventArgs args) {
            if (args.NewValue == args.OldValue) { return; }
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.IsMaxLocationTop)));
            // When the flag is false, the minimum sits in row 0 and the maximum in row 1; true
            // swaps them to rows 1 and 0.
            MinGridRow = this.IsMaxLocationTop ? 1 : 0;
            MaxGridRow = !this.IsMaxLocationTop ? 1 : 0;
        }

        #endregion [static dependency property]

        /// <summary>
        /// The backing fields start at row 0 and row 1, which is the layout for IsMaxLocationTop's
        /// default of false. The callback only runs on a change, so it never sets this initial
        /// layout itself.
        /// </summary>
        private int minGridRow;

        /// <summary>
        /// The internal setters always notify, even when the row is unchanged.
        /// </summary>
        public int MinGridRow {
            get { return this.minGridRow; }
            internal set { this.minGridRow = value; PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.MinGridRow))); }
        }

        private int maxGridRow = 1;

        public int MaxGridRow {
            get { return this.maxGridRow; }
            internal set { this.maxGridRow = value; PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.MaxGridRow))); }
        }

        /// <summary>
        /// When an Application exists and the calling thread is a background thread, the event is
        /// queued on the application dispatcher with BeginInvoke, so the caller does not wait.
        /// Otherwise it is raised synchronously on the current thread.
        /// </summary>
        public void OnPropertyChanged(string name) {
            if (Application.Current != null && System.Threading.Thread.CurrentThread.IsBackground) {
                Action a = () => { this.PropertyChanged(this, new PropertyChangedEventArgs(name)); };
                Application.Current.Dispatcher.BeginInvoke(a);
            } else {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

    }
}
