// Stand-in for System.Windows.Media.Media3D.Point3D (PresentationCore) for runs under Mono: only the
// members that the program's library code calls.
namespace System.Windows.Media.Media3D
{
    /// <summary>A point in 3D space.</summary>
    [Serializable]
    public struct Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
