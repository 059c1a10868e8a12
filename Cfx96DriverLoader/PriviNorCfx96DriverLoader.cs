/*
 * Connects a host process to a real-time PCR instrument, runs one experiment at a time on it and
 * reads result files back. Start launches or reuses the flagship server process, sets up the
 * enumeration watcher and discovery server, and polls MachineCollection until the wanted serial
 * number is listed. After that, MachineCollectionOnMachineChangeEvent keeps _isDeviceConnected and
 * _deviceSerialNumber current. StartRun turns a protocol file, a plate setup file and a
 * PlateRunInfo into instrument parameters, validates them, starts the run and hands it to one
 * ExperimentWatcher, whose events are forwarded as this class's events. Stop undoes Start: it
 * disposes the machines, signals the flagship server to exit and clears the temp directory. Log
 * lines and message boxes go out through NeedLog and NeedMessageShow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PriviNor.Common.DiagnosticsLogger;
using PriviNor.Common.Enumeration;
using PriviNor.Persistence;
using PriviNor.PCR.Analysis;
using PriviNor.PCR.Analysis.ExportAnalysisData;
using PriviNor.PCR.Data;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.Machine;
using PriviNor.PCR.RunControl;
using PriviNor.PCR.RunControl.RealTime;
using PriviNor.WinCE.PCR.InstrumentData;
using PriviNor.WinCE.PCR.RemoteCommands;
using PriviNor.Common;
using PriviNor.Common.Xml;
using PriviNor.PCR.Machine.Pcr;
using PriviNor.PCR.UserControls.Analysis;
using CalculationLib;
using CommonLib;
using DeviceDriverLib.RunInfos;
using global::Cfx96DriverLoader.Emulation;
using global::Cfx96DriverLoader.DataExchange;

namespace Cfx96DriverLoader
{
    /// <summary>
    /// Used from other application domains by reference: as a MarshalByRefObject, remote calls
    /// reach this object through a proxy, and InitializeLifetimeService decides how long it stays
    /// reachable.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96DriverLoader : MarshalByRefObject, ICfxDriverManager
    {
        /// <summary>
        /// Set true by Start when a connect pass succeeds, and rewritten on every
        /// MachineChangeEvent while the handler is subscribed.
        /// </summary>
        bool _isDeviceConnected;
        /// <summary>
        /// When true, the change handler skips its start and completion log lines; its connect and
        /// disconnect messages are still logged.
        /// </summary>
        public bool CommandMode;
        /// <summary>
        /// Wait budget for one connect pass in Start. With two passes the device search can take
        /// about 20000 ms, not counting server start-up.
        /// </summary>
        int m_connectionTimeout = 10000; // мсек
        /// <summary>
        /// Watches the connected-instruments folder. It is replaced on each connect pass and
        /// disposed by MaybeStopFlagshipServer.
        /// </summary>
        private EnumeratorWatcher m_WatcherFlagship = null;
        /// <summary>
        /// Reset to -1 when the server is launched, and set to 99 by MaybeStopFlagshipServer when
        /// the process is still running at shutdown.
        /// </summary>
        private int m_FlagshipServerExitCode = -1;
        /// <summary>
        /// Holds either the process launched by MaybeStartFlagshipServer or the first running
        /// process found under the server's name.
        /// </summary>
        private Process m_FlagshipServer = null;
        /// <summary>
        /// Set true at the end of Start, on its failure paths too, and false at the end of Stop.
        /// Start throws while it is true, and Stop does nothing while it is false.
        /// </summary>
        bool _isStarted = false;
        DiscoveryServer _miniOpticonDiscovery;
        bool _isInEmulationMode;
        /// <summary>
        /// Serializes the bodies of Start and Stop; their _isStarted checks run before the lock is
        /// taken.
        /// </summary>
        object _startStopLock = new object();
        /// <summary>
        /// Serial number of the device to drive. Empty means the first and only connected device,
        /// whose number Start or the change handler then stores here; emulation overwrites it with
        /// the simulated serial.
        /// </summary>
        string _deviceSerialNumber;
        /// <summary>
        /// The single active run. StartExperimentWatcher sets it, StopExperimentWatcher clears it,
        /// and StopRun, PauseRun and ResumeRun act on it while it is set.
        /// </summary>
        ExperimentWatcher _currentExperimentWatcher;


        /// <summary>
        /// Reports the last connect result or enumeration change; the device is not queried here.
        /// </summary>
        public bool IsDeviceConnected => _isDeviceConnected;
        #region Events

        #region ICfxDriverManager

        #region RunFinished

        /// <summary>
        /// Raised with the success flag and error text once the watcher reports the end of the run
        /// and has been released. StartVirtualRun raises it with true and null.
        /// </summary>
        public event Action<bool, string> RunFinished;

        #endregion // RunFinished

        #region RunPaused

        /// <summary>
        /// Forwarded from the active ExperimentWatcher, with this loader as the sender.
        /// </summary>
        public event EventHandler RunPaused;

        #endregion // RunPaused

        #region RunResumed

        /// <summary>
        /// Forwarded from the active ExperimentWatcher, with this loader as the sender.
        /// </summary>
        public event EventHandler RunResumed;

        #endregion // RunResumed

        #region RunStarted

        /// <summary>
        /// Raised by StartRun once the watcher is attached and the run has been handed to
        /// RunManager.
        /// </summary>
        public event EventHandler RunStarted;

        #endregion // RunStarted

        #region RunStatusChanged

        /// <summary>
        /// Forwards each status snapshot of the active watcher, without the watcher argument.
        /// </summary>
        public event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;

        #endregion // RunStatusChanged

        #region MeasureDataChanged

        /// <summary>
        /// Forwards each measurement update of the active watcher, without the watcher argument.
        /// </summary>
        public event Action<PriviNorCfx96MeasureData> MeasureDataChanged;

        #endregion // MeasureDataChanged

        #endregion // ICfxDriverManager

        #region Custom

        #region NeedMessageShow

        /// <summary>
        /// ShowMessage asks the host for a dialog answer through this event. With several
        /// subscribers, a multicast Func returns the result of the last one invoked.
        /// </summary>
        public event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;

        #endregion // NeedMessageShow

        #region NeedLog

        /// <summary>
        /// Receives every log line, already prefixed by Log. With no subscriber, nothing is logged.
        /// </summary>
        public event Action<string> NeedLog;

        #endregion // NeedLog

        #endregion // Custom

        #endregion // Events

        public PriviNorCfx96DriverLoader()
        {
            // Each new instance initializes ApplicationLogger at DeveloperVerbose level.
            ApplicationLogger.Initialize(LogLevel.DeveloperVerbose);
        }

        /// <summary>
        /// A zero InitialLeaseTime gives the remoting lease no expiry, so the object stays
        /// reachable for remote calls until its application domain ends, and RenewOnCallTime has
        /// nothing to renew.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            lease.RenewOnCallTime = TimeSpan.FromSeconds(0);
            lease.InitialLeaseTime = TimeSpan.FromSeconds(0);
            return lease;
        }

        public bool Start(bool isInEmulationMode, string deviceSerialNumber)
        {
            // A second Start without a Stop in between throws. That includes a Start that failed,
            // because the failure paths also mark the loader started.
            if (_isStarted)
            {
                throw new InvalidOperationException("Already started");
            }

            lock (_startStopLock)
            {
                Log("Start() started...");
                // The serial number is stored before the handler is attached, so the first change
                // events already match against it.
                _deviceSerialNumber = deviceSerialNumber;

                // Subscribe before connecting so that enumeration changes raised during the
                // connect loop already keep _isDeviceConnected and an empty serial number up to
                // date. Stop removes this handler, or Start itself when it returns unstarted.
                MachineCollection.Instance.MachineChangeEvent += MachineCollectionOnMachineChangeEvent;
                try
                {

                    // This must be set before the connect loop: MaybeStartFlagshipServer and
                    // MaybeUpdateEmulation read it and switch to the simulated instrument folders.
                    // It is not put in the application settings, which are read-only at runtime.
                    _isInEmulationMode = isInEmulationMode;
                    if (_isInEmulationMode)
                    {
                        // In emulation the MiniOpticon setting is switched off, and any passed
                        // serial number is replaced by that of the simulated instrument registered
                        // by EmulationBuilder below.
                        ApplicationStateData.GetInstance[ApplicationStateData.Setting.EnableMiniOpticon] = false.ToString();
                        _deviceSerialNumber = "CFX96-SIM00";
                    }

                    // Without at least one user in the user manager the loader refuses to start.
                    // This return leaves _isStarted false, so Start may be called again.
                    if (PriviNor.UserManagement.UserAdminManager.Instance.UsersList.Count == 0)
                    {
                        LogError("User can not be initialized.");
                        MachineCollection.Instance.MachineChangeEvent -= MachineCollectionOnMachineChangeEvent;
                        return false;
                    }

                    // The fluor and IST config files are copied only when the application can do
                    // real-time runs. The shared-document copy runs every time and ignores its own
                    // errors.
                    if (ApplicationStateData.GetInstance.CanDoRealTime)
                    {
                        FileUtilities.CopyFluorConfigFile();
                        FileUtilities.CopyIstConfigFile();
                    }
                    CopyFilesToSharedDocFolder();

                    int i;
                    // The connect sequence runs at most twice. Each pass restarts the servers when
                    // needed, then waits on the device with its own m_connectionTimeout budget
                    // (10000 ms) measured by sw.
                    const int maxTryCount = 2;
                    var sw = new Stopwatch();
                    // Trace: if pass 1 finds the device, the break leaves i at 1. If both passes
                    // fail, the loop ends with i at 3, which the check after the loop reads as
                    // failure.
                    for (i = 1; i <= maxTryCount; i++)
                    {
                        Log(string.Format("Try №{0} connect to device with serial number \"{1}\".", i, _deviceSerialNumber));

                        // Each pass restarts or reattaches the servers. In emulation, it also
                        // queues the simulated enumeration files for MachineCollection before the
                        // wait starts.
                        MaybeStartFlagshipServer();
                        MaybeStartMiniOpticonDiscoveryServer();
                        MaybeUpdateEmulation(false);
                        if (_isInEmulationMode)
                        {
                            Log("Initialize emulationMode...");
                            var emulationBuilder = new EmulationBuilder();
                            // Registers a simulated instrument under the current serial number and
                            // writes the simulated connected-instruments list.
                            emulationBuilder.AddCfx96Instrument(_deviceSerialNumber);
                            emulationBuilder.WriteSimulatedConnectedInstruments();
                        }

                        // Restart sets the elapsed time back to zero, so each pass gets the full
                        // m_connectionTimeout budget.
                        sw.Restart();
                        bool isOk = true;
                        if (string.IsNullOrEmpty(_deviceSerialNumber))
                        {
                            Log("DeviceSerialNumber is not set. Try to connect to the first device.");
                            // Polls without sleeping until any machine is listed or the budget is
                            // spent. MachineCollection is filled meanwhile by enumeration updates
                            // on thread-pool threads.
                            while (!MachineCollection.Instance.GetAllConnectedMachines().Any())
                            {
                                if (sw.Elapsed.TotalMilliseconds > m_connectionTimeout)
                                {
                                    sw.Stop();
                                    LogError("Can not connect to device.");
                                    isOk = false;
                                    break;
                                }
                            }

                            // Runs after the wait whether or not it timed out. More than one
                            // machine fails the pass, no machine fails it, and exactly one makes
                            // its serial number the device to drive; for example, two connected
                            // devices give isOk false and a second pass.
                            if (MachineCollection.Instance.GetAllConnectedMachines().Count > 1)
                            {
                                LogError("DeviceSerialNumber is not set. More then one connected devices found. Can'not choose automatically.");
                                isOk = false;
                            }
                            else
                            {
                                Element element = MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault();
                                if (element == null)
                                {
                                    isOk = false;
                                    LogError("Can not connect to device.");
                                }
                                else
                                {
                                    Log(string.Format("DeviceSerialNumber is not set. Choose device with serial number \"{0}\".", element.SerialNumber.SerialNumber));
                                    // Once stored, this number is what a later pass and the change
                                    // handler match, instead of picking the first device.
                                    _deviceSerialNumber = element.SerialNumber.SerialNumber;
                                }
                            }
                        }
                        else
                        {
                            // With a serial number given, only a connected machine whose
                            // SerialNumber string equals it ends the wait; other connected devices
                            // are ignored.
                            while (!MachineCollection.Instance.GetAllConnectedMachines().Any(o => o.SerialNumber.SerialNumber == _deviceSerialNumber))
                            {
                                if (sw.Elapsed.TotalMilliseconds > m_connectionTimeout)
                                {
                                    sw.Stop();
                                    LogError("Can not connect to device.");
                                    isOk = false;
                                    break;
                                }
                            }
                        }

                        if (isOk)
                        {
                            // This is the only place where Start sets the flag true. Timeouts
                            // leave whatever value the change handler last wrote.
                            _isDeviceConnected = isOk;
                            sw.Stop();
                            break;
                        }
                    }
                    // Reached only when both passes failed. _isStarted is set so that Stop can
                    // tear down the servers already started, and the caller gets false.
                    if (i > maxTryCount)
                    {
                        LogError(string.Format("FAILED to connect to device with serial number \"{0}\".", _deviceSerialNumber));
                        _isStarted = true;
                        return false;
                    }

                    Log(string.Format("Connected to device with serial number \"{0}\".", _deviceSerialNumber));
                }
                catch (Exception e)
                {
                    // As after a failed connect, the loader counts as started, so that Stop tears
                    // down what was started, and Start reports the failure.
                    LogException(e, "while loader starting");
                    _isStarted = true;
                    return false;
                }
                Log("Start() completed.");
                _isStarted = true;

                return true;
            }
        }

        /// <summary>
        /// Runs on each MachineChangeEvent. With no serial number it adopts the only connected
        /// device, or marks the loader disconnected when there are none or several. With a serial
        /// number it sets _isDeviceConnected to whether that device is listed, logging a connect on
        /// false to true, a disconnect on true to false, and a can-not-connect line on each event
        /// while the device stays missing.
        /// </summary>
        void MachineCollectionOnMachineChangeEvent(object sender, EventArgs args)
        {
            if (!CommandMode)
            {
                Log("MachineCollectionOnMachineChangeEvent started.");
            }
            
            if (string.IsNullOrEmpty(_deviceSerialNumber))
            {
                if (MachineCollection.Instance.GetAllConnectedMachines().Count > 1)
                {
                    Log("DeviceSerialNumber is not set, but devices count > 1. Can't choose.");
                    _isDeviceConnected = false;
                }
                else
                {
                    Element element = MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault();
                    if (element != null)
                    {
                        // The adopted number sticks: later events take the serial-number branch
                        // below.
                        _deviceSerialNumber = element.SerialNumber.SerialNumber;
                        Log(string.Format("DeviceSerialNumber is not set. Connected to the first device \"{0}\"", _deviceSerialNumber));
                        _isDeviceConnected = true;
                    }
                    else
                    {
                        Log("DeviceSerialNumber is not set. No devices found.");
                        _isDeviceConnected = false;
                    }
                }
            }
            else
            {
                bool isFound = MachineCollection.Instance.GetAllConnectedMachines().Any(o => o.SerialNumber.SerialNumber == _deviceSerialNumber);
                if (isFound && !_isDeviceConnected)
                {
                    Log(string.Format("Connected to device \"{0}\".", _deviceSerialNumber));
                }
                else if (!isFound)
                {
                    if (_isDeviceConnected)
                    {
                        Log(string.Format("Disconnected from device \"{0}\".", _deviceSerialNumber));
                    }
                    else
                    {
                        Log(string.Format("Can not connect to device \"{0}\".", _deviceSerialNumber));
                    }
                }
                _isDeviceConnected = isFound;
            }
            if (!CommandMode)
            {
                Log("MachineCollectionOnMachineChangeEvent completed.");
            }
        }

        /// <summary>
        /// Returns null when the run has started and the watcher is attached; otherwise it returns
        /// a message saying why not. Empty path arguments throw ArgumentNullException. The checks
        /// run in order, and the first failing one decides the message.
        /// </summary>
        public string StartRun(PlateRunInfo runInfo, string protocolFilePath, string plateSetupFilePath, string pathToResults)
        {
            if (string.IsNullOrEmpty(protocolFilePath))
            {
                throw new ArgumentNullException("protocolFilePath");
            }
            if (string.IsNullOrEmpty(plateSetupFilePath))
            {
                throw new ArgumentNullException("plateSetupFilePath");
            }
            if (string.IsNullOrEmpty(pathToResults))
            {
                throw new ArgumentNullException("pathToResults");
            }

            // Both files are read through OpenFile, which gives null for a missing file and throws
            // when the file holds another type.
            var protocol = this.ReadProtocolFile(protocolFilePath);
            var plateSetup = this.ReadPlateSetupFile(plateSetupFilePath);
            if (protocol == null || plateSetup == null)
            {
                return "Файл протокола или плашки не найден.";
            }
            // The plate wells are rebuilt from runInfo before any instrument check. The bool
            // result is not checked, so a plate without an Experiment goes on unchanged.
            FillPlateSetup(runInfo, plateSetup);

            // Only the device with the current _deviceSerialNumber is used; if it has disconnected
            // since Start, the run is refused here.
            var element = MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault(o => o.SerialNumber.SerialNumber == _deviceSerialNumber);
            if (element == null)
            {
                return MessagesRes.InstrumentNotFound;
            }

            if (element.Machine.CyclerStatus.IsLidOpen)
            {
                return MessagesRes.LidOpen;
            }

            // When the machine is busy, the returned parameters hold only the Machine and none of
            // the protocol settings.
            var instrumentParameters = this.GetInstrumentParameters(element.Machine, protocol, plateSetup, RunOption.RunAtComputer, ExperimentalDataConventions.PCRExperimentType.RealTime);
            if (instrumentParameters == null)
            {
                return MessagesRes.UnknownError;
            }
            if (instrumentParameters.Machine.IsRunningProtocol)
            {
                return MessagesRes.BlockRunningProtocol;
            }
            if (instrumentParameters.Machine.IsCalibrating)
            {
                return MessagesRes.BlockRecalibrating;
            }
            if (instrumentParameters.Machine.IsSynchronizing)
            {
                return MessagesRes.BlockSynchronizing;
            }
            // Self-test error numbers are checked only when a cycler status is present and, for a
            // MiniOpticon block, when its server is running. The ORM post self-test counts only
            // for real-time protocols.
            if (instrumentParameters.Machine.CyclerStatus.HasValue)
            {
                bool isServerDown = (instrumentParameters.Machine.BaseUnitDevice.BlockType == Blocks.MiniOpticon) && !instrumentParameters.Machine.CyclerStatus.IsServerRunning;
                if (!isServerDown)
                {
                    if (instrumentParameters.Machine.CyclerStatus.Hc12SelfTestErrorNumber != 0)
                    {
                        return "Error";
                    }
                    if ((instrumentParameters.Protocol != null) && instrumentParameters.Protocol.IsRealTime)
                    {
                        if (instrumentParameters.Machine.CyclerStatus.OrmPostSelfTestErrorNumber != 0)
                        {
                            return "Error";
                        }
                    }
                }
            }
            // ProcessValidationResults then reads instrumentParameters.ValidationResultsList as it
            // stands after these calls. It returns an error text, asks the user about warnings, or
            // returns null.
            PrepareRun.ValidateRunParameters(instrumentParameters);
            PrepareRun.ValidateFirmwareVersion(instrumentParameters);
            var checkError = ProcessValidationResults(instrumentParameters);
            if (!string.IsNullOrEmpty(checkError))
            {
                return checkError;
            }

            // For a real-time protocol on a real-time block, the lid force string held in the
            // parameters is parsed case-insensitively and compared with the block's current
            // LidForce. Any difference refuses the run with the lid message, and Enum.Parse throws
            // for a string that names no member.
            if (((protocol.IsRealTime && instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock) && !string.IsNullOrEmpty(instrumentParameters.LidForce)) && ((RemoteCommand.LidForceOptions)Enum.Parse(typeof(RemoteCommand.LidForceOptions), instrumentParameters.LidForce, true) != instrumentParameters.Machine.BaseUnitDevice.LidForce))
            {
                return "Открыта крышка";
            }
            // Same check for the lid position, against the block's current LidPosition.
            if (((protocol.IsRealTime && instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock) && !string.IsNullOrEmpty(instrumentParameters.LidPosition)) && ((RemoteCommand.LidPositions)Enum.Parse(typeof(RemoteCommand.LidPositions), instrumentParameters.LidPosition, true) != instrumentParameters.Machine.BaseUnitDevice.LidPosition))
            {
                return "Открыта крышка";
            }

            string error;
            // The error text from IsDataFileUsed is not passed on; the fixed data-file-in-use
            // message is returned instead.
            if ((protocol.IsRealTime && instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock) && RunManager.IsDataFileUsed(pathToResults, out error))
            {
                return "Файл данных уже используется.";
            }

            instrumentParameters.DataFileName = pathToResults;
            // pathToResults was checked non-empty at the top and assigned just above, so the last
            // clause holds on this path. MJPlateSetupFilename is cleared before
            // RunManager.StartRun, and a failed result returns its message.
            if (!protocol.IsRealTime || !instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock || !string.IsNullOrEmpty(instrumentParameters.DataFileName))
            {
                instrumentParameters.MJPlateSetupFilename = string.Empty;
                var results = RunManager.StartRun(instrumentParameters, string.Empty, string.Empty);
                if (results.IsFailed())
                {
                    return results.Message;
                }
            }

            // Once RunManager marks the run started, the machine's RunDataFile is pointed at the
            // results path.
            if (instrumentParameters.RunStarted)
            {
                var wells = new ArrayList();
                if (instrumentParameters.Plate != null)
                {
                    string warnings;
                    PrepareRun.GetPlateInformation(instrumentParameters.Plate, out warnings, out wells);
                }
                instrumentParameters.Machine.RunDataFile = instrumentParameters.DataFileName;
            }

            // StartExperimentWatcher throws InvalidOperationException if a watcher from an earlier
            // run is still attached. That check comes after RunManager.StartRun has been called.
            StartExperimentWatcher(instrumentParameters);

            // RunStarted is raised only after the watcher is listening, so its status events can
            // already reach subscribers.
            if (RunStarted != null)
            {
                RunStarted(this, EventArgs.Empty);
            }
            return null;
        }

        /// <summary>
        /// NextStep and NextCycle do nothing and report success with null.
        /// </summary>
        public string NextStep()
        {
            return null;
        }

        public string NextCycle()
        {
            return null;
        }

        /// <summary>
        /// StopRun, ResumeRun and PauseRun return null, or the message of an exception from the
        /// watcher. With no active run they do nothing.
        /// </summary>
        public string StopRun()
        {
            try
            {
                if (_currentExperimentWatcher != null)
                {
                    _currentExperimentWatcher.StopExperiment();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return null;
        }

        public string ResumeRun()
        {
            try
            {
                if (_currentExperimentWatcher != null)
                {
                    _currentExperimentWatcher.ResumeExperiment();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return null;
        }

        public string PauseRun()
        {
            try
            {
                if (_currentExperimentWatcher != null)
                {
                    _currentExperimentWatcher.PauseExperiment();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return null;
        }

        /// <summary>
        /// Stop detaches from MachineCollection first, so the device changes caused by closing the
        /// machines no longer touch _isDeviceConnected or _deviceSerialNumber.
        /// </summary>
        public void Stop()
        {
            if (!_isStarted)
            {
                return;
            }
            lock (_startStopLock)
            {
                MachineCollection.Instance.MachineChangeEvent -= MachineCollectionOnMachineChangeEvent;
                MachineCollection.Instance.StopStatusThread();
                List<Element> allConnectedMachines = MachineCollection.Instance.GetAllConnectedMachines();
                for (int i = 0; i < allConnectedMachines.Count; i++)
                {
                    Element element = allConnectedMachines[i];
                    if (element != null)
                    {
                        IMachine machine = element.Machine;
                        if (machine != null)
                        {
                            if (machine.CyclerStatus.HasValue)
                            {
                                // A LocalProtocolRunExit marker is written only for a machine
                                // running a local protocol. Each listed machine then gets a stop
                                // marker in its RIP directory before it is disposed.
                                if (machine.CyclerStatus.IsLocalProtocolRunning)
                                {
                                    Rip.CreateMarker(Path.Combine(machine.RipDirectory, "LocalProtocolRunExit"));
                                }
                            }
                            Rip.CreateMarker(Path.Combine(machine.RipDirectory, "stop"));
                            machine.Dispose();
                        }
                    }
                }
                MachineCollection.Instance.Close();

                // This runs after Close and signals the server only when
                // MachineCollection.BusyCount is 0. It can block for about ten minutes while it
                // waits for the process to exit.
                MaybeStopFlagshipServer();
                DeleteAllFilesInApplicationTempDirectory();
                // _isStarted turns false only after all teardown, which allows Start again.
                _isStarted = false;
            }
        }

        public void StartVirtualRun()
        {
            // Raises RunFinished with success and no info, without touching the instrument.
            FinishRun(true, null);
        }

        void FinishRun(bool isSuccess, string info)
        {
            if (RunFinished != null)
            {
                RunFinished(isSuccess, info);
            }
        }

        /// <summary>
        /// Builds the run parameters for one machine. Ramp rate 0, fast cycler mode, an empty Id
        /// and a NaN step temperature are fixed; volume and lid temperature come from the protocol,
        /// and lid force and position from the device. A null or busy machine yields parameters
        /// with only Machine set.
        /// </summary>
        PrepareRunInstrumentParameters GetInstrumentParameters(IMachine machine, Protocol2 protocol, IPlateSetup plate, RunOption runOption, ExperimentalDataConventions.PCRExperimentType type)
        {
            var instrumentParameters = new PrepareRunInstrumentParameters();
            instrumentParameters.Machine = machine;
            if ((machine != null) && !machine.IsBusy)
            {
                instrumentParameters.RampRate = 0.0;
                instrumentParameters.CyclerMode = CyclerMode.Fast;
                instrumentParameters.InstrumentDisplayName = machine.DisplayableName;
                instrumentParameters.Volume = protocol.Volume;
                instrumentParameters.LidTemperature = protocol.LidTemperature;
                instrumentParameters.LidForce = machine.BaseUnitDevice.LidForce.ToString();
                instrumentParameters.LidPosition = machine.BaseUnitDevice.LidPosition.ToString();
                instrumentParameters.Id = string.Empty;
                instrumentParameters.StepTemperature = double.NaN;
                instrumentParameters.ExperimentType = type;
                // True when the block's maximum volume differs from the protocol volume; for
                // example, 50 against 25 gives true.
                instrumentParameters.SystemChangedSampleVolume = machine.BaseUnitDevice.AlphaId.MaximumVolume != protocol.Volume;
                PrepareRun.GetProtocolForInstrument(protocol, instrumentParameters);
                // This test reads instrumentParameters.Protocol as set up by
                // GetProtocolForInstrument on the line above.
                if (instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock && instrumentParameters.Protocol.IsRealTime)
                {
                    var setup2 = plate as PlateSetup2;
                    // For real-time runs the parameters receive a clone of the plate, not the
                    // caller's object. The plate must be a PlateSetup2 here.
                    instrumentParameters.Plate = (setup2.Clone() as IPlateSetup);
                }
                // StartRun passes RunAtComputer, so StartAtInstrument is false for its runs.
                instrumentParameters.StartAtInstrument = runOption == RunOption.RunAtInstrument;
            }
            return instrumentParameters;
        }
        
        /// <summary>
        /// Groups the validation results of the one machine by message. Failed results give an
        /// error text that blocks the run. Results that are neither Success nor FileNotFound are
        /// warnings, shown in an OK/Cancel box only when nothing failed. An empty list, or one with
        /// only Success and FileNotFound results, returns null.
        /// </summary>
        string ProcessValidationResults(PrepareRunInstrumentParameters instrumentParameters)
        {
            if (instrumentParameters.ValidationResultsList.Count == 0)
            {
                return null;
            }

            // The dictionary holds only this run's machine under its display name, so each name
            // list below gets one entry per matching result.
            var instrumentResults = new Dictionary<string, List<Results>>();
            instrumentResults.Add(instrumentParameters.Machine.DisplayableName, instrumentParameters.ValidationResultsList);

            var failedResults = new Dictionary<string, List<string>>();
            var warningResults = new Dictionary<string, List<string>>();
            List<string> instrumentNames = null;
            IEnumerator<string> enumerator = instrumentResults.Keys.GetEnumerator();
            while (enumerator.MoveNext())
            {
                string current = enumerator.Current;
                List<Results> validationResults = instrumentResults[current];
                if (validationResults != null)
                {
                    foreach (Results results in validationResults)
                    {
                        if (results != null)
                        {
                            // Example: two failed results with message "M" give failedResults["M"]
                            // = [name, name], shown as "(name, name)".
                            if (results.IsFailed())
                            {
                                if (failedResults.ContainsKey(results.Message))
                                {
                                    List<string> failedInstrumentNames = failedResults[results.Message];
                                    if (failedInstrumentNames == null)
                                    {
                                        failedInstrumentNames = new List<string>();
                                    }
                                    failedInstrumentNames.Add(current);
                                    instrumentNames = failedInstrumentNames;
                                }
                                else
                                {
                                    instrumentNames = new List<string>();
                                    instrumentNames.Add(current);
                                    failedResults.Add(results.Message, instrumentNames);
                                }
                            }
                            else if (!results.ResultCode.Equals(ResultCode.Success) && (!results.ResultCode.Equals(ResultCode.FileNotFound)))
                            {
                                if (warningResults.ContainsKey(results.Message))
                                {
                                    List<string> warningInstrumentNames = warningResults[results.Message];
                                    if (warningInstrumentNames == null)
                                    {
                                        warningInstrumentNames = new List<string>();
                                    }
                                    warningInstrumentNames.Add(current);
                                    instrumentNames = warningInstrumentNames;
                                }
                                else
                                {
                                    instrumentNames = new List<string>();
                                    instrumentNames.Add(current);
                                    warningResults.Add(results.Message, instrumentNames);
                                }
                            }
                        }
                    }
                }
            }
            // Each failed message becomes one line, and the lines are joined by
            // Environment.NewLine. The warning branch below is then skipped.
            if (failedResults.Count > 0)
            {
                var errorText = new StringBuilder();
                IEnumerator<string> keys = failedResults.Keys.GetEnumerator();
                while (keys.MoveNext())
                {
                    string message = keys.Current;
                    var joinedNames = new StringBuilder();
                    instrumentNames = failedResults[message];
                    if (instrumentNames != null)
                    {
                        foreach (string name in instrumentNames)
                        {
                            if (joinedNames.Length > 0)
                            {
                                joinedNames.Append(", ");
                            }
                            joinedNames.Append(name);
                        }
                    }
                    if (errorText.Length > 0)
                    {
                        errorText.Append(Environment.NewLine);
                    }
                    // FormatString receives the message and the joined instrument names as
                    // arguments 0 and 1.
                    errorText.Append(StringUtility.FormatString("Возникли следующие ошибки при запуске постановки: {0} ({1})", new object[] { message, joinedNames.ToString() }));
                }
                return errorText.ToString();
            }
            if ((warningResults.Count <= 0) || (warningResults.Count <= 0))
            {
                return null;
            }
            var warningText = new StringBuilder();
            IEnumerator<string> warningKeys = warningResults.Keys.GetEnumerator();
            while (warningKeys.MoveNext())
            {
                string message = warningKeys.Current;
                var joinedNames = new StringBuilder();
                instrumentNames = warningResults[message];
                if (instrumentNames != null)
                {
                    foreach (string name in instrumentNames)
                    {
                        if (joinedNames.Length > 0)
                        {
                            joinedNames.Append(", ");
                        }
                        joinedNames.Append(name);
                    }
                }
                if (warningText.Length > 0)
                {
                    warningText.Append(Environment.NewLine);
                }
                // Warning lines use the same wording with a newline before the message, and are
                // joined like the error lines.
                warningText.Append(StringUtility.FormatString("Возникли следующие ошибки при запуске постановки:\n {0} ({1})", new object[] { message, joinedNames.ToString() }));
            }
            // OK lets the run go on. Cancel, closing the box, or having no NeedMessageShow
            // subscriber (DialogResult.None) refuses the run with a fixed message.
            if (ShowMessage(warningText.ToString(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question).Equals(DialogResult.OK))
            {
                return null;
            }
            return "Возникли ошибки при запуске постановки!";
        }

        /// <summary>
        /// The wells of the first Experiment are all removed, then one well is recreated for every
        /// geometry index from 0 to WellCount-1, named after the point at Position index + 1
        /// (positions are 1-based). Indexes without a matching point get a null sample name.
        /// ToDictionary throws if two points share a Position. Returns false, and leaves the plate
        /// untouched, when there is no Experiment.
        /// </summary>
        bool FillPlateSetup(PlateRunInfo info, PlateSetup2 plateSetup)
        {
            if (!plateSetup.Experiments.OfType<Experiment>().Any())
            {
                return false;
            }
            var experiment = plateSetup.Experiments.OfType<Experiment>().First();
            // RemoveWells receives a snapshot array rather than the live Wells collection.
            var wells = experiment.Wells.ToArray<Well>();
            experiment.RemoveWells(wells);
            experiment.ExperimentType = PlateSetupConventions.ExperimentTypes.Amplification;
            experiment.Number = 1;
            // The run id text becomes the experiment name; the type is fixed to amplification and
            // the number to 1.
            experiment.Name = info.RunId.ToString();
            var pointsByPosition = info.Points.ToDictionary(p => p.Position);


            for (int i = 0; i < plateSetup.Geometry.WellCount; i++)
            {
                string sampleName = null;
                PointInfo point;
                // Example: a point with Position 1 names well index 0. With WellCount 96, index 95
                // takes the point at Position 96, and points at Position 0 or above 96 are never
                // used.
                if (pointsByPosition.TryGetValue(i + 1, out point))
                {
                    sampleName = point.Name;
                }
                CreateWell(plateSetup, i, sampleName);
            }
            return true;
        }

        /// <summary>
        /// Creates the well at position, which is passed as both arguments of CreateWell, and gives
        /// it one Unknown sample per fluor of each experiment, with SampleId set to the position
        /// text. Example: position 5 in one experiment with two fluors gives two samples with
        /// SampleId "5". With several experiments, the same well gets the samples of each and is
        /// added to each.
        /// </summary>
        protected Well CreateWell(PlateSetup2 plateSetup, int position, string sampleName)
        {
            var well = plateSetup.CreateWell(position, position);
            well.WellName = sampleName;
            foreach (var experiment in plateSetup.Experiments.OfType<Experiment>())
            {
                foreach (var fluorophor in experiment.Fluors)
                {
                    var sample = plateSetup.CreateWellSample(1, fluorophor, well.OldWellIndex, well.PlateIndex, PlateSetupConventions.SampleType.Unknown);
                    sample.SampleId = position.ToString();
                    well.AddWellSample(sample);
                }
                experiment.AddWell(well);
            }

            return well;
        }

        /// <summary>
        /// Only one watcher may exist at a time. All six handlers are attached before StartWatch,
        /// so events raised as soon as watching begins are already forwarded.
        /// </summary>
        void StartExperimentWatcher(PrepareRunInstrumentParameters instrumentParameters)
        {
            if (_currentExperimentWatcher != null)
            {
                throw new InvalidOperationException("Only one experiment is alowed at one moment.");
            }
            _currentExperimentWatcher = new ExperimentWatcher(instrumentParameters);
            _currentExperimentWatcher.RunFinished += CurrentExperimentWatcherRunFinished;
            _currentExperimentWatcher.RunPaused += CurrentExperimentWatcherRunPaused;
            _currentExperimentWatcher.RunResumed += CurrentExperimentWatcherRunResumed;
            _currentExperimentWatcher.RunStatusChanged += CurrentExperimentWatcherRunStatusChanged;
            _currentExperimentWatcher.MeasureDataChanged += CurrentExperimentMeasureDataChanged;
            _currentExperimentWatcher.NeedLog += CurrentExperimentWatcherOnNeedLog;
            _currentExperimentWatcher.StartWatch();
        }

        void CurrentExperimentWatcherOnNeedLog(string s)
        {
            // Watcher log lines go through Log and so get the loader prefix.
            Log(s);
        }

        void CurrentExperimentMeasureDataChanged(ExperimentWatcher experimentWatcher, PriviNorCfx96MeasureData priviNorCfx96MeasureData)
        {
            if (MeasureDataChanged != null)
            {
                MeasureDataChanged(priviNorCfx96MeasureData);
            }
        }

        void CurrentExperimentWatcherRunStatusChanged(ExperimentWatcher experimentWatcher, PriviNorCfx96ExperimentStatusData statusData)
        {
            if (RunStatusChanged != null)
            {
                RunStatusChanged(statusData);
            }
        }

        void CurrentExperimentWatcherRunResumed(ExperimentWatcher experimentWatcher)
        {
            if (RunResumed != null)
            {
                RunResumed(this, EventArgs.Empty);
            }
        }

        void CurrentExperimentWatcherRunPaused(ExperimentWatcher experimentWatcher)
        {
            if (RunPaused != null)
            {
                RunPaused(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The watcher is released before RunFinished is raised, so a RunFinished handler can call
        /// StartRun again without StartExperimentWatcher throwing.
        /// </summary>
        void CurrentExperimentWatcherRunFinished(ExperimentWatcher experimentWatcher, bool success, string error)
        {
            StopExperimentWatcher();
            if (RunFinished != null)
            {
                RunFinished(success, error);
            }
        }

        /// <summary>
        /// Stops watching, detaches every handler attached in StartExperimentWatcher and clears the
        /// field. A watcher must be present when this is called.
        /// </summary>
        void StopExperimentWatcher()
        {
            _currentExperimentWatcher.StopWatch();
            _currentExperimentWatcher.RunFinished -= CurrentExperimentWatcherRunFinished;
            _currentExperimentWatcher.RunPaused -= CurrentExperimentWatcherRunPaused;
            _currentExperimentWatcher.RunResumed -= CurrentExperimentWatcherRunResumed;
            _currentExperimentWatcher.RunStatusChanged -= CurrentExperimentWatcherRunStatusChanged;
            _currentExperimentWatcher.MeasureDataChanged -= CurrentExperimentMeasureDataChanged;
            _currentExperimentWatcher.NeedLog -= CurrentExperimentWatcherOnNeedLog;
            _currentExperimentWatcher = null;
        }
        #region Flagship server functions and event handlers

        /// <summary>
        /// Points an enumeration watcher at the connected-instruments folder, or at the simulated
        /// one in emulation. It then launches the flagship server if no process with its name runs,
        /// or adopts the first one found. Outside emulation, once the server runs, the watcher is
        /// asked for a fresh enumeration.
        /// </summary>
        private void MaybeStartFlagshipServer()
        {
            bool isServerRunning = false;
            string flagshipPath = string.Empty;
            bool isSimualtionMode = false;
            if (_isInEmulationMode)
            {
                isSimualtionMode = true;
            }

            try
            {
                // create flagship enumerator watcher
                flagshipPath = EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
                if (isSimualtionMode)
                {
                    flagshipPath = ApplicationPath.SimulatedConnectedInstrumentsFolderPath();
                }
                // The watched folder is kept apart, because flagshipPath is reused below for the
                // executable path and later for the enumerated folder.
                string watchedFolder = flagshipPath;
                if (!Directory.Exists(flagshipPath))
                {
                    Directory.CreateDirectory(flagshipPath);
                }
                NewEnumerationInfoEventHandler eventHandlerDelegate = EnumerationServiceHandler;
                // A second connect pass replaces the watcher of the first.
                if (m_WatcherFlagship != null)
                {
                    m_WatcherFlagship.EnumerationEvent -= eventHandlerDelegate;
                    m_WatcherFlagship.Dispose();
                }
                // The watcher reports the flagship connected-instruments file to
                // EnumerationServiceHandler as enumerations of RealTime blocks.
                m_WatcherFlagship = new EnumeratorWatcher(flagshipPath, ApplicationPath.FlagshipConnectedInstrumentsFilename(), Blocks.RealTime);
                m_WatcherFlagship.EnumerationEvent += eventHandlerDelegate;

                // get flagship process
                string flagshipServerName = ApplicationStateData.GetInstance[ApplicationStateData.Setting.FlagshipServerName].ToString();
                flagshipPath = Path.Combine(ApplicationPath.DirectoryPath, flagshipServerName);
                // The process is looked up by the configured server name without its extension,
                // which is the form Process.GetProcessesByName matches.
                Process[] processesFlagship = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(flagshipServerName));

                // A new process is launched only when none is found. A server that is already
                // running is reused with whatever arguments it was started with.
                if (processesFlagship.Length == 0)
                {
                    if (!isSimualtionMode)
                    {
                        // remove connected_instruments.flagship
                        string filepath = Path.Combine(watchedFolder, ApplicationPath.FlagshipConnectedInstrumentsFilename());
                        if (File.Exists(filepath))
                        {
                            FileUtilities.DeleteFile(filepath);
                        }
                    }

                    // build command line args
                    StringBuilder strBuild = new StringBuilder();

                    // The exit code is reset for the new process.
                    m_FlagshipServerExitCode = -1;
                    m_FlagshipServer = new Process();
                    m_FlagshipServer.StartInfo.FileName = flagshipPath;
                    if (!Directory.Exists(ApplicationPath.InstrumentDirectory))
                    {
                        Directory.CreateDirectory(ApplicationPath.InstrumentDirectory);
                    }
                    // The server receives six quoted arguments in this order: instrument
                    // directory, enumerated connected-instruments folder, connected-instruments
                    // file name, simulation flag, kill-activity flag and enclosure maximum
                    // temperature. Example: outside emulation the two flags are "False" "False",
                    // and an unset temperature is sent as "0".
                    strBuild.Append('\"');
                    strBuild.Append(ApplicationPath.InstrumentDirectory);
                    strBuild.Append('\"');
                    // The second argument is always the enumerated folder, even in emulation,
                    // where the watcher looks at the simulated folder instead.
                    flagshipPath = EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
                    if (!Directory.Exists(flagshipPath))
                    {
                        Directory.CreateDirectory(flagshipPath);
                    }
                    strBuild.Append(' ');
                    strBuild.Append('\"');
                    strBuild.Append(flagshipPath);
                    strBuild.Append('\"');
                    strBuild.Append(' ');
                    strBuild.Append('\"');
                    strBuild.Append(ApplicationPath.FlagshipConnectedInstrumentsFilename());
                    strBuild.Append('\"');
                    strBuild.Append(' ');
                    strBuild.Append('\"');
                    strBuild.Append(isSimualtionMode.ToString());
                    strBuild.Append('\"');

                    bool isKillActivity = false;
                    strBuild.Append(' ');
                    strBuild.Append('\"');
                    strBuild.Append(isKillActivity.ToString());
                    strBuild.Append('\"');

                    string maximumTemperature = ApplicationStateData.GetInstance[ApplicationStateData.Setting.CfxEnclosureMaximumTemperature];
                    if (string.IsNullOrEmpty(maximumTemperature))
                    {
                        maximumTemperature = "0";
                    }
                    strBuild.Append(' ');
                    strBuild.Append('\"');
                    strBuild.Append(maximumTemperature);
                    strBuild.Append('\"');

                    m_FlagshipServer.StartInfo.Arguments = strBuild.ToString();
                    m_FlagshipServer.StartInfo.CreateNoWindow = true;
                    m_FlagshipServer.StartInfo.UseShellExecute = false;
                    m_FlagshipServer.EnableRaisingEvents = true;

                    // remove the flagship shutdown marker
                    string filePath = Path.Combine(ApplicationPath.InstrumentDirectory, "shutdown");
                    // MaybeStopFlagshipServer creates this marker to ask the server to exit; it is
                    // removed before launch so the new server does not find it.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    // start the flagship product.
                    isServerRunning = m_FlagshipServer.Start();
                }
                else
                {
                    m_FlagshipServer = processesFlagship[0];
                    isServerRunning = true;
                }
            }
            catch (Exception)
            {
                // The exception is rethrown, and the finally block below still runs on the way
                // out.
                throw;
            }
            finally
            {
                // Emulation skips the enumeration request; there, MaybeUpdateEmulation feeds the
                // simulated files to MachineCollection.
                if (isServerRunning && !isSimualtionMode)
                {
                    m_WatcherFlagship.NewEnumeration();
                }
            }
        }

        /// <summary>
        /// Detaches and disposes the enumeration watcher. Then, only when no machine is busy, it
        /// asks the flagship server to exit through the shutdown marker and waits for it.
        /// Exceptions in the shutdown part are swallowed.
        /// </summary>
        private void MaybeStopFlagshipServer()
        {
            if (m_WatcherFlagship != null)
            {
                m_WatcherFlagship.EnumerationEvent -= EnumerationServiceHandler;
                m_WatcherFlagship.Dispose();
            }
            m_WatcherFlagship = null;

            if (MachineCollection.Instance.BusyCount == 0)
            {
                try
                {
                    try
                    {
                        if (m_FlagshipServer != null)
                        {
                            if (!m_FlagshipServer.HasExited)
                            {
                                // A server still running at shutdown is recorded with exit code
                                // 99.
                                m_FlagshipServerExitCode = 99;
                            }
                            if (!Directory.Exists(ApplicationPath.InstrumentDirectory))
                            {
                                Directory.CreateDirectory(ApplicationPath.InstrumentDirectory);
                            }
                            string filePath = Path.Combine(ApplicationPath.InstrumentDirectory, "shutdown");
                            if (!File.Exists(filePath))
                            {
                                FileStream stream = File.Open(filePath, FileMode.Create);
                                stream.Close();
                            }

                            // The wait polls every 250 ms. The do-while body runs 2401 times,
                            // since the post-decrement tests 2400 down to 0, so the longest wait
                            // is about 600 seconds.
                            int sleepInterval = 250; // ms
                            int attemptsCount = 2400;
                            string flagshipProcessName = Path.GetFileNameWithoutExtension(ApplicationStateData.GetInstance[ApplicationStateData.Setting.FlagshipServerName].ToString());
                            do
                            {
                                Process[] processesByName = Process.GetProcessesByName(flagshipProcessName);
                                if (processesByName.Length == 0)
                                {
                                    // When the process is gone, the method returns here. The
                                    // connected-instruments file below is therefore deleted only
                                    // after the wait runs out or an exception is swallowed.
                                    return;
                                }
                                else
                                {
                                    Thread.Sleep(sleepInterval);
                                }
                            }
                            while (attemptsCount-- > 0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Deletes the flagship connected-instruments file from the enumerated folder,
                    // if both the folder and the file exist.
                    string flagshipPath = EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
                    if (Directory.Exists(flagshipPath))
                    {
                        flagshipPath = Path.Combine(flagshipPath, ApplicationPath.FlagshipConnectedInstrumentsFilename());
                        if (File.Exists(flagshipPath))
                        {
                            FileUtilities.DeleteFile(flagshipPath);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Creates a new DiscoveryServer for the configured MiniOpticon server name on each call.
        /// Its enumerations are routed to EnumerationServiceHandler and its other event is ignored.
        /// Errors are swallowed, so Start goes on.
        /// </summary>
        public void MaybeStartMiniOpticonDiscoveryServer()
        {
            var newEnumerationInfoEventHandlerDelegate = new NewEnumerationInfoEventHandler(EnumerationServiceHandler);

            string miniOpticonServerName = ApplicationStateData.GetInstance[ApplicationStateData.Setting.MiniOpticonServerName].ToString();

            try
            {
                _miniOpticonDiscovery = new DiscoveryServer(miniOpticonServerName, newEnumerationInfoEventHandlerDelegate,
                    delegate(object o, EventArgs e) { });

                var minioProcessExists = _miniOpticonDiscovery.IsServerRunning;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// In emulation, reads each simulated connected-instruments file that exists and feeds its
        /// text to MachineCollection as an enumeration: MiniOpticon for the first path, RealTime
        /// for the second. waitForUpdate true applies it on this thread; false, which Start uses,
        /// queues it on the thread pool.
        /// </summary>
        void MaybeUpdateEmulation(bool waitForUpdate)
        {
            if (_isInEmulationMode)
            {
                var paths = new string[]
                {
                    Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(), ApplicationPath.MiniOpticonConnectedInstrumentsFilename()),
                    Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(), ApplicationPath.FlagshipConnectedInstrumentsFilename())
                };
                var blockTypes = new Blocks[] { Blocks.MiniOpticon, Blocks.RealTime };
                for (int i = 0; i < paths.Length; i++)
                {
                    if (File.Exists(paths[i]))
                    {
                        string content = string.Empty;
                        // FileShare.ReadWrite lets the file be read while another writer still
                        // holds it open.
                        using (var stream = File.Open(paths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                content = reader.ReadToEnd();
                            }
                        }

                        var args = new NewEnumerationInfoEventArgs(content, blockTypes[i]);
                        if (waitForUpdate)
                        {
                            MachineCollectionUpdate(args);
                        }
                        else
                        {
                            ThreadPool.QueueUserWorkItem(MachineCollectionUpdate, args);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves each enumeration off the watcher's or discovery server's thread onto the thread
        /// pool.
        /// </summary>
        void EnumerationServiceHandler(object sender, NewEnumerationInfoEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(MachineCollectionUpdate, e);
        }

        /// <summary>
        /// Null or empty enumeration text is ignored, so MachineCollection keeps its last list.
        /// </summary>
        void MachineCollectionUpdate(object stateInfo)
        {
            var enumerationInfo = stateInfo as NewEnumerationInfoEventArgs;
            if ((enumerationInfo.m_enumerationInfo != null) && (enumerationInfo.m_enumerationInfo.Length != 0))
            {
                MachineCollection.Instance.UpdateConnectedMachines(enumerationInfo);
            }
        }

        #endregion
        /// <summary>
        /// Opens an ExperimentalData2 file and labels its wells from usingPositions. It adds view
        /// settings that show sample names and select the used wells and every fluor, then writes
        /// the experimental data.
        /// </summary>
        public void UpdateDataFileForOpen(string filePath, List<DTMPosition> usingPositions)
        {
            var edo2 = OpenFile<ExperimentalData2>(filePath);
            var plateSetup = edo2.PlateSetup2Data;
            List<int> usingWells = new List<int>();
            List<int> usingFluors = new List<int>();

            if (plateSetup != null)
            {
                for (int plateIndex = 0; plateIndex < plateSetup.WellsCount; plateIndex++)
                {
                    // Each plate index takes the first position whose Key equals it. The condition
                    // text is its FullId, else its ReagentName, else empty, and each well gets a
                    // condition set, so unused wells are cleared to "". Example: keys 0 and 5 on a
                    // 96-well plate put 0 and 5 into usingWells and set empty text on the other
                    // 94.
                    var usingPosition = usingPositions.FirstOrDefault(o => o.Key == plateIndex);
                    string fullId = "";
                    if (usingPosition != default(DTMPosition))
                    {
                        usingWells.Add(plateIndex);
                        if (usingPosition.FullId != null)
                        {
                            fullId = usingPosition.FullId;
                        }
                        else if (usingPosition.ReagentName != null)
                        {
                            fullId = usingPosition.ReagentName;
                        }
                    }
                    plateSetup.SetSampleCondition(new List<int> { plateIndex }, fullId, false);
                }

                // Every fluor of the plate is selected. With no plate setup, both lists stay
                // empty.
                usingFluors = plateSetup.Fluors.Select(o => o.FluorId).ToList();
            }
            PersistableData dataBag = new PersistableData();
            PersistableData analysisControlSettings = new PersistableData();

            // One settings object, showing sample names in the well cells, is stored under each of
            // the six analysis panel keys.
            AnalysisPlateControlViewSettings viewSettings = new AnalysisPlateControlViewSettings(WellCellType.WellCellTextType.SampleName);

            analysisControlSettings.Add("m_PlateControl..m_LowerQuadrantsSplitContainer..m_MainSplitContainer.m_QuantitationPanel.m_QuantitationTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", viewSettings);
            analysisControlSettings.Add("m_PlateControl..m_LowerQuadrantsSplitContainer..m_MainSplitContainer.m_FsdPanel.m_FsdTabPage.m_TabControlForRemovedTabs.m_AnalysisTabs.DataAnalysisForm.", viewSettings);
            analysisControlSettings.Add("m_AnalysisPlateControl..m_LowerQuadrantsSplitContainer..m_MainSplitContainer.m_MeltCurvePanel.m_MeltCurveTabPage.m_TabControlForRemovedTabs.m_AnalysisTabs.DataAnalysisForm.", viewSettings);
            analysisControlSettings.Add("m_PlateControl..m_ControlPanelSplitContainer..m_MainSplitContainer.m_EndPointPanel.m_EndPointTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", viewSettings);
            analysisControlSettings.Add("m_PlateControl..m_LowerVerticalSplitContainer..m_MainHorizontalSplitContainer.allelicDiscriminationPanel1.m_AllelicDiscriminationTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", viewSettings);
            analysisControlSettings.Add("m_PlateControl..m_LeftSplitContainer..m_MainSplitContainer.M_QCAnalysisPanel.m_QCTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", viewSettings);

            dataBag.Add("controls", analysisControlSettings);

            // The selection starts from the used wells and fluors, and ReplaceWellSelections then
            // sets its wells to usingWells.
            var selection = new AnalysisSelection(new FluorWellSelection(usingWells, usingFluors), new GeneConditionSelection());

            selection.ReplaceWellSelections(usingWells);
            dataBag.Add("selections", selection);

            // The bag holds the panel settings under "controls" and the selection under
            // "selections", and is stored as the data's view settings before writing.
            edo2.SetViewSettings(dataBag);
            edo2.WriteExperimentalData();
        }

        /// <summary>
        /// Reads a data file according to its extension: EDOFileExtension or MyiQEDOFileExtension
        /// as ExperimentalData, MJTADFileExtension or EDO2FileExtension as ExperimentalData2. It
        /// then analyzes the first well group at the first data-reading step through
        /// PriviNorCfx96StandaloneAnalyzeEngine. Returns null when the file has no well group.
        /// </summary>
        public DataAnalysisEngine LoadDataFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            try
            {
                DiagnosticsLog diagnosticsLog = DiagnosticsLogService.GetService.GetDiagnosticsLog(WellKnownLogName.DiagLoggerConfig);
                DataAccessHelper dataAccessHelper = null;

                ListDictionary arguments = new ListDictionary();
                arguments.Clear();
                arguments.Add("DiagnosticsLogger", diagnosticsLog);

                string suffix = string.Empty;
                string mjtadFileExtension = PersistenceUtility.MJTADFileExtension;
                string edoFileExtension = PersistenceUtility.EDOFileExtension;
                string edo2FileExtension = PersistenceUtility.EDO2FileExtension;
                string myiQEdoFileExtension = PersistenceUtility.MyiQEDOFileExtension;

                // Check whether the file is PCRD or TAD
                if (fileName.EndsWith(edoFileExtension, StringComparison.InvariantCultureIgnoreCase) || fileName.EndsWith(myiQEdoFileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    suffix = edoFileExtension;
                }
                else if (fileName.EndsWith(mjtadFileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    suffix = mjtadFileExtension;
                }
                else if (fileName.EndsWith(edo2FileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    suffix = edo2FileExtension;
                }

                ExperimentalData data = null;
                object datainBag = null;
                if (fileName.EndsWith(PersistenceUtility.EDOFileExtension, StringComparison.InvariantCultureIgnoreCase) || fileName.EndsWith(PersistenceUtility.MyiQEDOFileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    datainBag = OpenFile<ExperimentalData>(fileName);
                    if (datainBag != null)
                    {
                        data = (ExperimentalData)datainBag;
                        // Only data read from the EDO extensions gets
                        // CompleteMappingFromLegacyVersion before use.
                        data.CompleteMappingFromLegacyVersion();
                        dataAccessHelper = new DataAccessHelper(data);

                        arguments.Add("OPD", suffix);
                        arguments.Add("EDO", datainBag);
                        arguments.Add("DataAccessHelper", dataAccessHelper);
                    }
                }
                else if (fileName.EndsWith(PersistenceUtility.MJTADFileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    datainBag = PersistenceUtility.PersistableDataStoreRead(fileName, typeof(ExperimentalData2));
                    if ((datainBag != null))
                    {
                        data = (ExperimentalData)datainBag;
                        dataAccessHelper = new DataAccessHelper(data);

                        arguments.Add("TAD", suffix);
                        arguments.Add("EDO", datainBag);
                        arguments.Add("DataAccessHelper", dataAccessHelper);
                    }
                }
                else if (fileName.EndsWith(PersistenceUtility.EDO2FileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    datainBag = PersistenceUtility.PersistableDataStoreRead(fileName, typeof(ExperimentalData2));
                    if ((datainBag != null))
                    {
                        data = (ExperimentalData)datainBag;
                        if (datainBag != null)
                        {
                            dataAccessHelper = new DataAccessHelper(data);

                            arguments.Add("PCRD", suffix);
                            arguments.Add("EDO", datainBag);
                            arguments.Add("DataAccessHelper", dataAccessHelper);
                        }
                    }
                }

                if (dataAccessHelper.WellGroupGuidStrings.Count == 0)
                {
                    return null;
                }

                string wellGroupGuidString = dataAccessHelper.WellGroupGuidStrings[0];
                // With no data-reading steps, the step number is -1.
                int stepNumber = dataAccessHelper.DataReadingStepNumbers.Length == 0 ? -1 : dataAccessHelper.DataReadingStepNumbers[0];
                int errorCount = 0;

                // errorCount is passed by reference for the engine to update; its value is not
                // read afterwards.
                DataAnalysisEngine analysis = PriviNorCfx96StandaloneAnalyzeEngine.StandAloneAnalyzeFile(fileName, wellGroupGuidString, stepNumber, -1, ref errorCount);
                arguments["DataAnalysis"] = analysis;
                arguments["DataAnalysisEngine"] = analysis;
                return analysis;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Turns a data file into results per fluor and per sample: grid size and threshold, and
        /// for each sample its id, plate index and type, plus the amplitude values, Ct and well
        /// color of the series at the same plate index. Returns null when the file has no well
        /// group or the analysis holds no PCRQuant under "MyPCRQuant1".
        /// </summary>
        public PriviNorCfx96ExperimentData ReadExperimentData(string filePath)
        {
            try
            {
                var analyzer = LoadDataFile(filePath);
                if (analyzer == null)
                {
                    return null;
                }

                var quant = analyzer["MyPCRQuant1"] as PCRQuant;
                if (quant != null)
                {
                    var experimentData = new PriviNorCfx96ExperimentData();

                    experimentData.RowCount = quant.WellGroupPlateSetup.RowsCount;
                    experimentData.ColumnCount = quant.WellGroupPlateSetup.ColumnsCount;

                    Dictionary<string, PriviNorCfx96FluorExperimentData> dataDic = new Dictionary<string, PriviNorCfx96FluorExperimentData>();
                    Dictionary<string, Dictionary<int, PriviNorCfx96SampleExperimentData>> samplesDataDic = new Dictionary<string, Dictionary<int, PriviNorCfx96SampleExperimentData>>();

                    var analysisControlSettings = new ListDictionary();
                    analysisControlSettings.Add("AnalysisMode", null);
                    analysisControlSettings.Clear();
                    // GetData is asked for the Ct detection algorithm and the IPCRData array. Only
                    // the array is read, and each of its entries becomes one fluor.
                    analysisControlSettings.Add("CtDetectionAlgorithm", null);
                    analysisControlSettings.Add("IPCRDataArray", null);
                    var lookup = quant.GetData(analysisControlSettings)["IPCRDataArray"] as IPCRData[];
                    if (lookup != null)
                    {
                        foreach (IPCRData data in lookup)
                        {
                            var fluorData = new PriviNorCfx96FluorExperimentData();
                            fluorData.FluorName = data.Fluorophor.FluorName;
                            fluorData.Threashold = data.Threshold;
                            var fDic = new Dictionary<int, PriviNorCfx96SampleExperimentData>();
                            // Fluor names must be unique, and plate indexes unique within a fluor,
                            // or Dictionary.Add throws.
                            samplesDataDic.Add(data.Fluorophor.FluorName, fDic);
                            // Each fluor name is also written to the console.
                            Console.WriteLine("FLUOR: {0}", data.Fluorophor.FluorName);
                            foreach (var sample in data.WellSamples)
                            {
                                var sampleData = new PriviNorCfx96SampleExperimentData();
                                sampleData.SampleId = sample.SampleId;
                                sampleData.PlateIndex = sample.PlateIndex;
                                sampleData.SampleType = sample.WellSampleType;

                                fluorData.Samples.Add(sampleData);

                                // A series is matched to a sample by plate index. When no series
                                // matches, FluorValues, Ct and Color are left at their defaults.
                                ISeries series = data.SeriesArray.FirstOrDefault(o => o.WellPlateIndex == sample.PlateIndex);
                                if (series != null)
                                {
                                    sampleData.FluorValues = series.AmplitudeVector.ScalarArray.ToArray();
                                    sampleData.Ct = series.Ct;
                                    // The color is written as eight hex digits of the ARGB value;
                                    // for example, opaque red gives "#FFFF0000".
                                    sampleData.Color = string.Format("#{0:X8}", series.WellColor.ToArgb());
                                }

                                fDic.Add(sample.PlateIndex, sampleData);
                            }

                            dataDic.Add(data.Fluorophor.FluorName, fluorData);
                            experimentData.Fluors.Add(fluorData);
                        }
                    }

                    return experimentData;
                }
            }
            catch (Exception er)
            {
                // The message is logged at debug level, and the exception is rethrown with its
                // stack trace kept.
                ApplicationLogger.Debug(string.Format("er.message == {0}", er.Message));
                throw;
            }

            return null;
        }

        #region IO
        /// <summary>
        /// Returns null for a missing file. Otherwise it returns the read result cast to TData: a
        /// read error is rethrown, and a result of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        TData OpenFile<TData>(string filename) where TData : class
        {
            var result = default(TData);
            if (File.Exists(filename))
            {
                try
                {
                    result = (TData)PersistenceUtility.PersistableDataStoreRead(filename, typeof(TData));
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            else
            {
                return default(TData);
            }

            return result;
        }

        

        Protocol2 ReadProtocolFile(string fileName)
        {
            // Null when the protocol file does not exist.
            return OpenFile<Protocol2>(fileName);
        }

        PlateSetup2 ReadPlateSetupFile(string fileName)
        {
            // Null when the plate setup file does not exist.
            return OpenFile<PlateSetup2>(fileName);
        }
        #endregion // IO

        public string GetInstrumentFolder()
        {
            // Returns the enumerated folder, not the simulated one, even in emulation.
            return EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
        }

        public int GetConnectedMachinesCount()
        {
            // Reports MachineCollection.Count, not the GetAllConnectedMachines list that Start and
            // StartRun use.
            return MachineCollection.Instance.Count;
        }

        #region Methods

        #region Log

        void Log(string message)
        {
            // Example: Log("x") sends "PriviNorCfx96DriverLoader: x", and LogError("x") sends
            // "PriviNorCfx96DriverLoader: ERROR: x".
            if (NeedLog != null)
            {
                NeedLog(string.Format("PriviNorCfx96DriverLoader: {0}", message));
            }
        }

        void LogError(string errorMessage)
        {
            Log(string.Format("ERROR: {0}", errorMessage));
        }

        void LogException(Exception exception, string additionalData)
        {
            if (string.IsNullOrEmpty(additionalData))
            {
                Log(string.Format("EXCEPTION: {0}", FormatException(exception)));
            }
            else
            {
                // The formatted exception goes inside the parentheses and the extra text after the
                // colon, as in "EXCEPTION ({System.IO.IOException}, Message=...): while loader
                // starting".
                Log(string.Format("EXCEPTION ({0}): {1}", FormatException(exception), additionalData));
            }
        }

        string FormatException(Exception exception)
        {
            // Doubled braces produce literal braces around the type name. Inner exceptions are
            // formatted recursively, so each nesting level adds an InnerException=[ ... ] block,
            // and the innermost one ends in null.
            return string.Format("{{{0}}}, Message=\"{1}\", StackTrace=\"{2}\", InnerException=[ {3} ]",
                exception.GetType().FullName,
                exception.Message,
                exception.StackTrace,
                exception.InnerException == null ? "null" : FormatException(exception.InnerException));
        }

        #endregion // Log

        #region Show MessageBox

        DialogResult ShowMessage(string message, MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon)
        {
            if (NeedMessageShow != null)
            {
                return NeedMessageShow(message, messageBoxButtons, messageBoxIcon);
            }
            // With no host subscribed this is DialogResult.None, which ProcessValidationResults
            // treats like Cancel.
            return DialogResult.None;
        }

        #endregion // Show MessageBox

        #region Copy files

        /// <summary>
        /// Passes the temp directory to DirectoryUtils.DeleteDirectory if it exists. Errors are
        /// swallowed so that Stop can finish.
        /// </summary>
        void DeleteAllFilesInApplicationTempDirectory()
        {
            try
            {
                var info = new DirectoryInfo( ApplicationPath.TempDirectory);
                if (info.Exists)
                {
                    DirectoryUtils.DeleteDirectory(info);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the logo image from the install folder's documentation into an Images folder
        /// under the shared documents path, only when it is not there yet. Errors are ignored, so
        /// Start goes on.
        /// </summary>
        static void CopyFilesToSharedDocFolder()
        {
            try
            {
                var imagesPath = Path.Combine(ApplicationPath.AllUsersSharedDocumentsPath(), "Images");
                if (!Directory.Exists(imagesPath))
                {
                    Directory.CreateDirectory(imagesPath);
                }
                if (!File.Exists(Path.Combine(imagesPath, "PriviNor_logo_small.gif")))
                {
                    File.Copy(Path.Combine(ApplicationPath.DirectoryPath, "Documentation\\Images\\PriviNor_logo_small.gif"), Path.Combine(imagesPath, "PriviNor_logo_small.gif"), true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the embedded resource named after file, with its extension replaced by ext, into
        /// file itself, replacing its content. Example: file "instruments.dat" with ext "xml" looks
        /// up a resource containing "instruments.xml" and writes it to instruments.dat plus a
        /// trailing newline. No matching resource writes nothing, and write errors are swallowed.
        /// </summary>
        void CreateSimulatedFile(string file, string ext)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentNullException("file");
            }
            if (string.IsNullOrEmpty(ext))
            {
                throw new ArgumentNullException("ext");
            }
            string item = Path.GetFileName(Path.ChangeExtension(file, ext));
            Stream resourceStream = GetResourceStream(item);
            if (resourceStream != null)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(resourceStream))
                    {
                        string content = reader.ReadToEnd();
                        using (FileStream stream = File.Open(file, FileMode.Create))
                        {
                            using (TextWriter writer = new StreamWriter(stream))
                            {
                                writer.WriteLine(content);
                                writer.Flush();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the first manifest resource whose full name contains res anywhere, so a short
        /// name can match a longer resource name. Returns null when none matches.
        /// </summary>
        Stream GetResourceStream(string res)
        {
            if (string.IsNullOrEmpty(res))
            {
                throw new ArgumentNullException("res");
            }
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string[] manifestResourceNames = executingAssembly.GetManifestResourceNames();
            foreach (string str in manifestResourceNames)
            {
                if (str.IndexOf(res) >= 0)
                {
                    return executingAssembly.GetManifestResourceStream(str);
                }
            }
            return null;
        }

        #endregion // Copy files
        #endregion // Methods
    }
}
