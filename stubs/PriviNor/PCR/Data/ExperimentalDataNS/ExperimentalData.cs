// Stand-in for PriviNor.PCR.Data.ExperimentalDataNS.ExperimentalData of the CFX Manager
// assemblies: the base of the experiments that data files hold. The stand-in writes no files of
// the older formats, so there is nothing to map from them.
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.WinCE.Persistence;

namespace PriviNor.PCR.Data.ExperimentalDataNS
{
    public class ExperimentalData
    {
        public IPersistableHeader Header { get; set; }
        public PlateSetup2 PlateSetupObj { get; set; }

        public void CompleteMappingFromLegacyVersion()
        {
        }
    }
}
