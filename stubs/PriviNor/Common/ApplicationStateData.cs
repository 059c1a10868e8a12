// Stand-in for PriviNor.Common.ApplicationStateData of the CFX Manager assemblies: the install's
// settings (by name, as text, kept in memory for the process) and the firmware versions it expects
// of the instruments.
using System.Collections.Generic;

namespace PriviNor.Common
{
    public class ApplicationStateData
    {
        public enum Setting { EnableMiniOpticon, FlagshipServerName, MiniOpticonServerName, CfxEnclosureMaximumTemperature }

        private static readonly ApplicationStateData s_Instance = new ApplicationStateData();

        private readonly Dictionary<Setting, string> m_Settings = new Dictionary<Setting, string>
        {
            { Setting.EnableMiniOpticon, "False" },
            { Setting.FlagshipServerName, "FlagshipServer.exe" },
            { Setting.MiniOpticonServerName, "MiniOpticonServer.exe" },
            { Setting.CfxEnclosureMaximumTemperature, string.Empty }
        };

        public static ApplicationStateData GetInstance
        {
            get { return s_Instance; }
        }

        public string this[Setting setting]
        {
            get { lock (m_Settings) { return m_Settings[setting]; } }
            set { lock (m_Settings) { m_Settings[setting] = value; } }
        }

        // The stand-in keeps no fluorophor or IST configuration for real-time runs.
        public bool CanDoRealTime
        {
            get { return false; }
        }

        public string C1000BackendFirmwareVersion { get { return "1.0.0.1"; } }
        public string C1000Fx2FirmwareVersion { get { return "1.0.0.2"; } }
        public string C1000MotorizedLidFirmwareVersion { get { return "1.0.0.3"; } }
        public string C1000DspFirmwareVersion { get { return "1.0.0.4"; } }
        public string C1000FrontendFirmwareVersion { get { return "1.0.0.5"; } }
        public string C1000TouchBackendFirmwareVersion { get { return "2.0.0.1"; } }
        public string C1000TouchFx2FirmwareVersion { get { return "2.0.0.2"; } }
        public string C1000TouchMotorizedLidFirmwareVersion { get { return "2.0.0.3"; } }
        public string C1000TouchDspFirmwareVersion { get { return "2.0.0.4"; } }
        public string C1000TouchFrontendFirmwareVersion { get { return "2.0.0.5"; } }
        public string CFX2CyclerFrontendFirmwareVersion { get { return "3.0.0.5"; } }
    }
}
