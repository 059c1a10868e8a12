// Stand-in for the vectors of analysis results in the CFX Manager assemblies
// (PriviNor.PCR.Analysis.ExportAnalysisData).
namespace PriviNor.PCR.Analysis.ExportAnalysisData
{
    public class ScalarVector
    {
        public ScalarVector(double[] scalarArray)
        {
            ScalarArray = scalarArray;
        }

        public double[] ScalarArray { get; private set; }
    }
}
