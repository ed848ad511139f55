/*
 * Builds major tick positions for a logarithmic chart axis by handing the work to a private
 * logarithmic NumericXAxis. Initialize passes the chart's initialization parameters to that axis's
 * tick generator, copies its major values into Tickmarks and records the visible range in First
 * and Last. MajorValues then returns only the copied ticks that lie strictly inside that range,
 * and MinorValues yields no ticks.
 */
using Infragistics.Controls.Charts;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// XamDataChart에서 shrinkwit기능 사용하는 View에서
    /// 로그 축의 Tick Mark 값을 계산하기위해 넣은 클래스
    /// </summary>
    public class CustomLogTickmarkValues : LogarithmicTickmarkValues
    {
        /// <summary>
        /// Axis built only to compute ticks, set to a logarithmic scale in the constructor; its
        /// generator is driven by the real axis's parameters in Initialize.
        /// </summary>
        NumericXAxis numericXAxis;

        public CustomLogTickmarkValues()
        {
            numericXAxis = new NumericXAxis { ScaleMode = NumericScaleMode.Logarithmic };
        }

        public void SetValues(double minX, double maxY)
        {
            // The second argument becomes the maximum even though it is named maxY.
            numericXAxis.MaximumValue = maxY;
            numericXAxis.MinimumValue = minX;
        }

        protected double First;
        protected double Last;

        protected DoubleCollection Tickmarks;

        public override void Initialize(TickmarkValuesInitializationParameters initializationParameters)
        {
            base.Initialize(initializationParameters);

            // The inner generator gets the same parameters as the base, so it computes ticks for
            // this axis's current visible range.
            this.numericXAxis.ActualTickmarkValues.Initialize(initializationParameters);

            First = initializationParameters.VisibleMinimum;
            Last = initializationParameters.VisibleMaximum;

            var temp = numericXAxis.ActualTickmarkValues.MajorValues();

            Tickmarks = new DoubleCollection();

            foreach (var d in temp)
            {
                Tickmarks.Add(d);
            }
        }

        public override IEnumerable<double> MajorValues()
        {
            // Tickmarks is null until Initialize has run, so this needs Initialize first. The
            // comparisons are strict: with copied ticks 1, 10, 100 and 1000 and a visible range of
            // 1 to 1000, only 10 and 100 are returned.
            return Tickmarks.Where(value => value > First && value < Last);
        }

        public override IEnumerable<double> MinorValues()
        {
            return new double[0];
        }
    }
}
