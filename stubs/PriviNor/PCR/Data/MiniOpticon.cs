// Stand-in for the MiniOpticon protocol types of the CFX Manager assemblies (PriviNor.PCR.Data).
// The stand-in has no MiniOpticon: these only compile.
using System;
using System.Collections.Generic;
using PriviNor.WinCE.PCR.InstrumentData;

namespace PriviNor.PCR.Data
{
    public class MJProtocol
    {
        public Protocol2 ConvertToProtocol2(Dictionary<int, int> stepMapping)
        {
            throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported);
        }
    }

    public class ProtocolStepMapper
    {
        internal const string c_MiniOpticonNotSupported = "The PriviNor stand-in has no MiniOpticon.";

        public int ProtocolStepFromRunDefinitionStep(int runDefinitionStep)
        {
            throw new NotSupportedException(c_MiniOpticonNotSupported);
        }
    }
}
