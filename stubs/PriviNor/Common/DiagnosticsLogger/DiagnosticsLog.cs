// Stand-in for the diagnostics log of the CFX Manager assemblies
// (PriviNor.Common.DiagnosticsLogger): log items, named logs (debug lines go to the trace
// listeners), and the reader of the instrument's run log (runlog.xml, repeated <log lgNm level ts assemblyName sev data tag msgNm msg/>).
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace PriviNor.Common.DiagnosticsLogger
{
    public class DiagnosticsLogItem
    {
        public string LogName { get; set; }
        public string Level { get; set; }
        public string TimeStamp { get; set; }
        public string AssemblyName { get; set; }
        public string Severity { get; set; }
        public string Data { get; set; }
        public string Tag { get; set; }
        public string MessageName { get; set; }
        public string Message { get; set; }
    }

    public static class WellKnownLogName
    {
        public const string Globber = "Globber";
        public const string DiagLoggerConfig = "DiagLoggerConfig";
    }

    public class DiagnosticsLog
    {
        private readonly string m_Name;

        internal DiagnosticsLog(string name)
        {
            m_Name = name;
        }

        public DiagnosticsLogItem GetInfoLogItem(string message)
        {
            return new DiagnosticsLogItem { LogName = m_Name, Level = "Info", TimeStamp = DateTime.Now.ToString("o"), Message = message };
        }

        public void Debug(string message)
        {
            Trace.WriteLine(message, m_Name);
        }
    }

    public class DiagnosticsLogService
    {
        private static readonly DiagnosticsLogService s_Service = new DiagnosticsLogService();

        public static DiagnosticsLogService GetService
        {
            get { return s_Service; }
        }

        public DiagnosticsLog GetDiagnosticsLog(string name)
        {
            return new DiagnosticsLog(name);
        }
    }

    public static class DiagnosticsXMLReader
    {
        public static DiagnosticsLogItem[] ReadDiagnosticsFile(string path)
        {
            return XDocument.Load(path).Descendants("log").Select(e => new DiagnosticsLogItem
            {
                LogName = (string)e.Attribute("lgNm"),
                Level = (string)e.Attribute("level"),
                TimeStamp = (string)e.Attribute("ts"),
                AssemblyName = (string)e.Attribute("assemblyName"),
                Severity = (string)e.Attribute("sev"),
                Data = (string)e.Attribute("data"),
                Tag = (string)e.Attribute("tag"),
                MessageName = (string)e.Attribute("msgNm"),
                Message = (string)e.Attribute("msg")
            }).ToArray();
        }
    }
}
