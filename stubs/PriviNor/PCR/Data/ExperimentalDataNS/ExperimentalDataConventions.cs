// Stand-in for PriviNor.PCR.Data.ExperimentalDataNS.ExperimentalDataConventions of the CFX
// Manager assemblies.
namespace PriviNor.PCR.Data.ExperimentalDataNS
{
    public class ExperimentalDataConventions
    {
        public enum PCRExperimentType { Unknown }
    }
}
