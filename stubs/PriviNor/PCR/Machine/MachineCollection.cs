// Stand-in for the connected instruments of the CFX Manager assemblies (PriviNor.PCR.Machine): the
// machine collection that an enumeration fills, a machine's status and the messages it exchanges,
// and the names of the enumeration's parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using PriviNor.Common.Enumeration;
using PriviNor.PCR.Machine.Pcr;

namespace PriviNor.PCR.Machine
{
    public class MachineCollection
    {
        private static readonly MachineCollection s_Instance = new MachineCollection();
        private readonly List<Element> m_Elements = new List<Element>();

        public static MachineCollection Instance
        {
            get { return s_Instance; }
        }

        public event EventHandler MachineChangeEvent;

        public int Count
        {
            get { lock (m_Elements) { return m_Elements.Count; } }
        }

        public int BusyCount
        {
            get { lock (m_Elements) { return m_Elements.FindAll(e => e.Machine.IsBusy).Count; } }
        }

        public List<Element> GetAllConnectedMachines()
        {
            lock (m_Elements)
            {
                return new List<Element>(m_Elements);
            }
        }

        /// <summary>
        /// The enumeration's instruments become the machines from its file: new serial numbers are
        /// added, the ones it no longer lists are removed and disposed. Text of a file still being
        /// written changes nothing; the file is read again once written.
        /// </summary>
        public void UpdateConnectedMachines(NewEnumerationInfoEventArgs args)
        {
            List<ConnectedInstrument> instruments;
            try
            {
                instruments = EnumerationIO.Deserialize(args.m_enumerationInfo);
            }
            catch (XmlException)
            {
                return;
            }
            int changes;
            lock (m_Elements)
            {
                List<Element> gone = m_Elements.FindAll(e => e.Source == args.m_block && !instruments.Exists(i => i.NodeText == e.SerialNumber.SerialNumber));
                List<ConnectedInstrument> added = instruments.FindAll(i => !m_Elements.Exists(e => e.SerialNumber.SerialNumber == i.NodeText));
                foreach (Element element in gone)
                {
                    m_Elements.Remove(element);
                    element.Machine.Dispose();
                }
                foreach (ConnectedInstrument instrument in added)
                {
                    m_Elements.Add(new Element(new PcrMachine(instrument), instrument.NodeText, args.m_block));
                }
                changes = gone.Count + added.Count;
            }
            EventHandler handler = MachineChangeEvent;
            if (changes > 0 && handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        // The stand-in's machines have no status thread to stop.
        public void StopStatusThread()
        {
        }

        public void Close()
        {
            lock (m_Elements)
            {
                m_Elements.Clear();
            }
        }
    }

    public class ElementSerialNumber
    {
        public ElementSerialNumber(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; private set; }
    }

    public class Element
    {
        internal Element(IMachine machine, string serialNumber, Blocks source)
        {
            Machine = machine;
            SerialNumber = new ElementSerialNumber(serialNumber);
            Source = source;
        }

        public IMachine Machine { get; private set; }
        public ElementSerialNumber SerialNumber { get; private set; }
        internal Blocks Source { get; private set; }
    }

    public delegate void MachineDataEventHandler(object sender, IMachineDataEventArgs e);

    public interface IMachine : IDisposable
    {
        string BaseName { get; }
        string DisplayableName { get; }
        bool IsBusy { get; }
        bool IsRunningProtocol { get; }
        bool IsCalibrating { get; }
        bool IsSynchronizing { get; }
        CyclerStatus CyclerStatus { get; }
        BaseUnitDevice BaseUnitDevice { get; }
        string RipDirectory { get; }
        string RunDataFile { set; }
        event MachineDataEventHandler MachineDataEvent;
        void PostMessage(MachineMessage message);
    }

    public class CyclerStatus
    {
        public bool HasValue { get; set; }
        public bool IsLidOpen { get; set; }
        public bool IsServerRunning { get; set; }
        public int Hc12SelfTestErrorNumber { get; set; }
        public int OrmPostSelfTestErrorNumber { get; set; }
        public bool IsLocalProtocolRunning { get; set; }
        public float RemainingEstProtocolTime { get; set; }
        public float StepElapsedTime { get; set; }
        public int NumberSteps { get; set; }
        public int NumberCycles { get; set; }
        public int StepNumber { get; set; }
        public int CycleNumber { get; set; }
        public float TemperatureStepDuration { get; set; }
        public float TemperatureStepExtend { get; set; }
        public bool IsPlateReadStep { get; set; }
        public bool IsPaused { get; set; }
    }

    public static class MessageNameTag
    {
        public const string RequestPauseRun = "RequestPauseRun";
        public const string ResumePausedRun = "ResumePausedRun";
        public const string UserActionNeeded = "UserActionNeeded";
        public const string RunStartedEvent = "RunStartedEvent";
        public const string ExperimentStateChanged = "ExperimentStateChanged";
        public const string RunningProtocolMessageName = "RunningProtocol";
        public const string EnterShipModeSucceeded = "EnterShipModeSucceeded";
        public const string StopRun = "StopRun";
    }

    public static class MessagePartTag
    {
        public const string CyclerStatus = "CyclerStatus";
        public const string InstrumentDirtyRealTimeRIP = "InstrumentDirtyRealTimeRIP";
        public const string MachineRunState = "MachineRunState";
        public const string ExperimentFilename = "ExperimentFilename";
    }

    /// <summary>
    /// A message to or from a machine: its name and its parts by tag.
    /// </summary>
    public class MachineMessage
    {
        public MachineMessage(string name)
        {
            Name = name;
            Parts = new Hashtable();
        }

        public string Name { get; private set; }
        public Hashtable Parts { get; private set; }
    }

    public interface IMachineDataEventArgs
    {
        MachineMessage Message { get; }
    }

    public class MachineDataEventArgs : EventArgs, IMachineDataEventArgs
    {
        public MachineDataEventArgs(MachineMessage message)
        {
            Message = message;
        }

        public MachineMessage Message { get; private set; }
    }

    public class MachineRunState
    {
        public enum RunState { Idle, Running, Completed, Cancelled, Failed }

        public RunState PreviousState { get; set; }
        public RunState CurrentState { get; set; }

        public bool RunningNowCompleted { get { return PreviousState == RunState.Running && CurrentState == RunState.Completed; } }
        public bool RunningNowCancelled { get { return PreviousState == RunState.Running && CurrentState == RunState.Cancelled; } }
        public bool RunningNowFailed { get { return PreviousState == RunState.Running && CurrentState == RunState.Failed; } }
    }

    /// <summary>
    /// Block types; the instance is a block's type with the largest sample volume it takes, in µl.
    /// </summary>
    public class AlphaId
    {
        public const int c_96Conventional = 1;
        public const int c_384Conventional = 2;
        public const int c_4848Dual = 3;
        public const int c_96ConventionalDeep = 4;
        public const int c_96Realtime = 5;
        public const int c_96RealTime2Color = 6;
        public const int c_384Realtime = 7;
        public const int c_MiniOpticon = 8;

        public AlphaId(int alphaIdNumber)
        {
            AlphaIdNumber = alphaIdNumber;
        }

        public int AlphaIdNumber { get; private set; }

        public int MaximumVolume
        {
            get { return AlphaIdNumber == c_384Conventional || AlphaIdNumber == c_384Realtime ? 30 : 50; }
        }
    }

    public class DeviceContext
    {
        /// <summary>
        /// The names of an instrument's enumeration parameters.
        /// </summary>
        public enum Query
        {
            c_BlocksPerCyclerQuery, c_ManufacturerQuery, c_ProductIdQuery, c_SerialNumberCyclerQuery, c_BlockIndexQuery,
            c_WellRowsQuery, c_WellColumnsQuery, c_LidForceQuery, c_LidPositionQuery, c_TagQuery, c_DeviceStorageIdQuery,
            c_DeviceIdentityQuery, c_DeviceSettingsQuery, c_PortAddressQuery, c_PortIdQuery, c_SerialNumberBlockQuery,
            c_AlphaIdCyclerQuery, c_AlphaIdBlockQuery, c_C1000BackendFirmwareVersionQuery, c_C1000Fx2FirmwareVersionQuery,
            c_C1000MotorizedLidFirmwareVersionQuery, c_C1000DspFirmwareVersionQuery, c_C1000FrontendFirmwareVersionQuery,
            c_C1000VidQuery, c_ProductDescriptionQuery, c_IsDeviceConnected, c_ApiVersionCyclerQuery, c_EmulationMode, c_ShippingMode
        }
    }
}
