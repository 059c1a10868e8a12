// Stand-in for PriviNor.WinCE.PCR.InstrumentData.Protocol2 of the CFX Manager assemblies: a
// protocol held as the instrument's run definition text (steps separated by ';'), with its sample
// volume (µl) and lid temperature (°C). A protocol with a plate read is a real-time one.
using System;
using PriviNor.PCR.Data;
using PriviNor.WinCE.Persistence;

namespace PriviNor.WinCE.PCR.InstrumentData
{
    public class Protocol2
    {
        public IPersistableHeader Header { get; set; }
        public PersistableIdentifier Identifier { get; set; }
        public string RunDefinition { get; set; }
        public int Volume { get; set; }
        public double LidTemperature { get; set; }

        public bool IsRealTime
        {
            get { return RunDefinition != null && RunDefinition.Contains("PLATEREAD"); }
        }

        public static Protocol2 UnserilizeRunDefinition(string runDefinition)
        {
            return new Protocol2 { RunDefinition = runDefinition };
        }

        public ProtocolStepMapper GetRunDefinitionToProtocolStepMapping(bool removeFirstStep)
        {
            throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported);
        }
    }
}
