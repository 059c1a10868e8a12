// Stand-in for the MiniOpticon run types of the CFX Manager assemblies
// (PriviNor.PCR.Data.ExperimentalData2). The stand-in has no MiniOpticon: these only compile.
using System;

namespace PriviNor.PCR.Data.ExperimentalData2
{
    public class PlateThermalCyclerStatusVector
    {
    }

    public class MJRun
    {
        public RunData RunData { get; set; }

        public void FillInPlateReads()
        {
            throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported);
        }
    }
}
