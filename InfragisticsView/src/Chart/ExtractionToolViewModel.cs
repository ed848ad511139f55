using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// The extraction tool of a thumbnail chart: the range of the chart's X and Y values of the
    /// cells taken for sampling (null: no limit). The cell sampling protocol keeps it.
    /// </summary>
    public class ExtractionToolViewModel : ViewModelBase
    {
        private double? minX;
        private double? maxX;
        private double? minY;
        private double? maxY;

        public double? MinX
        {
            get { return minX; }
            set { Set(ref minX, value); }
        }

        public double? MaxX
        {
            get { return maxX; }
            set { Set(ref maxX, value); }
        }

        public double? MinY
        {
            get { return minY; }
            set { Set(ref minY, value); }
        }

        public double? MaxY
        {
            get { return maxY; }
            set { Set(ref maxY, value); }
        }

        /// <summary> The range as the protocol keeps it </summary>
        public ExtractionParameter GetExtractionParameter()
        {
            return new ExtractionParameter { MinX = MinX, MaxX = MaxX, MinY = MinY, MaxY = MaxY };
        }

        /// <summary> Takes the range a protocol kept </summary>
        public void SetExtractionParameter(ExtractionParameter parameter)
        {
            MinX = parameter.MinX;
            MaxX = parameter.MaxX;
            MinY = parameter.MinY;
            MaxY = parameter.MaxY;
        }
    }
}
