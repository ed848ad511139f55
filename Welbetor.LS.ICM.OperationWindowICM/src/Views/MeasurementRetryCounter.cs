using System;
using System.Windows;
using System.Windows.Threading;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// The countdown before a failed measurement is retried: a message dialog that counts the
    /// seconds down and closes itself at zero; Cancel stops the retry.
    /// </summary>
    public class MeasurementRetryCounter
    {
        /// <summary>Seconds counted down before the retry.</summary>
        public int TimeSetting_sec { get; set; }

        /// <summary>
        /// Shows the countdown modally, then calls callback(isCompleted, isAborted, exception):
        /// completed when the count reached zero, aborted when the user closed the dialog first.
        /// </summary>
        public void ShowDialog(Action<bool, bool, Exception> callback)
        {
            int remaining = this.TimeSetting_sec;
            bool isCompleted = false;
            var dialog = new CVMessageDialog
            {
                Owner = Application.Current.MainWindow,
                Title = "Measurement Retry",
                Message = "The measurement stopped. It starts again when the count reaches zero.",
                Action = remaining + " s",
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (sender, e) =>
            {
                remaining--;
                dialog.Action = remaining + " s";
                if (remaining <= 0)
                {
                    isCompleted = true;
                    dialog.Close();
                }
            };
            dialog.ClosedCallbackDelegate = (sender, button) => timer.Stop();
            try
            {
                timer.Start();
                dialog.ShowDialog();
                callback(isCompleted, !isCompleted, null);
            }
            catch (Exception ex)
            {
                timer.Stop();
                callback(false, true, ex);
            }
        }
    }
}
