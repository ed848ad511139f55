/*
 * Produces major ticks for a linear chart axis, optionally at a fixed spacing, by handing the work
 * to a private NumericXAxis. SetValues stores the axis range and decides whether a user interval
 * applies. Initialize writes that decision into the shared initialization parameters, runs the
 * inner axis's tick generator with them, and keeps its major values along with the visible range.
 * MajorValues returns only the ticks strictly inside that range, and MinorValues returns none.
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
    /// Tick Mark의 Interval을 user interval로 설정하기위해 넣은 클래스
    /// </summary>
    public class CustomTickmarkValues : TickmarkValues
    {
        /// <summary>
        /// Inner axis used only for its tick generator; no scale mode is set on it here.
        /// </summary>
        NumericXAxis numericXAxis = new NumericXAxis();

        bool isAutoInterval;
        public bool IsAutoInterval
        {
            get { return isAutoInterval; }
            set { isAutoInterval = value; }
        }

        double userinterval;
        public double UserInterval
        {
            get { return userinterval; }
            set { userinterval = value; }
        }

        public CustomTickmarkValues()
        {

        }

        /// <summary>
        /// For example, (0, 100, false, 25) keeps a manual interval of 25, while (0, 100, false, 0)
        /// or any call with isAutoInterval true ends as auto with UserInterval NaN.
        /// </summary>
        public void SetValues(double minX, double maxX, bool isAutoInterval, double interval)
        {
            numericXAxis.MaximumValue = maxX;
            numericXAxis.MinimumValue = minX;
            IsAutoInterval = isAutoInterval;
            UserInterval = interval;

            // Both the auto case and a zero interval in manual mode end as no user interval:
            // HasUserInterval false is sent with UserInterval NaN, leaving the inner axis to choose
            // spacing.
            if (isAutoInterval || (!isAutoInterval && interval == 0))
            {
                IsAutoInterval = true;
                UserInterval = double.NaN;
            }
        }

        protected double First;
        protected double Last;

        protected DoubleCollection Tickmarks;

        public override void Initialize(TickmarkValuesInitializationParameters initializationParameters)
        {
            base.Initialize(initializationParameters);

            // These are written after base.Initialize, so the base sees the original interval
            // settings, and before the inner generator runs, so only the generator uses the
            // overridden values. The caller's parameters object stays changed afterwards.
            initializationParameters.HasUserInterval = !IsAutoInterval;
            initializationParameters.UserInterval = UserInterval;

            this.numericXAxis.ActualTickmarkValues.Initialize(initializationParameters);

            First = initializationParameters.VisibleMinimum;
            Last = initializationParameters.VisibleMaximum;

            // The major values are copied into a new collection, so later calls into the inner
            // generator do not change Tickmarks.
            var temp = numericXAxis.ActualTickmarkValues.MajorValues();

            Tickmarks = new DoubleCollection();

            foreach (var d in temp)
            {
                Tickmarks.Add(d);
            }
        }

        public override IEnumerable<double> MajorValues()
        {
            // Needs Initialize to have filled Tickmarks. With ticks 0, 25, 50, 75, 100 and a
            // visible range of 0 to 100, this yields 25, 50 and 75, because the comparisons are
            // strict.
            return Tickmarks.Where(value => value > First && value < Last);
        }

        public override IEnumerable<double> MinorValues()
        {
            return new double[0];
        }
    }
}
