using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The part of a well's map the lens may reach, in map UI pixels: a circle (Radius around
    /// Center, inside the map circle BaseRadius around BaseCenter), a rectangle (Rect inside
    /// BaseRect), or a circle that a rectangle narrows further (HasRectangleInfo).
    /// </summary>
    public class MapRestricted
    {
        private Rect rect;

        public MapRestricted(double baseRadius, Point baseCenter, double radius, Point center)
        {
            this.BaseRadius = baseRadius;
            this.BaseCenter = baseCenter;
            this.Radius = radius;
            this.Center = center;
        }

        public MapRestricted(Rect baseRect, Rect rect)
        {
            this.BaseRect = baseRect;
            this.Rect = rect;
        }

        public ERestrictedShape Shape { get; set; }

        public double BaseRadius { get; private set; }

        public Point BaseCenter { get; private set; }

        public double Radius { get; private set; }

        public Point Center { get; private set; }

        public Rect BaseRect { get; set; }

        /// <summary>
        /// The reachable rectangle; setting it gives the restriction rectangle information.
        /// </summary>
        public Rect Rect
        {
            get { return this.rect; }
            set
            {
                this.rect = value;
                this.HasRectangleInfo = true;
            }
        }

        public bool HasRectangleInfo { get; private set; }
    }
}
