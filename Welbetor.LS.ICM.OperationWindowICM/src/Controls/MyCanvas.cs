/*
 * Canvas base for rubber-band selection: a translucent aqua rectangle is added as a child and is
 * shown, sized and hidden as the left button goes down, the mouse moves and the button is
 * released. The handlers are virtual and wired in the constructor, so subclasses override them and
 * call these base versions to keep the rectangle and the normalized corner points up to date.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class MyCanvas : Canvas
    {
        /// <summary>
        /// Hold the drag corners reordered so the start is the top-left; they are backing fields
        /// because they are passed by ref and filled in place.
        /// </summary>
        private Point newStartPoint = new Point { X = 0, Y = 0 };
        private Point newEndPoint = new Point { X = 0, Y = 0 };

        public Rectangle DragRectangle { get; set; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }

        public Point NewStartPoint { get => newStartPoint; set => newStartPoint = value; }
        public Point NewEndPoint { get => newEndPoint; set => newEndPoint = value; }

        public bool HasMouseLeftButtonDown { get; set; }
        public bool HasMouseRightButtonDown { get; set; }

        public MyCanvas()
        {
            this.DragRectangle = new Rectangle();
            this.DragRectangle.Opacity = 0.1;
            this.DragRectangle.Visibility = Visibility.Collapsed;
            this.DragRectangle.Fill = Brushes.Aqua;
            this.Children.Add(this.DragRectangle);

            this.MouseLeftButtonDown += this.Canvas_MouseLeftButtonDown;
            this.MouseMove += this.Canvas_MouseMove;
            this.MouseLeftButtonUp += this.Canvas_MouseLeftButtonUp;
        }

        public virtual void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.StartPoint = Mouse.GetPosition(sender as Canvas);
            // The rectangle is reset to zero size so a size left from an earlier drag is not
            // shown.
            this.DragRectangle.Width = 0;
            this.DragRectangle.Height = 0;
            DragRectangle.Visibility = Visibility.Visible;
        }

        public virtual void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DragRectangle.Visibility = Visibility.Collapsed;
        }

        public virtual void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Runs on every move whether or not a button is held; callers that only want drag
            // behavior check HasMouseLeftButtonDown first.
            this.EndPoint = Mouse.GetPosition(sender as Canvas);

            this.newStartPoint = new Point { X = 0, Y = 0 };
            this.newEndPoint = new Point { X = 0, Y = 0 };

            // A drag from (100,50) to (40,80) gives NewStartPoint (40,50) and NewEndPoint
            // (100,80), so the rectangle is 60 wide and 30 high whichever way the user drags.
            this.ExchangePointDuringMouseDragged(ref newStartPoint, ref newEndPoint, this.StartPoint, this.EndPoint);

            this.DragRectangle.Width = Math.Abs(NewStartPoint.X - NewEndPoint.X);
            this.DragRectangle.Height = Math.Abs(NewStartPoint.Y - NewEndPoint.Y);
        }

        private void ExchangePointDuringMouseDragged(ref Point newStartPoint, ref Point newEndPoint, Point oldStartPoint, Point oldEndPoint)
        {
            if (this.StartPoint.X < this.EndPoint.X)
            {
                newStartPoint.X = this.StartPoint.X;
                newEndPoint.X = this.EndPoint.X;
            }
            else
            {
                newStartPoint.X = this.EndPoint.X;
                newEndPoint.X = this.StartPoint.X;
            }
            if (this.StartPoint.Y < this.EndPoint.Y)
            {
                newStartPoint.Y = this.StartPoint.Y;
                newEndPoint.Y = this.EndPoint.Y;
            }
            else
            {
                newStartPoint.Y = this.EndPoint.Y;
                newEndPoint.Y = this.StartPoint.Y;
            }

            // The rectangle is anchored at the top-left corner, since a Rectangle cannot have a
            // negative width or height.
            Canvas.SetLeft(this.DragRectangle, newStartPoint.X);
            Canvas.SetTop(this.DragRectangle, newStartPoint.Y);
        }

        /// <summary>
        /// Does nothing here; derived canvases can override it to clear their content.
        /// </summary>
        public virtual void ClearCanvas()
        { 
        }
    }
}
