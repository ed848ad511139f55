using System.Linq;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 最小二乗法の直線 y = slope * x + intercept
    /// </summary>
    public static class LinearRegression
    {
        /// <summary>
        /// 傾き(x がすべて同じ値なら NaN)
        /// </summary>
        public static double Slope(double[] x, double[] y)
        {
            double meanX = x.Average();
            double meanY = y.Average();
            double sxy = 0;
            double sxx = 0;
            for (int i = 0; i < x.Length; i++)
            {
                sxy += (x[i] - meanX) * (y[i] - meanY);
                sxx += (x[i] - meanX) * (x[i] - meanX);
            }
            return sxy / sxx;
        }

        /// <summary>
        /// 傾き slope の直線が平均の点を通る切片
        /// </summary>
        public static double Intercept(double[] x, double[] y, double slope)
        {
            return y.Average() - slope * x.Average();
        }
    }
}
