using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// The dialog shown while the water supply is prepared: it runs the preparation in the
    /// background, then lets DisplayUpdateEvent set the message and enable OK; OK runs
    /// CompleteEvent and closes. The dialog cannot be closed before OK.
    /// </summary>
    public partial class WaterSupplyMessageDialog : Window
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(WaterSupplyMessageDialog));

        public static readonly DependencyProperty IsButtonEnabledProperty =
            DependencyProperty.Register(nameof(IsButtonEnabled), typeof(bool), typeof(WaterSupplyMessageDialog));

        private bool isCompleted;

        public WaterSupplyMessageDialog()
        {
            this.InitializeComponent();
            this.Owner = Application.Current?.MainWindow;
        }

        /// <summary> The message shown </summary>
        public string Message
        {
            get { return (string)this.GetValue(MessageProperty); }
            set { this.SetValue(MessageProperty, value); }
        }

        /// <summary> OK may be pressed </summary>
        public bool IsButtonEnabled
        {
            get { return (bool)this.GetValue(IsButtonEnabledProperty); }
            set { this.SetValue(IsButtonEnabledProperty, value); }
        }

        /// <summary> Called on the UI thread once the preparation has ended </summary>
        public Action<WaterSupplyMessageDialog> DisplayUpdateEvent { get; set; }

        /// <summary> Called when OK is pressed, before the dialog closes </summary>
        public Action CompleteEvent { get; set; }

        /// <summary>
        /// Shows the dialog and runs preTask in the background meanwhile.
        /// </summary>
        public bool? ShowDialog(Action preTask)
        {
            this.Loaded += async (sender, e) =>
            {
                await Task.Run(preTask);
                this.DisplayUpdateEvent?.Invoke(this);
            };
            return this.ShowDialog();
        }

        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            this.CompleteEvent?.Invoke();
            this.isCompleted = true;
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !this.isCompleted;
        }
    }
}
