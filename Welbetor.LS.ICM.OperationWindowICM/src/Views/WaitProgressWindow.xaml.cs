using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// A progress dialog: it runs a task in the background and closes when the task ends. With
    /// cancel allowed its Cancel button raises CanceldClick (the caller stops the task); the
    /// dialog itself cannot be closed before the task ends.
    /// </summary>
    public partial class WaitProgressWindow : Window
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(WaitProgressWindow));

        public static readonly DependencyProperty SubMessageProperty =
            DependencyProperty.Register(nameof(SubMessage), typeof(string), typeof(WaitProgressWindow));

        public static readonly DependencyProperty PercentageProperty =
            DependencyProperty.Register(nameof(Percentage), typeof(int), typeof(WaitProgressWindow));

        private bool isCompleted;

        public WaitProgressWindow(bool canCancel)
        {
            this.InitializeComponent();
            this.cancelButton.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary> Cancel was pressed </summary>
        public event Action<WaitProgressWindow> CanceldClick = window => { };

        /// <summary> The message shown </summary>
        public string Message
        {
            get { return (string)this.GetValue(MessageProperty); }
            set { this.SetValue(MessageProperty, value); }
        }

        /// <summary> The text beside the progress (for example the percentage) </summary>
        public string SubMessage
        {
            get { return (string)this.GetValue(SubMessageProperty); }
            set { this.SetValue(SubMessageProperty, value); }
        }

        /// <summary> The progress [%] </summary>
        public int Percentage
        {
            get { return (int)this.GetValue(PercentageProperty); }
            set { this.SetValue(PercentageProperty, value); }
        }

        /// <summary> The content is scaled to the window's size </summary>
        public bool ViewBoxMode
        {
            get { return this.viewbox.Stretch != Stretch.None; }
            set { this.viewbox.Stretch = value ? Stretch.Uniform : Stretch.None; }
        }

        /// <summary>
        /// Shows the dialog and runs task in the background meanwhile; the dialog closes when the
        /// task ends.
        /// </summary>
        public bool? ShowDialog(Action task)
        {
            this.Loaded += async (sender, e) =>
            {
                try
                {
                    await Task.Run(task);
                }
                finally
                {
                    this.isCompleted = true;
                    this.Close();
                }
            };
            return this.ShowDialog();
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            this.CanceldClick(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !this.isCompleted;
        }
    }
}
