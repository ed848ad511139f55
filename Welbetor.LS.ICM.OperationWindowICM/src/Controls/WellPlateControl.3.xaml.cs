/*
 * Turns mouse drags on the plate canvas into well selection on the WellPlateViewModel taken from
 * the DataContext. A left-button drag selects the wells inside a rectangle and a right-button drag
 * deselects them. Each press starts with a zero-size rectangle and each move sends a normalised
 * rectangle built from the press point and the current point. Release, or re-entering with the
 * button already up, ends the drag through MouseUp_Process and refreshes the main commands'
 * CanExecute state. Separate handlers mark the well index labels under the pointer as hovered.
 */
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.Util;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Welbetor.LS.ICM.OperationWindowICM.Views.R104;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class WellPlateControl : UserControl
    {
        /// <summary>
        /// Record which button started the current drag. Each press clears both before setting one,
        /// so at most one is true.
        /// </summary>
        private bool hasMouseLeftButtonDown = false;
        private bool hasMouseRightButtonDown = false;
        /// <summary>
        /// Press position and latest move position, both in DragCanvas coordinates.
        /// </summary>
        private Point startPoint;
        private Point endPoint;
        /// <summary>
        /// Corners after ExchangePointDuringMouseDragged: the smaller X and Y in newStartPoint and
        /// the larger X and Y in newEndPoint.
        /// </summary>
        private Point newStartPoint;
        private Point newEndPoint;


        #region constructor
        public WellPlateControl()
        {
            InitializeComponent();
        }
        #endregion

        #region public property
        /// <summary>
        /// Read fresh on each access. It is null when the DataContext is not a WellPlateViewModel.
        /// </summary>
        public WellPlateViewModel WellPlateViewModel { get { return this.DataContext as WellPlateViewModel; } }
        #endregion

        #region public method

        public void DrawWellPlate(SampleContainer sampleContainer, EAttachmentType sampleHolderType, double imageWidth, double imageHeight, double offset)
        {

        }

        #endregion public method


        #region Dependency property

        /// <summary>
        /// Registered with no default in PropertyMetadata, so the value starts at 0.
        /// </summary>
        public static readonly DependencyProperty WellNumberProperty = DependencyProperty.Register("WellNumber",
        typeof(int), typeof(WellPlateControl), new PropertyMetadata(OnWellNumberChanged));

        public int WellNumber
        {
            get { return (int)GetValue(WellNumberProperty); }
            set { SetValue(WellNumberProperty, value); }
        }

        private static void OnWellNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WellPlateControl control = (WellPlateControl)d;
        }
        #endregion

        #region Dependency property

        public static readonly DependencyProperty MeasurementContextViewModelProperty = DependencyProperty.Register("MeasurementContextViewModel",
             typeof(MeasurementContextViewModel), typeof(WellPlateControl), new PropertyMetadata(OnMeasurementContextViewModelsChanged));

        /// <summary>
        /// The static callback casts the sender with as and forwards to the instance method.
        /// </summary>
        private static void OnMeasurementContextViewModelsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as WellPlateControl).OnMeasurementContextViewModelChanged(args);
        }

        private void OnMeasurementContextViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
           
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return (MeasurementContextViewModel)GetValue(MeasurementContextViewModelProperty);
            }
            set
            {
                SetValue(MeasurementContextViewModelProperty, value);

            }
        }
        #endregion

        /// <summary>
        /// A button released outside the control leaves its flag set. Re-entering with that button
        /// up ends the drag here. The &amp;&amp; binds tighter than ||, so each flag is checked
        /// against its own button.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.hasMouseLeftButtonDown && Mouse.LeftButton == MouseButtonState.Released
                ||
                this.hasMouseRightButtonDown && Mouse.RightButton == MouseButtonState.Released)
            {
                ReleaseMouseButton();
            }
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            this.RaiseCanExecute();
        }

        /// <summary>
        /// Both flags are cleared first. The left flag is set only when CanDragg is true, so
        /// MouseMove ignores moves otherwise. The zero-size rectangle at the press point selects
        /// the well under the cursor at once.
        /// </summary>
        private void DragCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.hasMouseLeftButtonDown = false;
            this.hasMouseRightButtonDown = false;

            if (WellPlateViewModel.CanDragg)
            {
                WellPlateViewModel.MouseDown_Process();
                startPoint = Mouse.GetPosition(DragCanvas);
                System.Windows.Rect newRect2 = new Rect(startPoint.X, startPoint.Y, 0, 0);
                WellPlateViewModel.SelectWells(newRect2);
                this.hasMouseLeftButtonDown = true;
            }
        }

        /// <summary>
        /// Mirrors the left-button press but deselects through NonSelectWells.
        /// </summary>
        private void DragCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.hasMouseLeftButtonDown = false;
            this.hasMouseRightButtonDown = false;

            if (WellPlateViewModel.CanDragg)
            {
                WellPlateViewModel.MouseDown_Process();
                startPoint = Mouse.GetPosition(DragCanvas);
                Rect newRect2 = new Rect(startPoint.X, startPoint.Y, 0, 0);
                WellPlateViewModel.NonSelectWells(newRect2);
                this.hasMouseRightButtonDown = true;
            }
        }

        /// <summary>
        /// For example, start (100,50) and end (40,80) normalise to newStart (40,50) and newEnd
        /// (100,80), giving Rect(40,50,60,30). Dragging in any direction yields a non-negative
        /// width and height.
        /// </summary>
        private void DragCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.hasMouseLeftButtonDown || this.hasMouseRightButtonDown)
            {
                if (WellPlateViewModel.CanDragg)
                {
                    this.endPoint = Mouse.GetPosition(DragCanvas);
                    ExchangePointDuringMouseDragged(ref this.newStartPoint, ref this.newEndPoint, this.startPoint, this.endPoint);

                    double numX;
                    double numY;
                    double numWidth;
                    double numHeight;


                    // After normalisation newStart is never greater than newEnd. The else branch
                    // runs only when the two are equal, giving width 0.
                    if (this.newStartPoint.X < this.newEndPoint.X)
                    {
                        numX = this.newStartPoint.X;
                        numWidth = this.newEndPoint.X - this.newStartPoint.X;
                    }
                    else
                    {
                        numX = this.newEndPoint.X;
                        numWidth = this.newStartPoint.X - this.newEndPoint.X;

                    }

                    if (this.newStartPoint.Y < this.newEndPoint.Y)
                    {
                        numY = this.newStartPoint.Y;
                        numHeight = this.newEndPoint.Y - this.newStartPoint.Y;
                    }
                    else
                    {
                        numY = this.newEndPoint.Y;
                        numHeight = this.newStartPoint.Y - this.newEndPoint.Y;
                    }

                    var newRect2 = new Rect(numX, numY, numWidth, numHeight);
                    // Writes a diagnostic line to the console on every move during a drag.
                    System.Console.WriteLine("w" + numWidth.ToString("F1") + "   h" + numHeight.ToString("F1") + "   x" + (numX).ToString("F1") + "   y" + (numY).ToString("F1") + "   start(" + startPoint.X.ToString("F1") + "," + startPoint.Y.ToString("F1") + ")         end(" + endPoint.X.ToString("F1") + "," + endPoint.Y.ToString("F1") + ")         NewStart(" + newStartPoint.X.ToString("F1") + "," + newStartPoint.Y.ToString("F1") + ")         NewEnd(" + newEndPoint.X.ToString("F1") + "," + newEndPoint.Y.ToString("F1"));
                    if (this.hasMouseLeftButtonDown)
                    {
                        WellPlateViewModel.SelectWells(newRect2);

                    }

                    if (this.hasMouseRightButtonDown)
                    {
                        WellPlateViewModel.NonSelectWells(newRect2);
                    }

                }
            }
        }

        /// <summary>
        /// Either button-up ends any drag, whichever button started it.
        /// </summary>
        private void DragCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMouseButton();
        }

        private void DragCanvas_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMouseButton();
        }

        /// <summary>
        /// Flags are cleared before the CanDragg check, so the drag stops even if dragging was
        /// disabled meanwhile. MouseUp_Process and the capture release run only when CanDragg is
        /// true.
        /// </summary>
        private void ReleaseMouseButton()
        {
            this.hasMouseLeftButtonDown = false;
            this.hasMouseRightButtonDown = false;

            if (WellPlateViewModel.CanDragg)
            {
                WellPlateViewModel.MouseUp_Process();
                Mouse.Capture(null);
                this.RaiseCanExecute();
            }
        }

        /// <summary>
        /// Asks the five main commands to re-query CanExecute, so their bound controls update after
        /// a drag ends or the pointer leaves.
        /// </summary>
        private void RaiseCanExecute()
        {
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartMapAcquision.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreAnalysisCommand.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPastAnalysisCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Sorts each axis independently. On a tie the else branch runs, which assigns the same
        /// value to both points.
        /// </summary>
        private void ExchangePointDuringMouseDragged(ref Point newStartPoint, ref Point newEndPoint, Point oldStartPoint, Point oldEndPoint)
        {

            if (oldStartPoint.X < oldEndPoint.X)
            {
                newStartPoint.X = oldStartPoint.X;
                newEndPoint.X = oldEndPoint.X;
            }
            else
            {
                newStartPoint.X = oldEndPoint.X;
                newEndPoint.X = oldStartPoint.X;
            }

            if (oldStartPoint.Y < oldEndPoint.Y)
            {
                newStartPoint.Y = oldStartPoint.Y;
                newEndPoint.Y = oldEndPoint.Y;
            }
            else
            {
                newStartPoint.Y = oldEndPoint.Y;
                newEndPoint.Y = oldStartPoint.Y;
            }
        }

        #region MouseOver

        /// <summary>
        /// A label counts as hovered when the pointer is inside its horizontal span or its vertical
        /// span, so the labels in the pointer's column and row both light up. For example, an item
        /// with CanvasLeft 10 and Width 20 is hovered for any X strictly between 10 and 30,
        /// whatever the Y. The comparisons are strict, so a pointer exactly on an edge does not
        /// count. Positions are taken relative to CanvasMoji.
        /// </summary>
        private void wellborder_MouseMove_1(object sender, MouseEventArgs e)
        {
            var oMousePos = Mouse.GetPosition(this.CanvasMoji);
            var TableWellIndexViewModels = this.WellPlateViewModel.WellTableWellIndexViewModels;
            foreach (var wellindexViewModel in TableWellIndexViewModels)
            {
                double left = wellindexViewModel.CanvasLeft;
                double top = wellindexViewModel.CanvasTop;
                double Right = wellindexViewModel.CanvasLeft + wellindexViewModel.Width;
                double Bottom = wellindexViewModel.CanvasTop + wellindexViewModel.Height;

                if (left < oMousePos.X && Right > oMousePos.X)
                {
                    wellindexViewModel.IsMouseOver = true;
                    continue;
                }
                if (top < oMousePos.Y && Bottom > oMousePos.Y)
                {
                    wellindexViewModel.IsMouseOver = true;
                    continue;
                }
                wellindexViewModel.IsMouseOver = false;
            }
        }

        /// <summary>
        /// Leaving the border clears the hover state on every label.
        /// </summary>
        private void wellborder_MouseLeave_1(object sender, MouseEventArgs e)
        {
            var TableWellIndexViewModels = this.WellPlateViewModel.WellTableWellIndexViewModels;
            foreach (var wellindexViewModel in TableWellIndexViewModels)
            {
                wellindexViewModel.IsMouseOver = false;
            }
        }


        #endregion

    }
}
