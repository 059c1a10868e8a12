// Stand-in for the ALGLIB routines that MinLMCore calls: a bounded Levenberg-Marquardt least-squares
// solver and Pearson's correlation. Own code, written from MinLMCore's calls.
using System;

public class alglib
{
    public delegate void ndimensional_fvec(double[] arg, double[] fi, object obj);
    public delegate void ndimensional_jac(double[] arg, double[] fi, double[,] jac, object obj);

    public class minlmstate
    {
        internal int m;
        internal double[] x;
        internal double diffstep;
        internal double[] bndl, bndu;
        internal double epsg, epsf, epsx;
        internal int maxits;
        internal minlmreport rep = new minlmreport();
    }

    public class minlmreport
    {
        public int iterationscount;
        // 1 relative change of the sum of squares <= epsf, 2 step <= epsx, 4 gradient <= epsg,
        // 5 maxits reached, 7 no further decrease possible.
        public int terminationtype;
    }

    public static void minlmcreatev(int m, double[] x, double diffstep, out minlmstate state)
    {
        state = new minlmstate { m = m, x = (double[])x.Clone(), diffstep = diffstep };
        minlmsetbc(state, null, null);
    }

    public static void minlmcreatevj(int m, double[] x, out minlmstate state)
    {
        minlmcreatev(m, x, 0, out state);
    }

    public static void minlmsetbc(minlmstate state, double[] bndl, double[] bndu)
    {
        int n = state.x.Length;
        state.bndl = new double[n];
        state.bndu = new double[n];
        for (int i = 0; i < n; i++)
        {
            state.bndl[i] = bndl != null ? bndl[i] : double.NegativeInfinity;
            state.bndu[i] = bndu != null ? bndu[i] : double.PositiveInfinity;
        }
    }

    public static void minlmsetcond(minlmstate state, double epsg, double epsf, double epsx, int maxits)
    {
        state.epsg = epsg;
        state.epsf = epsf;
        state.epsx = epsg == 0 && epsf == 0 && epsx == 0 && maxits == 0 ? 1e-9 : epsx;
        state.maxits = maxits;
    }

    public static void minlmoptimize(minlmstate state, ndimensional_fvec fvec)
    {
        minlmoptimize(state, fvec, null);
    }

    public static void minlmoptimize(minlmstate state, ndimensional_fvec fvec, ndimensional_jac jac)
    {
        if (jac == null && state.diffstep == 0)
            throw new InvalidOperationException("a state from minlmcreatevj needs a Jacobian");
        int n = state.x.Length, m = state.m;
        double[] x = Project(state, state.x);
        double[] f = new double[m], fn = new double[m];
        double[,] j = new double[m, n];
        // Every fvec and jac call gets null for its obj argument. This stub's minlmoptimize takes
        // no obj, while ALGLIB's overloads accept one and hand it to the callbacks.
        fvec(x, f, null);
        double sum = SumOfSquares(f), lambda = 1e-3;
        minlmreport rep = state.rep = new minlmreport();
        while (true)
        {
            if (jac != null)
                jac(x, f, j, null);
            else
                NumericJacobian(state, fvec, x, j);

            // Gradient of the sum of squares / 2 and the Gauss-Newton matrix, over the variables
            // that are free to move: a variable on a bound whose gradient points outwards is held.
            double[] g = new double[n];
            double[,] a = new double[n, n];
            bool[] free = new bool[n];
            double gnorm = 0;
            for (int p = 0; p < n; p++)
            {
                for (int i = 0; i < m; i++)
                    g[p] += j[i, p] * f[i];
                free[p] = !(x[p] <= state.bndl[p] && g[p] > 0 || x[p] >= state.bndu[p] && g[p] < 0);
                if (!free[p])
                    g[p] = 0;
                gnorm += g[p] * g[p];
                for (int q = 0; q < n; q++)
                    for (int i = 0; i < m; i++)
                        a[p, q] += j[i, p] * j[i, q];
            }
            if (state.epsg > 0 && Math.Sqrt(gnorm) <= state.epsg)
            {
                rep.terminationtype = 4;
                break;
            }

            // Damped steps until the sum of squares goes down.
            double[] xn;
            double sumn, step;
            while (true)
            {
                double[] d = Solve(a, g, free, lambda);
                xn = new double[n];
                for (int p = 0; p < n; p++)
                    xn[p] = x[p] - d[p];
                xn = Project(state, xn);
                fvec(xn, fn, null);
                sumn = SumOfSquares(fn);
                step = 0;
                for (int p = 0; p < n; p++)
                    step += (xn[p] - x[p]) * (xn[p] - x[p]);
                step = Math.Sqrt(step);
                if (sumn < sum || step == 0 || lambda > 1e20)
                    break;
                lambda *= 10;
            }
            if (!(sumn < sum))
            {
                rep.terminationtype = state.epsx > 0 && step <= state.epsx ? 2 : 7;
                break;
            }
            rep.iterationscount++;
            lambda = Math.Max(lambda / 10, 1e-12);
            double change = sum - sumn;
            x = xn;
            Array.Copy(fn, f, m);
            sum = sumn;
            if (state.epsf > 0 && change <= state.epsf * Math.Max(sum + change, 1))
                rep.terminationtype = 1;
            else if (state.epsx > 0 && step <= state.epsx)
                rep.terminationtype = 2;
            else if (state.maxits > 0 && rep.iterationscount >= state.maxits)
                rep.terminationtype = 5;
            if (rep.terminationtype != 0)
                break;
        }
        state.x = x;
    }

    public static void minlmresults(minlmstate state, out double[] x, out minlmreport rep)
    {
        x = (double[])state.x.Clone();
        rep = state.rep;
    }

    public static double pearsoncorrelation(double[] x, double[] y, int n)
    {
        double mx = 0, my = 0, sxy = 0, sxx = 0, syy = 0;
        for (int i = 0; i < n; i++)
        {
            mx += x[i] / n;
            my += y[i] / n;
        }
        for (int i = 0; i < n; i++)
        {
            sxy += (x[i] - mx) * (y[i] - my);
            sxx += (x[i] - mx) * (x[i] - mx);
            syy += (y[i] - my) * (y[i] - my);
        }
        return sxx == 0 || syy == 0 ? 0 : sxy / Math.Sqrt(sxx * syy);
    }

    static double[] Project(minlmstate state, double[] x)
    {
        double[] r = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
            r[i] = Math.Min(Math.Max(x[i], state.bndl[i]), state.bndu[i]);
        return r;
    }

    static double SumOfSquares(double[] f)
    {
        double s = 0;
        foreach (double v in f)
            s += v * v;
        return s;
    }

    // Central differences with step diffstep, one-sided where a bound is nearer than the step.
    static void NumericJacobian(minlmstate state, ndimensional_fvec fvec, double[] x, double[,] j)
    {
        int n = x.Length, m = state.m;
        double[] fp = new double[m], fm = new double[m];
        for (int p = 0; p < n; p++)
        {
            double[] xp = (double[])x.Clone(), xm = (double[])x.Clone();
            xp[p] = Math.Min(x[p] + state.diffstep, state.bndu[p]);
            xm[p] = Math.Max(x[p] - state.diffstep, state.bndl[p]);
            fvec(xp, fp, null);
            fvec(xm, fm, null);
            for (int i = 0; i < m; i++)
                j[i, p] = xp[p] > xm[p] ? (fp[i] - fm[i]) / (xp[p] - xm[p]) : 0;
        }
    }

    // Solves (A + lambda * diag(A)) d = g over the free variables (Gaussian elimination with
    // partial pivoting); held variables get d = 0.
    static double[] Solve(double[,] a, double[] g, bool[] free, double lambda)
    {
        int n = g.Length;
        double[,] b = new double[n, n + 1];
        for (int p = 0; p < n; p++)
        {
            for (int q = 0; q < n; q++)
                b[p, q] = free[p] && free[q] ? a[p, q] : 0;
            b[p, p] = free[p] ? a[p, p] + lambda * (a[p, p] > 0 ? a[p, p] : 1) : 1;
            b[p, n] = g[p];
        }
        for (int c = 0; c < n; c++)
        {
            int piv = c;
            for (int r = c + 1; r < n; r++)
                if (Math.Abs(b[r, c]) > Math.Abs(b[piv, c]))
                    piv = r;
            for (int q = 0; q <= n; q++)
            {
                double t = b[c, q]; b[c, q] = b[piv, q]; b[piv, q] = t;
            }
            for (int r = c + 1; r < n; r++)
            {
                double k = b[r, c] / b[c, c];
                for (int q = c; q <= n; q++)
                    b[r, q] -= k * b[c, q];
            }
        }
        double[] d = new double[n];
        for (int p = n - 1; p >= 0; p--)
        {
            double s = b[p, n];
            for (int q = p + 1; q < n; q++)
                s -= b[p, q] * d[q];
            d[p] = s / b[p, p];
        }
        return d;
    }
}
