namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// The fitted curve of the software focus: a polynomial y = a[0] + a[1] x + a[2] x^2 + ...
    /// in the coefficients the fit gives.
    /// </summary>
    public static class NewtonMethod
    {
        /// <summary>
        /// The polynomial's value at x (Horner's scheme); a null or empty coefficient list gives 0.
        /// </summary>
        public static double Func(double[] a, double x)
        {
            double y = 0;
            if (a == null)
            {
                return y;
            }
            for (int i = a.Length - 1; i >= 0; i--)
            {
                y = y * x + a[i];
            }
            return y;
        }
    }
}
