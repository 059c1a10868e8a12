// Stand-in for PriviNor.PCR.Analysis.CoreAnalysisEngine.RealTimeInputData of the CFX Manager
// assemblies: the experiment of a running instrument, from its run folder, for the core scenario.
// The instrument type is Glob's (PriviNor.PCR.Glob builds on this assembly, so it is taken as an
// Enum here).
using System;
using PriviNor.PCR.Data.ExperimentalData2;

namespace PriviNor.PCR.Analysis.CoreAnalysisEngine
{
    public class RealTimeInputData
    {
        public RealTimeInputData(string ripDirectory, ref ExperimentalData2 edo2, Enum instrumentType)
        {
            RipDirectory = ripDirectory;
            Edo = edo2;
            InstrumentType = instrumentType;
        }

        public string RipDirectory { get; private set; }
        public ExperimentalData2 Edo { get; private set; }
        public Enum InstrumentType { get; private set; }
    }
}
