// Stand-in for PriviNor.WinCE.PCR.InstrumentData.Protocol2 of the CFX Manager assemblies: a
// protocol held as the instrument's run definition text (steps separated by ';').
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
