// Stand-in for PriviNor.WinCE.PCR.RemoteCommands of the CFX Manager assemblies: the run info the
// instrument writes (RunInfo.xml, <RunInfo><KeyValuePairs><Key/><Value/></KeyValuePairs>...)
// and the instrument's file names.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace PriviNor.WinCE.PCR.RemoteCommands
{
    public static class CommApi
    {
        public const string c_WellFactorsDataFileName = "WellFactors.xml";
    }

    public class RunInfoPair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class RunInfo
    {
        [XmlElement("KeyValuePairs")]
        public List<RunInfoPair> KeyValuePairs { get; set; }

        public string RunDefinition { get { return GetValue("RunDefinition"); } }
        public string ProtocolFile { get { return GetValue("ProtocolFile"); } }
        public string Notes { get { return GetValue("Notes"); } }
        public string SampleId { get { return GetValue("SampleId"); } }

        public static RunInfo Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (RunInfo)new XmlSerializer(typeof(RunInfo)).Deserialize(stream);
            }
        }

        internal string GetValue(string key)
        {
            RunInfoPair pair = KeyValuePairs == null ? null : KeyValuePairs.Find(p => p.Key == key);
            return pair == null ? null : pair.Value;
        }
    }
}
