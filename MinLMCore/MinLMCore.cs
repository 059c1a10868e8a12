/// <summary>
/// Wraps ALGLIB's Levenberg-Marquardt least-squares optimizer around one solver state. A static
/// factory builds the state, the optional bound and stopping-condition setters adjust it, and
/// Optimize then runs the solver and returns the solution. The factory call must come first,
/// because the constructor is private and leaves the state unset.
/// </summary>
public class MinLMCore
{
    alglib.minlmstate State;
    alglib.minlmreport Report;
    private MinLMCore()
    {
    }

    public static MinLMCore CreateV(int m, double[] x, double diffstep)
    {
        MinLMCore inst = new MinLMCore();
        // The m residual functions are differentiated numerically with step diffstep, so this
        // state is paired with the fvec-only Optimize.
        alglib.minlmcreatev(m, x, diffstep, out inst.State);
        return inst;
    }

    public static MinLMCore CreateVJ(int m, double[] x)
    {
        MinLMCore inst = new MinLMCore();
        // This state expects an analytic Jacobian, so it is paired with the Optimize that takes
        // jac.
        alglib.minlmcreatevj(m, x, out inst.State);
        return inst;
    }

    public void SetBoundaryConstraints(double[] bndl, double[] bndu)
    {
        alglib.minlmsetbc(State, bndl, bndu);
    }

    public void SetConditions(double epsg, double epsf, double epsx, int maxits)
    {
        alglib.minlmsetcond(State, epsg, epsf, epsx, maxits);
    }

    public double[] Optimize(alglib.ndimensional_fvec fvec)
    {
        alglib.minlmoptimize(State, fvec);
        double[] result;
        alglib.minlmresults(State, out result, out Report);
        return result;
    }

    public double[] Optimize(alglib.ndimensional_fvec fvec, alglib.ndimensional_jac jac)
    {
        alglib.minlmoptimize(State, fvec, jac);
        double[] result;
        alglib.minlmresults(State, out result, out Report);
        return result;
    }

    public static double Correlation(double[] x, double[] y, int n)
    {
        return alglib.pearsoncorrelation(x, y, n);
    }
}
