/*
 * Code-behind for a well plate control that lets the user paint a selection over wells by dragging
 * on DragCanvas. A left press selects and a right press deselects; both send a zero-size rectangle
 * at the press point to the view model. Mouse moves then send the normalized rectangle from that
 * point to the pointer, and the button-up handlers clear the drag state. Two boolean fields and
 * the start and end points carry this state between handlers. When dragging is off, a left click
 * on a well runs that well's command instead. Hovering also marks index cells whose row or column
 * span contains the pointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class WellPlateControl
    {
        /// <summary>
        /// Records which button started the current drag; both press handlers clear both flags and
        /// then set at most one, so left and right are never true together.
        /// </summary>
        private bool hasMouseLeftButtonDown = false;
        private bool hasMouseRightButtonDown = false;
        /// <summary>
        /// Press position in DragCanvas coordinates, the fixed corner of the drag rectangle.
        /// </summary>
        private Point startPoint;                           //开始Point
        private Point endPoint;                             //结束Point
        /// <summary>
        /// Corner points ordered per axis by ExchangePointDuringMouseDragged, so the start holds
        /// the smaller X and Y and the end holds the larger.
        /// </summary>
        private Point newStartPoint;                        //实际開始Point
        private Point newEndPoint;                          //実際終了Point
        public WellPlateControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Returns null when the DataContext is not a WellPlateViewModel, because it uses "as".
        /// </summary>
        public WellPlateViewModel WellPlateViewModel => DataContext as WellPlateViewModel;
        //自定义属性
        public static readonly DependencyProperty WellNumberProperty =
            DependencyProperty.Register(@"WellNumber"
                , typeof(int)
                , typeof(WellPlateControl)
                , new PropertyMetadata(OnWellNumberChanged));
        public int WellNumber
        {
            get => (int)GetValue(WellNumberProperty);
            set => SetValue(WellNumberProperty, value);
        }
        private static void OnWellNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var wellPlateControl = (WellPlateControl)d;
        }
        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register(@"MeasurementContextViewModel"
                , typeof(MeasurementContextViewModel)
                , typeof(WellPlateControl)
                , new PropertyMetadata(OnMeasurementContextViewModelsChanged));
        /// <summary>
        /// Static property-changed callback that forwards to the instance method on the control
        /// whose property changed.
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
            get => (MeasurementContextViewModel)GetValue(MeasurementContextViewModelProperty);
            set => SetValue(MeasurementContextViewModelProperty, value);
        }
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Clears drag state when a flag is still set but that button is already up, as happens
            // when the release never reached the button-up handlers.
            if (((hasMouseLeftButtonDown && Mouse.LeftButton == MouseButtonState.Released) || (hasMouseRightButtonDown && Mouse.RightButton == MouseButtonState.Released)))
            {
                ReleaseMouseButton();
            }
            // Passes the well button collection to any subscribers; the null-conditional call
            // skips this when nobody is listening.
            ActionDragCanvasMouseMove?.Invoke(WellPlateViewModel.WellBtnViewModels);
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Refreshes the view model's command states when the pointer leaves, as it does after
            // a drag ends.
            WellPlateViewModel?.RaiseCanExecute();
            ActionDragCanvasMouseMove?.Invoke(WellPlateViewModel.WellBtnViewModels);
        }

        /// <summary>
        /// 编辑画面のWellを選択するActionDelegate
        /// </summary>
        public event Action<System.Collections.ObjectModel.ObservableCollection<WellBtnViewModel>> ActionDragCanvasMouseMove;

        /// <summary>
        /// 左键按下相应事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DragCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;
            // Starts a selection only in drag mode; otherwise the flags stay false and later mouse
            // moves do nothing.
            if (WellPlateViewModel.CanDragg)
            {
                //获取点击坐标
                startPoint = Mouse.GetPosition(DragCanvas);

                //设置拖拽选择长方形
                Rect rect = new Rect(startPoint.X, startPoint.Y, 0, 0);
                // The zero-size rectangle at the press point selects whatever lies under the
                // pointer at once, before any movement.
                WellPlateViewModel.SelectWells(rect);
                hasMouseLeftButtonDown = true;
            }
            ActionDragCanvasMouseMove?.Invoke(WellPlateViewModel.WellBtnViewModels);
        }

        /// <summary>
        /// 右键按下相应事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DragCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;
            if (WellPlateViewModel.CanDragg)
            {
                //获取点击坐标
                startPoint = Mouse.GetPosition(DragCanvas);

                //设置拖拽选择长方形
                Rect rect = new Rect(startPoint.X, startPoint.Y, 0, 0);
                // Same as the left-button press, but it deselects the wells, so a right drag
                // removes them from the selection.
                WellPlateViewModel.NonSelectWells(rect);
                hasMouseRightButtonDown = true;
            }
            ActionDragCanvasMouseMove?.Invoke(WellPlateViewModel.WellBtnViewModels);
        }

        private void DragCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Acts only while a press in drag mode has set a flag; moves without a pressed button
            // are ignored.
            if (hasMouseLeftButtonDown || hasMouseRightButtonDown)
            {
                if (WellPlateViewModel.CanDragg)
                {
                    ////获取点击坐标
                    endPoint = Mouse.GetPosition(DragCanvas);

                    //计算实际開始Point及実際終了Point
                    ExchangePointDuringMouseDragged(ref newStartPoint, ref newEndPoint, startPoint, endPoint);

                    //拡大选択矩形
                    double x;
                    double y;
                    double w;
                    double h;
                    // After the exchange the start is never greater than the end, so the else
                    // branch is reached only when they are equal, giving a width of 0. Example:
                    // start (50,40), end (20,70) becomes newStart (20,40) and newEnd (50,70),
                    // giving x=20, w=30, y=40, h=30.
                    if (newStartPoint.X < newEndPoint.X)
                    {
                        x = newStartPoint.X;
                        w = newEndPoint.X - newStartPoint.X;
                    }
                    else
                    {
                        x = newEndPoint.X;
                        w = newStartPoint.X - newEndPoint.X;
                    }
                    if (newStartPoint.Y < newEndPoint.Y)
                    {
                        y = newStartPoint.Y;
                        h = newEndPoint.Y - newStartPoint.Y;
                    }
                    else
                    {
                        y = newEndPoint.Y;
                        h = newStartPoint.Y - newEndPoint.Y;
                    }
                    Rect rect = new Rect(x, y, w, h);
                    // Writes the rectangle and all four points to the console on every move, as a
                    // trace of the drag.
                    Console.WriteLine(@"w" + w.ToString(@"F1") + @"   h" + h.ToString(@"F1") + @"   x" + x.ToString(@"F1") + @"   y" + y.ToString(@"F1")
                        + @"   start(" + startPoint.X.ToString(@"F1") + @"," + startPoint.Y.ToString(@"F1") + @")         end(" + endPoint.X.ToString(@"F1") + @"," + endPoint.Y.ToString(@"F1") + @")         NewStart(" + newStartPoint.X.ToString(@"F1") + @"," + newStartPoint.Y.ToString(@"F1") + @")         NewEnd(" + newEndPoint.X.ToString(@"F1") + @"," + newEndPoint.Y.ToString(@"F1"));

                    // The rectangle is rebuilt from the fixed start point on every move, so the
                    // selection follows the pointer; left adds wells and right removes them.
                    if (hasMouseLeftButtonDown) WellPlateViewModel.SelectWells(rect);
                    if (hasMouseRightButtonDown) WellPlateViewModel.NonSelectWells(rect);
                }
            }
        }

        private void DragCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMouseButton();
        }

        private void DragCanvas_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMouseButton();
        }

        /// <summary>
        /// Clears both flags in every case, but releases mouse capture and refreshes command states
        /// only when dragging is enabled.
        /// </summary>
        private void ReleaseMouseButton()
        {
            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;
            if (WellPlateViewModel.CanDragg)
            {
                //设置自由
                Mouse.Capture(null);
                WellPlateViewModel.RaiseCanExecute();
            }
        }
        /// <summary>
        /// Writes through the ref parameters, which the caller passes as the newStartPoint and
        /// newEndPoint fields, so each axis is sorted into smaller and larger independently. On a
        /// tie the values are equal, so swapping them changes nothing.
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

        private void well_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only the left button runs a well's command; other buttons return at once.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) { return; }
            if ((sender as FrameworkElement)?.DataContext is WellBtnViewModel)
            {
                var wellVm = (sender as FrameworkElement)?.DataContext as WellBtnViewModel;
                // Runs the command only when dragging is off, so in drag mode a click takes part
                // in the selection and does not trigger the well.
                if (WellPlateViewModel != null && !WellPlateViewModel.CanDragg)
                {
                    if (wellVm.WellCommand != null && wellVm.WellCommand.CanExecute(wellVm.CommandParameter))
                    {
                        wellVm.WellCommand.Execute(wellVm.CommandParameter);
                        // Marks the event handled so it does not travel further after the command
                        // has run.
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Highlights an index cell when the pointer's X lies strictly inside the cell's horizontal
        /// span or its Y lies strictly inside its vertical span. This marks the whole row and
        /// column of headers crossing the pointer. Example: a cell with CanvasLeft 10 and Width 20
        /// covers X from 10 to 30, so a pointer at X=15 marks it at any Y, while X=10 exactly does
        /// not.
        /// </summary>
        private void wellborder_MouseMove_1(object sender, MouseEventArgs e)
        {
            var position = Mouse.GetPosition(CanvasMoji);

            foreach (var item in WellPlateViewModel.WellTableWellIndexViewModels)
            {
                var x1 = item.CanvasLeft;
                var y1 = item.CanvasTop;

                var x2 = item.CanvasLeft + item.Width;
                var y2 = item.CanvasTop + item.Height;

                // The X test is checked first; when it passes, the Y test is not evaluated.
                if ((x1 < position.X) && (x2 > position.X))
                {
                    item.IsMouseOver = true;
                }
                else if ((y1 < position.Y) && (y2 > position.Y))
                {
                    item.IsMouseOver = true;
                }
                else
                {
                    item.IsMouseOver = false;
                }
            }
        }

        /// <summary>
        /// Clears every hover mark when the pointer leaves, so no cell stays highlighted.
        /// </summary>
        private void wellborder_MouseLeave_1(object sender, MouseEventArgs e)
        {
            foreach (var item in WellPlateViewModel.WellTableWellIndexViewModels)
            {
                item.IsMouseOver = false;
            }
        }
    }
}
