/*
 * Turns mouse input over a grid into well selection calls on the control's view model. A left
 * press at a point starts a drag selection when CanMouseDrag is true, and otherwise makes a single
 * selection. A right press starts a drag deselection only when dragging is allowed. While a button
 * flag is set, each move builds a rectangle from the press point to the current point in
 * DragCanvas coordinates and passes it to SelectWells or NonSelectWells. Releasing the button, or
 * re-entering the grid with it already up, commits through UpdateUIElementByMouseDrag, releases
 * mouse capture and clears both flags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{

    /// <summary>
    /// WellTable.xaml 的交互逻辑
    /// </summary>
    public partial class WellTable : UserControl
    {
        #region Class members

        /// <summary>
        /// Only a button-down handler sets a flag, and only when CanMouseDrag is true. Each
        /// button-down clears both flags first, so at most one is ever true.
        /// </summary>
        private bool hasMouseLeftButtonDown;
        private bool hasMouseRightButtonDown;

        /// <summary>
        /// startPoint is the press position and endPoint the latest move position. newStartPoint
        /// and newEndPoint hold the same two points reordered so that start has the smaller
        /// coordinates.
        /// </summary>
        private Point startPoint;
        private Point endPoint;
        private Point newStartPoint;
        private Point newEndPoint;

        #endregion Class members



        /// <summary>
        /// 类的构造函数
        /// </summary>
        public WellTable()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Yields null when DataContext is not a WellTableViewModel. Every handler uses it without
        /// a check, so that context must be set before input arrives.
        /// </summary>
        private WellTableViewModel WellTableViewModel { get { return DataContext as WellTableViewModel; } }



        #region Mouse Hover

        private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            WellTableViewModel.IsOnMouseStackPanel = true;
            WellTableViewModel.IsOutMouseStackPanel = false;
        }


        private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            WellTableViewModel.IsOnMouseStackPanel = false;
            WellTableViewModel.IsOutMouseStackPanel = true;
        }

        #endregion Mouse Hover



        #region Mouse Drag

        private void WellTableGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Catches a button released while the pointer was outside the grid, where the
            // button-up handler does not run. Without this, the flags would stay set and later
            // moves would keep changing the selection.
            if ((hasMouseLeftButtonDown && Mouse.LeftButton != MouseButtonState.Pressed)
                || (hasMouseRightButtonDown && Mouse.RightButton != MouseButtonState.Pressed))
            {
                if (hasMouseLeftButtonDown && WellTableViewModel.CanMouseDrag)
                {
                    WellTableViewModel.UpdateUIElementByMouseDrag();
                }

                Mouse.Capture(null);

                hasMouseLeftButtonDown = false;
                hasMouseRightButtonDown = false;
            }
        }


        private void WellTableGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;

            startPoint = Mouse.GetPosition(DragCanvas);
            // A 0.1 by 0.1 rectangle stands in for the clicked point, so the same area-based view
            // model calls can be used for it.
            var area = new Rect(startPoint.X, startPoint.Y, 0.1, 0.1);

            if (WellTableViewModel.CanMouseDrag)
            {
                hasMouseLeftButtonDown = true;
                WellTableViewModel.SelectWells(area);
            }
            else
            {
                WellTableViewModel.SingleSelect(area);
            }
        }


        private void WellTableGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (hasMouseLeftButtonDown || hasMouseRightButtonDown)
            {
                endPoint = Mouse.GetPosition(DragCanvas);

                ExchangePointDuringMouseDragged(ref newStartPoint, ref newEndPoint, startPoint, endPoint);

                double xCoord, yCoord, width, height;

                // After the exchange, start is never larger than end on either axis, so each else
                // branch only runs on equal values, giving a width or height of zero. Example:
                // press at (50, 40) and move to (10, 90) gives start (10, 40) and end (50, 90), so
                // the rectangle is x 10, y 40, width 40, height 50.
                if (newStartPoint.X < newEndPoint.X)
                {
                    xCoord = newStartPoint.X;
                    width = newEndPoint.X - newStartPoint.X;
                }
                else
                {
                    xCoord = newEndPoint.X;
                    width = newStartPoint.X - newEndPoint.X;
                }

                if (newStartPoint.Y < newEndPoint.Y)
                {
                    yCoord = newStartPoint.Y;
                    height = newEndPoint.Y - newStartPoint.Y;
                }
                else
                {
                    yCoord = newEndPoint.Y;
                    height = newStartPoint.Y - newEndPoint.Y;
                }

                var area = new Rect(xCoord, yCoord, width, height);

                if (hasMouseLeftButtonDown)
                {
                    WellTableViewModel.SelectWells(area);
                }

                if (hasMouseRightButtonDown)
                {
                    WellTableViewModel.NonSelectWells(area);
                }
            }
        }


        private void WellTableGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The commit needs a left drag started here with dragging allowed. Capture release and
            // the flag reset happen either way.
            if (hasMouseLeftButtonDown && WellTableViewModel.CanMouseDrag)
            {
                WellTableViewModel.UpdateUIElementByMouseDrag();
            }

            Mouse.Capture(null);

            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;
        }



        private void WellTableGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;

            if (WellTableViewModel.CanMouseDrag)
            {
                hasMouseRightButtonDown = true;

                // Unlike a left press, the point is recorded only when dragging is allowed,
                // because the right button has no single-select fallback.
                startPoint = Mouse.GetPosition(DragCanvas);
                var area = new Rect(startPoint.X, startPoint.Y, 0.1, 0.1);

                WellTableViewModel.NonSelectWells(area);
            }
        }


        private void WellTableGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (hasMouseRightButtonDown && WellTableViewModel.CanMouseDrag)
            {
                WellTableViewModel.UpdateUIElementByMouseDrag();
            }

            Mouse.Capture(null);

            hasMouseLeftButtonDown = false;
            hasMouseRightButtonDown = false;
        }




        /// <summary>
        /// Stores the smaller X and the smaller Y in newStartPoint and the larger ones in
        /// newEndPoint, each axis on its own. The ref parameters shadow the fields of the same
        /// name, which the caller passes in.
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

        #endregion Mouse Drag
    
    }

}
