// Stand-in for PriviNor.WinCE.PCR.RemoteCommands of the CFX Manager assemblies: the run info the
// instrument writes (RunInfo.xml, <RunInfo><KeyValuePairs><Key/><Value/></KeyValuePairs>...)
// and the instrument's file names and ids, and the values of its remote commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace PriviNor.WinCE.PCR.RemoteCommands
{
    public static class CommApi
    {
        public const string c_WellFactorsDataFileName = "WellFactors.xml";
        public const int c_C1000_PID = 0x0101;
        public const int c_C1000Touch_PID = 0x0102;
        public const int c_CFX2Cycler_PID = 0x0103;
        public const int c_MiniOpticon_VID = 0x0201;
    }

    public class RemoteCommand
    {
        public enum LidForceOptions { c_MediumForce }
        public enum LidPositions { c_OpenPosition }
        public enum ShippingModeState { Disabled }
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
        public string OHSerialNumber { get { return GetValue("OHSerialNumber"); } }

        public DateTime RunStartTime
        {
            get { return DateTime.Parse(GetValue("RunStartTime"), CultureInfo.InvariantCulture); }
        }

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
