// Stand-in for PriviNor.PCR.Data.ReferenceData.ReferenceDataService of the CFX Manager
// assemblies: the host's reference data, here the master list of fluorophors and their ids.
using PriviNor.PCR.Data.PlateSetups;

namespace PriviNor.PCR.Data.ReferenceData
{
    public class ReferenceDataService
    {
        private static readonly string[] s_FluorNames = { "FAM", "SYBR", "HEX", "VIC", "ROX", "Texas Red", "Cy5", "Quasar 705" };

        public Fluorophor[] GetMasterFluors()
        {
            Fluorophor[] fluors = new Fluorophor[s_FluorNames.Length];
            for (int i = 0; i < fluors.Length; i++)
            {
                fluors[i] = new Fluorophor { FluorName = s_FluorNames[i], FluorId = i + 1 };
            }
            return fluors;
        }
    }
}
