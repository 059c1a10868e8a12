// Stand-in for a connected PCR instrument of the CFX Manager assemblies (PriviNor.PCR.Machine.Pcr):
// the machine made from an instrument of the enumeration, with its block as the enumeration
// describes it. The instrument runs the protocol it is given (ProtocolRun) in its run folder,
// <InstrumentDirectory>\<serial number>; a message posted to it is left there as a marker file of
// the message's name, which the run answers.
using System;
using System.IO;
using PriviNor.Common;
using PriviNor.Common.Enumeration;
using PriviNor.PCR.RunControl;
using PriviNor.WinCE.PCR.RemoteCommands;

namespace PriviNor.PCR.Machine.Pcr
{
    public class BaseUnitDevice
    {
        public AlphaId AlphaId { get; set; }
        public Blocks BlockType { get; set; }
        public bool IsRealTimeBlock { get; set; }
        public RemoteCommand.LidForceOptions LidForce { get; set; }
        public RemoteCommand.LidPositions LidPosition { get; set; }
    }

    public class PcrMachine : IMachine
    {
        private ProtocolRun m_Run;

        public PcrMachine(ConnectedInstrument instrument)
        {
            BaseName = instrument.NodeText;
            RipDirectory = Path.Combine(ApplicationPath.InstrumentDirectory, instrument.NodeText);
            CyclerStatus = new CyclerStatus { HasValue = true };
            BaseUnitDevice = new BaseUnitDevice
            {
                AlphaId = new AlphaId(int.Parse(instrument.CyclerConnectionParameters[DeviceContext.Query.c_AlphaIdCyclerQuery.ToString()])),
                BlockType = instrument.Block,
                IsRealTimeBlock = instrument.Block == Blocks.c_RealTimeBlock,
                LidForce = (RemoteCommand.LidForceOptions)Enum.Parse(typeof(RemoteCommand.LidForceOptions), instrument.CyclerConnectionParameters[DeviceContext.Query.c_LidForceQuery.ToString()]),
                LidPosition = (RemoteCommand.LidPositions)Enum.Parse(typeof(RemoteCommand.LidPositions), instrument.CyclerConnectionParameters[DeviceContext.Query.c_LidPositionQuery.ToString()])
            };
        }

        public string BaseName { get; private set; }
        public string DisplayableName { get { return BaseName; } }
        public bool IsRunningProtocol
        {
            get { return m_Run != null && m_Run.IsRunning; }
        }

        public bool IsCalibrating { get; set; }
        public bool IsSynchronizing { get; set; }
        public bool IsBusy { get { return IsRunningProtocol || IsCalibrating || IsSynchronizing; } }
        public CyclerStatus CyclerStatus { get; private set; }
        public BaseUnitDevice BaseUnitDevice { get; private set; }
        public string RipDirectory { get; private set; }
        public string RunDataFile { get; set; }

        public event MachineDataEventHandler MachineDataEvent;

        public void PostMessage(MachineMessage message)
        {
            Rip.CreateMarker(Path.Combine(RipDirectory, message.Name));
        }

        internal void StartRun(PrepareRunInstrumentParameters parameters)
        {
            m_Run = new ProtocolRun(this, parameters);
        }

        internal void OnMachineData(MachineMessage message)
        {
            MachineDataEventHandler handler = MachineDataEvent;
            if (handler != null)
            {
                handler(this, new MachineDataEventArgs(message));
            }
        }

        // A run in progress ends with no more messages.
        public void Dispose()
        {
            if (m_Run != null)
            {
                m_Run.Dispose();
            }
        }
    }
}
