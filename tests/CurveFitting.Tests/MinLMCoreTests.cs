/*
 * Fits the model a * exp(b * x) to 16 exact points of y = 2.5 * exp(0.8 * x) with MinLMCore, given
 * either residuals alone or residuals plus an analytic Jacobian. The tests check that the fitter
 * recovers a and b, that a box bound holds b below its true value, and that an iteration cap stops
 * it early. A last test checks Correlation against a hand-computed value.
 */
using System;
using Xunit;

public class MinLMCoreTests
{
    // y = 2.5 * exp(0.8 * x) at x = 0, 0.25, ..., 3.75
    static readonly double[] Xs = new double[16], Ys = new double[16];

    static MinLMCoreTests()
    {
        for (int i = 0; i < Xs.Length; i++)
        {
            Xs[i] = i * 0.25;
            Ys[i] = 2.5 * Math.Exp(0.8 * Xs[i]);
        }
    }

    /// <summary>
    /// fi[i] is the model minus the data for c = {a, b}; all of them are 0 at (2.5, 0.8).
    /// </summary>
    static void Residuals(double[] c, double[] fi, object obj)
    {
        for (int i = 0; i < Xs.Length; i++)
            fi[i] = c[0] * Math.Exp(c[1] * Xs[i]) - Ys[i];
    }

    /// <summary>
    /// Fills the residuals as well, then the partial derivatives exp(b x) for a and a * x * exp(b
    /// x) for b.
    /// </summary>
    static void Jacobian(double[] c, double[] fi, double[,] jac, object obj)
    {
        Residuals(c, fi, obj);
        for (int i = 0; i < Xs.Length; i++)
        {
            jac[i, 0] = Math.Exp(c[1] * Xs[i]);
            jac[i, 1] = c[0] * Xs[i] * Math.Exp(c[1] * Xs[i]);
        }
    }

    [Fact]
    public void NumericJacobianFitFindsTheParameters()
    {
        MinLMCore fit = MinLMCore.CreateV(Xs.Length, new double[] { 1, 0 }, 1e-6);
        fit.SetConditions(0, 0, 1e-10, 0);
        double[] c = fit.Optimize(Residuals);
        Assert.Equal(2.5, c[0], 6);
        Assert.Equal(0.8, c[1], 6);
    }

    [Fact]
    public void AnalyticJacobianFitFindsTheParameters()
    {
        MinLMCore fit = MinLMCore.CreateVJ(Xs.Length, new double[] { 1, 0 });
        fit.SetConditions(1e-10, 0, 0, 0);
        double[] c = fit.Optimize(Residuals, Jacobian);
        Assert.Equal(2.5, c[0], 6);
        Assert.Equal(0.8, c[1], 6);
    }

    [Fact]
    public void BoundedFitEndsOnTheBound()
    {
        MinLMCore fit = MinLMCore.CreateV(Xs.Length, new double[] { 5, 1 }, 1e-6);
        // The upper bound 0.7 is below the true 0.8, so b should end exactly on the bound.
        fit.SetBoundaryConstraints(new double[] { 0, 0 }, new double[] { 10, 0.7 });
        fit.SetConditions(0, 0, 1e-10, 0);
        double[] c = fit.Optimize(Residuals);
        // with b held at 0.7 the best a is sum(e*y) / sum(e*e), e = exp(0.7 x)
        double num = 0, den = 0;
        for (int i = 0; i < Xs.Length; i++)
        {
            double e = Math.Exp(0.7 * Xs[i]);
            num += e * Ys[i];
            den += e * e;
        }
        Assert.Equal(0.7, c[1], 12);
        Assert.Equal(num / den, c[0], 6);
    }

    [Fact]
    public void MaxitsStopsBeforeConvergence()
    {
        MinLMCore fit = MinLMCore.CreateVJ(Xs.Length, new double[] { 1, 0 });
        // Only the fourth condition is set, to 1, so the fit stops after one step, still away from
        // 0.8.
        fit.SetConditions(0, 0, 0, 1);
        double[] c = fit.Optimize(Residuals, Jacobian);
        Assert.NotEqual(1, c[0]);
        Assert.True(Math.Abs(c[1] - 0.8) > 0.01);
    }

    [Fact]
    public void CorrelationUsesTheFirstNValues()
    {
        // For x = 1..5 and y = 2,4,5,4,5 the means are 3 and 4, Sxy = 6, Sxx = 10 and Syy = 6, so
        // r = 6 / √60 = √0.6; the sixth pair (0, 99) must be ignored.
        Assert.Equal(Math.Sqrt(0.6), MinLMCore.Correlation(new double[] { 1, 2, 3, 4, 5, 0 }, new double[] { 2, 4, 5, 4, 5, 99 }, 5), 12);
    }
}
