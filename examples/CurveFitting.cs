using System;

namespace Examples
{
    /// <summary>
    /// MinLMCore: fits y = a*exp(b*x) to the points given as x,y arguments (or to built-in points),
    /// with a numeric Jacobian, then prints a, b and the correlation of the data with the fit.
    /// </summary>
    internal static class CurveFitting
    {
        public static void Run(string[] args)
        {
            double[] xs = { 0, 0.5, 1, 1.5, 2, 2.5, 3 };
            double[] ys = { 2.0, 3.3, 5.4, 9.0, 14.8, 24.4, 40.1 };
            if (args.Length > 1)
            {
                xs = new double[args.Length - 1];
                ys = new double[args.Length - 1];
                for (int i = 0; i < xs.Length; i++)
                {
                    string[] p = args[i + 1].Split(',');
                    xs[i] = double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
                    ys[i] = double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            MinLMCore fit = MinLMCore.CreateV(xs.Length, new double[] { 1, 0 }, 1e-6);
            fit.SetConditions(0, 0, 1e-10, 0);
            double[] c = fit.Optimize((arg, fi, obj) =>
            {
                for (int i = 0; i < xs.Length; i++)
                    fi[i] = arg[0] * Math.Exp(arg[1] * xs[i]) - ys[i];
            });
            double[] model = new double[xs.Length];
            for (int i = 0; i < xs.Length; i++)
                model[i] = c[0] * Math.Exp(c[1] * xs[i]);
            Console.WriteLine("a = {0:G6}, b = {1:G6}, correlation = {2:G6}", c[0], c[1], MinLMCore.Correlation(ys, model, xs.Length));
        }
    }
}
