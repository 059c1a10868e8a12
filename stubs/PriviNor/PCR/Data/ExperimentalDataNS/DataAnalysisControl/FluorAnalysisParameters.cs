// Stand-in for PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl of the CFX Manager
// assemblies: a fluorophor's analysis parameters. The stand-in has no high resolution melt
// analysis: these only hold what is set.
namespace PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl
{
    public enum HrmAnalysisContext { NORMAL, DEBUG }

    public class HrmDataAnalysisParams
    {
        public HrmAnalysisContext AnalysisContext { get; set; }
    }

    public class FluorAnalysisParameters
    {
        public HrmDataAnalysisParams HrmDataAnalysisParams { get; set; }
    }
}
