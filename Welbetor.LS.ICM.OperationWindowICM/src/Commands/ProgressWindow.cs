/*
 * Shows a fixed-size modal dialog with two text lines, a progress bar from 0 to 1 and a Cancel
 * button. MakeICECommandModel writes its internal controls and reads its cancellation token. Every
 * close attempt, whether from the Cancel button, Esc or the title bar, is turned into a
 * cancellation request and refused. The window closes only after Exit marks it as exiting.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICEXUtil = Welbetor.LS.ICM.Model.Models.Report.ICEFormat.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    internal class ProgressWindow : Window
    {
        private const double WIDTH_TEXT = 500.0;
        private const double HEIGHT_PROGRESSBAR = 12.0;
        private const double MARGIN_TEXT = 4.0;
        private const double MARGIN_GRID = 24.0;
        private const double PADDING_BTN = 25.0;

        private const string TEXT_CANCEL = "_Cancel";
        private const string TEXT_TITLE = "Export to ICE Format";

        /// <summary>
        /// Its token is handed to the export; Cancel is called from the Closing handler.
        /// </summary>
        internal CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        internal TextBlock messageText;
        internal TextBlock detailText;
        internal ProgressBar progressBar;
        internal Button cancelBtn;
        /// <summary>
        /// Set by Exit; until then the Closing handler blocks every close.
        /// </summary>
        private bool exiting;

        internal ProgressWindow()
        {
            // The outer grid stacks two auto-height rows: the white body frame, then the bottom
            // button bar.
            var window = new Grid
            {
                Margin = new Thickness(0.0)
            };
            window.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            window.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            var body = new Grid
            {
                Margin = new Thickness(MARGIN_GRID)
            };
            body.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            body.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            // Fixed-height spacer row between the detail text and the progress bar.
            body.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(MARGIN_GRID)
            });
            body.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            messageText = this.CreateTextBlock(WIDTH_TEXT, body, 0);
            detailText = this.CreateTextBlock(WIDTH_TEXT, body, 1);
            progressBar = this.CreateProgressBar(body, 3);

            // The star column takes the spare width, pushing the button in the auto column to the
            // right edge.
            var tool = new Grid
            {
                Margin = new Thickness(MARGIN_GRID, HEIGHT_PROGRESSBAR, MARGIN_GRID, HEIGHT_PROGRESSBAR)
            };
            tool.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            tool.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            cancelBtn = this.CreateButton(TEXT_CANCEL, tool, 1);
            // With IsCancel, clicking or pressing Esc tries to close the dialog, which the Closing
            // handler turns into cancellation.
            cancelBtn.IsCancel = true;

            var bottom = new Border
            {
                Child = tool,
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                BorderBrush = SystemColors.ControlLightBrush
            };

            this.CreateFrame(body, Brushes.White, window, 0);
            this.CreateFrame(bottom, SystemColors.ControlBrush, window, 1);

            this.Content = window;
            this.Title = TEXT_TITLE;
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.ResizeMode = ResizeMode.NoResize;
            this.Background = SystemColors.WindowBrush;

            // Refusing the close keeps the window up while the export winds down. Disabling the
            // button stops repeated requests, and the worker's completion callback later calls
            // Exit.
            this.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e) {
                if (exiting == true)
                    return;
                e.Cancel = true;
                this.cancelBtn.IsEnabled = false;
                this.cancellationTokenSource.Cancel();
            };
        }

        internal void Exit()
        {
            this.exiting = true;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return;
            // exiting must be set first so Closing lets it through.
            DialogResult = false;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native window handle exists from this point, so dialog styling applied here
            // takes effect.
            base.OnSourceInitialized(e);

            ICEXUtil.SetDialogStyle(this);
        }

        private TextBlock CreateTextBlock(double width, Grid grid, int row)
        {
            TextBlock control = new TextBlock
            {
                Width = width,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0.0, 0.0, 0.0, MARGIN_TEXT)
            };
            Grid.SetRow(control, row);

            grid.Children.Add(control);

            return control;
        }

        private ProgressBar CreateProgressBar(Grid grid, int row)
        {
            ProgressBar control = new ProgressBar
            {
                Height = HEIGHT_PROGRESSBAR,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0.0),
                Minimum = 0.0,
                Maximum = 1.0
            };
            Grid.SetRow(control, row);

            grid.Children.Add(control);

            return control;
        }

        private Button CreateButton(string caption, Grid grid, int col)
        {
            Button control = new Button
            {
                Content = caption,
                Padding = new Thickness(PADDING_BTN, 5.0, PADDING_BTN, 5.0)
            };
            Grid.SetColumn(control, col);

            grid.Children.Add(control);

            return control;
        }

        /// <summary>
        /// Wraps an element in a Frame with the given background and places it in a row of the
        /// outer grid.
        /// </summary>
        private Frame CreateFrame(FrameworkElement element, Brush bg, Grid grid, int row)
        {
            Frame control = new Frame
            {
                Content = element,
                Background = bg
            };
            Grid.SetRow(control, row);

            grid.Children.Add(control);

            return control;
        }
    }
}
