using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Holds the display settings of one image. Gamma starts at 1.
    /// </summary>
    public class ScreenImageParameter
    {
        public double MinContrast { get; set; }
        public double MaxContrast { get; set; }
        public Color Color { get; set; }
        private double gamma = 1;
        public double Gamma { get { return gamma; } set { gamma = value; } }
        private int mode;
        public int Mode { get { return mode; } set { mode = value; } }

        /// <summary>
        /// This is a shallow copy, but every member is a value type, so the copy is independent of
        /// the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// The colour modes ScreenImageParameter.Mode takes: the channel colour alone, the pseudo-colour
    /// ramp, or the channel colour running to white.
    /// </summary>
    public static class ColorScreenMode
    {
        public const int Single = 0;
        public const int Monochrome = 1;
        public const int Highlight = 2;
    }
}
