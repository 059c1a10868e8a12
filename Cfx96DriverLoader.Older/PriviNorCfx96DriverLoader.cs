/*
 * Connects to one thermal cycler through the machine collection library, runs a protocol on it,
 * and reads back stored experiment data. Start subscribes to machine change events, sets up
 * emulation if asked, starts or reuses the external server process and a discovery server, then
 * polls the connected-machine list until the wanted serial number appears; Stop disposes the
 * machines and shuts the server down. StartRun reads the protocol and plate-setup files, fills the
 * plate from the run info, checks the instrument's state and the validation results, starts the
 * run through RunManager, and hands the run to a single ExperimentWatcher. That watcher's events
 * are raised again as this object's events, and pause, resume and stop calls are passed to it. Log
 * text and questions for the user go out through the NeedLog and NeedMessageShow events, so a host
 * that subscribes to neither sees no log and gets DialogResult.None.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PriviNor.Common.Enumeration;
using PriviNor.PCR.Analysis;
using PriviNor.PCR.Data;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.Machine;
using PriviNor.PCR.RunControl;
using PriviNor.PCR.UserControls.Analysis;
using PriviNor.Persistence;
using PriviNor.UserManagement;
using PriviNor.WinCE.PCR.InstrumentData;
using PriviNor.WinCE.Persistence;
using Cfx96DriverLoader.DataExchange;
using Cfx96DriverLoader.Emulation;
using CommonLib;
using DeviceDriverLib.RunInfos;
using PriviNor.Common;
using PriviNor.Common.DiagnosticsLogger;
using CalculationLib;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.Common.Xml;
using PriviNor.PCR.UserControls.WellCellType;
using PriviNor.WinCE.PCR.RemoteCommands;

namespace Cfx96DriverLoader
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a host in another application domain calls it through a
    /// proxy; InitializeLifetimeService below sets how long that proxy stays usable.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96DriverLoader : MarshalByRefObject, ICfxDriverManager
    {
        private bool _isInEmulationMode;
        /// <summary>
        /// Serial number of the one instrument this loader works with. It may be empty, in which
        /// case Start and the machine change handler pick the only connected machine and store its
        /// serial here. In emulation, Start replaces it with the simulated serial.
        /// </summary>
        private string _deviceSerialNumber;

        /// <summary>
        /// Reads _isDeviceConnected, which Start sets after a successful connect and the machine
        /// change handler updates on each change in the machine list.
        /// </summary>
        public bool IsDeviceConnected => _isDeviceConnected;

        /// <summary>
        /// RunFinished, RunPaused, RunResumed, RunStatusChanged and MeasureDataChanged are raised
        /// again from the current ExperimentWatcher's events; RunStarted is raised by StartRun
        /// itself once the watcher is running, and StartVirtualRun raises RunFinished directly.
        /// </summary>
        public event Action<bool, string> RunFinished;
        public event EventHandler RunPaused;
        public event EventHandler RunResumed;
        public event EventHandler RunStarted;
        public event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;

        public event Action<PriviNorCfx96MeasureData> MeasureDataChanged;
        /// <summary>
        /// Lets the host show a message box and return the user's choice; with no subscriber
        /// ShowMessage returns DialogResult.None, which ProcessValidationResults treats as the user
        /// declining to continue.
        /// </summary>
        public event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;

        /// <summary>
        /// Every log line passes through Log and arrives here with the class-name prefix; with no
        /// subscriber the text is dropped.
        /// </summary>
        public event Action<string> NeedLog;

        /// <summary>
        /// Each new instance initializes the shared application logger at debug level.
        /// </summary>
        public PriviNorCfx96DriverLoader()
        {
            ApplicationLogger.Initialize(LogLevel.DEBUG);
        }

        /// <summary>
        /// A zero InitialLeaseTime, set while the lease is still in its initial state, makes the
        /// remoting lease infinite, so the proxy is not disconnected however long the host stays
        /// idle between calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            var lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            lease.RenewOnCallTime = TimeSpan.FromSeconds(0);
            lease.InitialLeaseTime = TimeSpan.FromSeconds(0);
            return lease;
        }

        #region Interface Methods

        /// <summary>
        /// Timeout in milliseconds for one connect try; with two tries, Start can wait about 20
        /// seconds in total before it reports failure.
        /// </summary>
        private int _connectionTimeout = 10000;
        private bool _isDeviceConnected = false;
        /// <summary>
        /// Holds at most one watcher. StartExperimentWatcher sets it, and it is cleared only when
        /// that watcher reports the run finished; PauseRun, ResumeRun and StopRun do nothing while
        /// it is null.
        /// </summary>
        private ExperimentWatcher _currentExperimentWatcher = null;
        /// <summary>
        /// Lets only one Start or Stop body run at a time.
        /// </summary>
        private readonly object _startStopLock = new object();
        /// <summary>
        /// Start sets this to true on success and also after a failed connect or an exception, so
        /// that Stop still runs its teardown; Stop resets it to false. The early return when no
        /// users exist leaves it false.
        /// </summary>
        private bool _isStarted = false;

        /// <summary>
        /// Returns true only when the instrument is found. It returns false when there are no
        /// users, when both connect tries fail, or when an exception is caught, and it throws if
        /// Start already ran without a Stop.
        /// </summary>
        public bool Start(bool isInEmulationMode, string deviceSerialNumber)
        {
            if (_isStarted)
            {
                throw new InvalidOperationException("Already started");
            }
            lock (_startStopLock)
            {


            Log("Start() started...");

            _deviceSerialNumber = deviceSerialNumber;

            // The handler is subscribed before any server is started, so change events raised
            // while the loop below is still polling are already handled.
            MachineCollection.Instance.MachineChangeEvent += MachineCollectionOnMachineChangeEvent; // Для получения наступления события подключения/отключения устройства

            try
            {

                // Чтобы все работало в эмуляции: MaybeStartFlagshipServer и MaybeUpdateEmulation
                // читают этот флаг (настройки приложения во время работы только для чтения)
                _isInEmulationMode = isInEmulationMode;

                // При работе в Flagship соединение с инструментом CFX96 происходит через раннее созданный сервер общения с инструментом Flagship. Необходимо отключить в Flagship сервере эмуляцию, а в Mono использовать эмуляцию - за это отвечает _isSimulationInstrument флаг.
                if (_isInEmulationMode)
                {
                    ApplicationStateData.GetInstance[ApplicationStateData.Setting.REF_50_PercentCartridgeUsed] = false.ToString(); // Флаг для Mono
                    // This fixed simulated serial replaces whatever the caller passed. It is the
                    // same serial that EmulationBuilder registers below, so the polling loop looks
                    // for the instrument the emulation creates.
                    _deviceSerialNumber = "CFX96-SIM00";
                }


                int userCount = UserAdminManager.Instance.UsersList.Count;
                if (userCount == 0)
                {
                    LogError("User can not be initialized.");
                    // This path returns before _isStarted is set, and Stop would return at once,
                    // so the subscription has to be removed here.
                    MachineCollection.Instance.MachineChangeEvent -= MachineCollectionOnMachineChangeEvent;
                    return false;
                }

                if (ApplicationStateData.GetInstance.CanDoRealTime)
                {
                    FileUtilities.CopyFluorConfigFile();
                    FileUtilities.CopyIstConfigFile();
                }
                // Any failure while copying is swallowed inside, so it never stops Start.
                CopyFilesToSharedDocFolder();


                // Runs at most two connect tries. For example, if try 1 times out, counter becomes
                // 2 and the servers and emulation are set up again; if try 2 also times out,
                // counter becomes 3, which is above MaxCounter, and the failure branch below runs.
                int counter = 1;
                Stopwatch stopwatch = new Stopwatch();
                const int MaxCounter = 2;
                while (counter <= MaxCounter)
                {
                    Log($"Try №{counter} connect to device with serial number \"{_deviceSerialNumber}\".");


                    // On each try the server process is reused if one is already running, and the
                    // enumeration watcher is replaced.
                    MaybeStartFlagshipServer(); // запускаем Flagship сервер
                    MaybeStartMiniOpticonDiscoveryServer();

                    // With false, any emulation files found are handed to the machine collection
                    // on thread-pool threads, so the machines can appear only while the loop below
                    // is already polling.
                    MaybeUpdateEmulation(false);


                    if (_isInEmulationMode)
                    {
                        Log("Initialize emulationMode...");
                        var builder = new EmulationBuilder();
                        builder.AddCfx96Instrument(_deviceSerialNumber);
                        builder.WriteSimulatedConnectedInstruments();
                    }

                    // The stopwatch is reset for each try, so the second try waits as long as the
                    // first.
                    stopwatch.Restart();
                    // Stays true unless a timeout or an ambiguous machine list sets it to false.
                    bool successConnect = true;
                    if (!String.IsNullOrEmpty(_deviceSerialNumber))
                    {
                        // Loops with no pause, reading the connected-machine list until one
                        // machine carries the wanted serial or the per-try timeout has passed.
                        while (!MachineCollection.Instance.GetAllConnectedMachines().Any(o => o.SerialNumber.SerialNumber == _deviceSerialNumber))
                        {
                            if (stopwatch.Elapsed.TotalMilliseconds > _connectionTimeout)
                            {
                                stopwatch.Stop();
                                LogError("Can not connect to device.");
                                successConnect = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        Log("DeviceSerialNumber is not set. Try to connect to the first device.");
                        // With no serial given, the loop waits for any machine; afterwards a
                        // machine is chosen only if exactly one is connected.
                        while (!MachineCollection.Instance.GetAllConnectedMachines().Any())
                        {
                            if (stopwatch.Elapsed.TotalMilliseconds > _connectionTimeout)
                            {
                                stopwatch.Stop();
                                LogError("Can not connect to device.");
                                successConnect = false;
                                break;
                            }
                        }

                        // After a timeout the list is empty, so the else branch below finds no
                        // first machine and logs the failure a second time.
                        if (MachineCollection.Instance.GetAllConnectedMachines().Count > 1)
                        {
                            LogError("DeviceSerialNumber is not set. More then one connected devices found. Can'not choose automatically.");
                            successConnect = false;
                        }
                        else
                        {
                            Element firstMachine = MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault();
                            if (firstMachine == null)
                            {
                                successConnect = false;
                                LogError("Can not connect to device.");
                            }
                            else
                            {
                                Log($"DeviceSerialNumber is not set. Choose device with serial number \"{firstMachine.SerialNumber.SerialNumber}\".");
                                // The chosen serial is stored, so later tries, StartRun and the
                                // change handler all work with this machine.
                                _deviceSerialNumber = firstMachine.SerialNumber.SerialNumber;
                            }
                        }
                    }

                    if (successConnect)
                    {
                        // Start sets the connected flag only here; after that, only the change
                        // handler changes it.
                        _isDeviceConnected = successConnect;
                        stopwatch.Stop();
                        break;
                    }

                    counter++;
                }

                // The counter is above MaxCounter only when both tries ended without the break
                // above.
                if (counter > MaxCounter)
                {
                    LogError($"FAILED to connect to device with serial number \"{_deviceSerialNumber}\".");
                    // Marked as started even on failure, so that Stop removes the event
                    // subscription and shuts down the server process started above.
                    _isStarted = true;
                    return false;
                }
                else
                {
                    Log($"Connected to device with serial number \"{_deviceSerialNumber}\".");
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "while loader starting");
                // As after a failed connect: Stop tears down what was started.
                _isStarted = true;
                return false;
            }

            Log("Start() completed.");
            _isStarted = true;
            return true;
            }
        }

        /// <summary>
        /// Works out the connection state again from the full connected-machine list on every
        /// change, instead of from the event arguments.
        /// </summary>
        private void MachineCollectionOnMachineChangeEvent(object sender, EventArgs args)
        {
            Log("MachineCollectionOnMachineChangeEvent started.");

            if (String.IsNullOrEmpty(_deviceSerialNumber))
            {
                // With no serial set, more than one machine means none can be chosen; exactly one
                // machine is adopted and its serial is fixed for all later events and runs.
                if (MachineCollection.Instance.GetAllConnectedMachines().Count > 1)
                {
                    Log("DeviceSerialNumber is not set, but devices count > 1. Can't choose.");
                    _isDeviceConnected = false;
                }
                else
                {
                    Element firstMachine = MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault();
                    if (firstMachine != null)
                    {
                        _deviceSerialNumber = firstMachine.SerialNumber.SerialNumber;
                        Log($"DeviceSerialNumber is not set. Connected to the first device \"{_deviceSerialNumber}\"");
                        _isDeviceConnected = true;
                    }
                    else
                    {
                        Log($"DeviceSerialNumber is not set. No devices found.");
                        _isDeviceConnected = false;
                    }
                }
            }
            else
            {
                // With a serial set, the flag simply follows whether that serial is in the list;
                // the branches below only choose which transition to log.
                bool newStatus = MachineCollection.Instance.GetAllConnectedMachines().Any(o => o.SerialNumber.SerialNumber == _deviceSerialNumber);
                if (newStatus && !_isDeviceConnected)
                {
                    Log($"Connected to device \"{_deviceSerialNumber}\".");
                }
                else if (!newStatus)
                {
                    if (_isDeviceConnected)
                    {
                        Log($"Disconnected from device \"{_deviceSerialNumber}\".");
                    }
                    else
                    {
                        Log($"Can not connect to device \"{_deviceSerialNumber}\".");
                    }
                }

                _isDeviceConnected = newStatus;
            }

            Log("MachineCollectionOnMachineChangeEvent completed.");
        }

        /// <summary>
        /// Returns null once the run and its watcher have started, or otherwise a message for the
        /// user; it throws ArgumentNullException when any of the three paths is null or empty. The
        /// checks run in a fixed order, and the first one that fails decides the message.
        /// </summary>
        public string StartRun(PlateRunInfo runInfo, string protocolFilePath, string plateSetupFilePath, string pathToResults)
        {
            if (string.IsNullOrEmpty(protocolFilePath)) throw new ArgumentNullException("protocolFilePath");
            if (string.IsNullOrEmpty(plateSetupFilePath)) throw new ArgumentNullException("plateSetupFilePath");
            if (string.IsNullOrEmpty(pathToResults)) throw new ArgumentNullException("pathToResults");

            // A missing file yields null from OpenFile.
            var protocol = ReadProtocolFile(protocolFilePath);
            var plateSetup = ReadPlateSetupFile(plateSetupFilePath);
            // OpenFile returns null for a file that does not exist, so either missing file ends
            // the call here.
            if (protocol == null || plateSetup == null)
            {
                return "Файл протокола или плашки не найден.";
            }

            // Rebuilds the wells of the plate's first experiment from runInfo before the plate is
            // put into the instrument parameters below.
            FillPlateSetup(runInfo, plateSetup);

            // Looks the machine up by the serial chosen during Start or by the change handler;
            // after a disconnect it is not in the list and the call ends here.
            var device = MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault(o => o.SerialNumber.SerialNumber == _deviceSerialNumber);
            if (device == null)
            {
                return MessagesRes.InstrumentNotFound;
            }

            if (device.Machine.CyclerStatus.IsLidOpen)
            {
                return MessagesRes.LidOpen;
            }

            var instrumentParameters = GetInstrumentParameters(device.Machine, protocol, plateSetup, default(RunOption), ExperimentalDataConventions.PCRExperimentType.Standard);

            if (instrumentParameters == null)
            {
                return MessagesRes.UnknownError;
            }

            // A base unit with the CFX2 cycler product id is accepted only when its alpha id is
            // the 96-well two-colour real-time one.
            if (instrumentParameters.Machine.BaseUnitDevice.ProductId.Equals(CommApi.c_CFX2Cycler_PID) && !instrumentParameters.Machine.BaseUnitDevice.AlphaId.AlphaIdNumber.Equals(AlphaId.c_96RealTime2Color))
            {
                return MessagesRes.NotAValidInstrumentOrBlock;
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
            if (instrumentParameters.Machine.CyclerStatus.HasValue)
            {
                // The self-test error numbers are checked only when cycler status is available,
                // and, for a MiniOpticon block, only while its server is running. A nonzero ORM
                // post-self-test number matters only for a real-time protocol.
                if (instrumentParameters.Machine.BaseUnitDevice.BlockType != Blocks.MiniOpticon ||
                    instrumentParameters.Machine.CyclerStatus.IsServerRunning)
                {
                    if (instrumentParameters.Machine.CyclerStatus.Hc12SelfTestErrorNumber != 0)
                    {
                        return "Error";
                    }
                    if (instrumentParameters.Protocol != null && instrumentParameters.Protocol.IsRealTime)
                    {
                        if (instrumentParameters.Machine.CyclerStatus.OrmPostSelfTestErrorNumber != 0)
                        {
                            return "Error";
                        }
                    }
                }
            }

            // Both PrepareRun checks run before ProcessValidationResults reads
            // instrumentParameters.ValidationResultsList. Failures there come back as the returned
            // text; warnings make the user choose whether to go on.
            PrepareRun.ValidateRunParameters(instrumentParameters);
            PrepareRun.ValidateFirmwareVersion(instrumentParameters);
            string checkError = ProcessValidationResults(instrumentParameters);

            if (!String.IsNullOrEmpty(checkError))
            {
                return checkError;
            }
            if (protocol.IsRealTime && instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock)
            {
                // The lid force and lid position strings were filled in by GetInstrumentParameters
                // from this machine's BaseUnitDevice and are parsed back case-insensitively.
                // Enum.Parse throws for a name that is not in the enum, and that exception leaves
                // StartRun.
                if (!string.IsNullOrEmpty(instrumentParameters.LidForce))
                {
                    var lidForce = (RemoteCommand.LidForceOptions)Enum.Parse(typeof(RemoteCommand.LidForceOptions), instrumentParameters.LidForce, true);
                    if (lidForce != instrumentParameters.Machine.BaseUnitDevice.LidForce)
                    {
                        return "Открыта крышка";
                    }
                }
                if (!string.IsNullOrEmpty(instrumentParameters.LidPosition))
                {
                    var lidPosition = (RemoteCommand.LidPositions)Enum.Parse(typeof(RemoteCommand.LidPositions), instrumentParameters.LidPosition, true);
                    if (lidPosition != instrumentParameters.Machine.BaseUnitDevice.LidPosition)
                    {
                        return "Открыта крышка";
                    }
                }
            }
            if (protocol.IsRealTime && instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock)
            {// Проверка открыт ли файл для записи
                string error;
                if (RunManager.IsDataFileUsed(pathToResults, out error))
                {
                    return "Файл данных уже используется.";
                }
            }
            // pathToResults was checked as non-empty at the top, so DataFileName is always set to
            // it here.
            if (!String.IsNullOrEmpty(pathToResults))
            { instrumentParameters.DataFileName = pathToResults; }

            // Because DataFileName has just been set to a non-empty path, the last part of this
            // condition holds, and RunManager.StartRun is called on every path that gets this far.
            if (!protocol.IsRealTime || !instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock ||
                !string.IsNullOrEmpty(instrumentParameters.DataFileName))
            {
                instrumentParameters.MJPlateSetupFilename = string.Empty;

                var result =
                    RunManager.StartRun(instrumentParameters, string.Empty, string.Empty);
                if (result.IsFailed())
                {
                    return result.Message;
                }
            }

            // The data file name is copied onto the machine only when the parameters report that
            // the run started.
            if (instrumentParameters.RunStarted)
            {
                var wells = new ArrayList();
                string warnings;
                if (instrumentParameters.Plate != null)
                {
                    PrepareRun.GetPlateInformation(instrumentParameters.Plate, out warnings, out wells);
                }
                instrumentParameters.Machine.RunDataFile = instrumentParameters.DataFileName;
            }

            // StartExperimentWatcher throws if an earlier watcher is still set; a watcher is
            // cleared only when its run finishes.
            StartExperimentWatcher(instrumentParameters);
            if (RunStarted != null) RunStarted(this, EventArgs.Empty);

            return null;
        }


        public string NextStep()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }

            return null;
        }


        public string NextCycle()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null, or the message of an error from the watcher; with no active run this
        /// does nothing.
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
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }

        /// <summary>
        /// As with StopRun, the call goes to the current watcher, any exception becomes the
        /// returned message, and with no active run nothing happens.
        /// </summary>
        public string ResumeRun()
        {
            try
            {
                if (_currentExperimentWatcher != null)
                {
                    _currentExperimentWatcher.ResumeExperiment();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Same pattern as ResumeRun: null on success or with no run, otherwise the exception
        /// message from the watcher.
        /// </summary>
        public string PauseRun()
        {
            try
            {
                if (_currentExperimentWatcher != null)
                {
                    _currentExperimentWatcher.PauseExperiment();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Does nothing unless Start has run. The teardown order is: remove the change
        /// subscription, stop the status thread, write markers and dispose each machine, close the
        /// collection, stop the server process, and delete the temp directory.
        /// </summary>
        public void Stop()
        {
            if (!_isStarted)
            {
                return;
            }

            lock (_startStopLock)
            {
                // Для получения наступления события подключения/отключения устройства
                MachineCollection.Instance.MachineChangeEvent -= MachineCollectionOnMachineChangeEvent;

                MachineCollection.Instance.StopStatusThread();


                List<Element> machines = MachineCollection.Instance.GetAllConnectedMachines();
                int instrumentCount = machines.Count;

                foreach (var machine in machines)
                {
                    if (machine != null)
                    {
                        IMachine imachine = machine.Machine;
                        if (imachine != null)
                        {
                            if (imachine.CyclerStatus.HasValue)
                            {
                                if (imachine.CyclerStatus.IsLocalProtocolRunning)
                                {
                                    // A machine that is running a local protocol first gets a
                                    // marker named "LocalProtocolRunExit" in its rip directory;
                                    // every machine with a Machine object then gets a "stop"
                                    // marker before it is disposed.
                                    Rip.CreateMarker(Path.Combine(imachine.RipDirectory, "LocalProtocolRunExit"));
                                }
                            }
                            Rip.CreateMarker(Path.Combine(imachine.RipDirectory, "stop"));
                            imachine.Dispose();
                        }
                    }
                }

                MachineCollection.Instance.Close();


                // This can block for up to about ten minutes while it waits for the server process
                // to exit.
                MaybeStopFlagshipServer();
                DeleteAllFilesInApplicationTempDirectory();
                _isStarted = false;
            }
        }

        /// <summary>
        /// Raises RunFinished with success and no message at once, without contacting the
        /// instrument or creating a watcher.
        /// </summary>
        public void StartVirtualRun()
        {
            FinishRun(true, null);
        }
        #endregion



        private void FinishRun(bool isSuccess, string info)
        {
            if (RunFinished != null)
                RunFinished(isSuccess, info);
        }

        /// <summary>
        /// Only Machine is set when the machine is null or busy; every other field keeps its
        /// default, and StartRun's later state checks run against that mostly empty object.
        /// </summary>
        private PrepareRunInstrumentParameters GetInstrumentParameters(IMachine machine, Protocol2 protocol, IPlateSetup plate, RunOption runOption, ExperimentalDataConventions.PCRExperimentType type)
        {
            var instrumentParameters = new PrepareRunInstrumentParameters
            {
                Machine = machine
            };

            if (machine != null && !machine.IsBusy)
            {
                instrumentParameters.RampRate = 0;
                instrumentParameters.CyclerMode = CyclerMode.RunProtocol;
                instrumentParameters.InstrumentDisplayName = machine.DisplayableName;
                instrumentParameters.Volume = protocol.Volume;
                instrumentParameters.LidTemperature = protocol.LidTemperature;

                instrumentParameters.LidForce = machine.BaseUnitDevice.LidForce.ToString();
                instrumentParameters.LidPosition = machine.BaseUnitDevice.LidPosition.ToString();
                instrumentParameters.Id = string.Empty;
                instrumentParameters.StepTemperature = Double.NaN;
                instrumentParameters.ExperimentType = type;
                // True when the protocol volume differs from the block's maximum volume; for
                // example, a protocol volume of 20 on a block whose maximum is 50 gives true.
                instrumentParameters.SystemChangedSampleVolume = machine.BaseUnitDevice.AlphaId.MaximumVolume != protocol.Volume;

                // The next line reads instrumentParameters.Protocol, so this call has to set it.
                PrepareRun.GetProtocolForInstrument(protocol, instrumentParameters);
                if (instrumentParameters.Machine.BaseUnitDevice.IsRealTimeBlock && instrumentParameters.Protocol.IsRealTime)
                {
                    // For a real-time block and protocol, the plate must be a PlateSetup2 that is
                    // also an MJPlateSetup; any other plate makes the Clone call fail.
                    var mjPlateSetupOld = plate as PlateSetup2;
                    instrumentParameters.Plate = ((MJPlateSetup)mjPlateSetupOld).Clone() as IPlateSetup;



                    var plateSetupName = ((IPersistable)instrumentParameters.Plate).Header.FullyQualifiedName;
                }

                // Starting at instrument
                instrumentParameters.StartAtInstrument = runOption == RunOption.StartRunImmediatelyAtInstrument;
            }

            return instrumentParameters;
        }

        /// <summary>
        /// Process PrepareRun validation results and returns error if exists
        /// </summary>
        private string ProcessValidationResults(PrepareRunInstrumentParameters instrumentParameters)
        {
            // An empty validation list means nothing to report, and no message is shown.
            if (instrumentParameters.ValidationResultsList.Count == 0)
            {
                return null;
            }

            // The dictionary has one key, this machine's displayable name, so each message lists
            // just that name. Two failed results with messages A and B give two lines, "...: A
            // (name)" and "...: B (name)"; the same message failing twice gives "A (name, name)".
            Dictionary<string, List<Results>> validationResultDictionary = new Dictionary<string, List<Results>>();
            validationResultDictionary.Add(instrumentParameters.Machine.DisplayableName, instrumentParameters.ValidationResultsList);

            Dictionary<string, List<string>> failedValidationResultDictionary = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> warningValidationResultDictionary = new Dictionary<string, List<string>>();

            List<string> queueList = null;

            foreach (string instrumentName in validationResultDictionary.Keys)
            {
                List<Results> results = validationResultDictionary[instrumentName];
                if (results == null)
                {
                    continue;
                }

                foreach (Results ValidationResult in results)
                {
                    if (ValidationResult == null)
                    {
                        continue;
                    }

                    // QueueList element for instrument name.
                    if (ValidationResult.IsFailed())
                    {
                        if (failedValidationResultDictionary.ContainsKey(ValidationResult.Message))
                        {
                            queueList = failedValidationResultDictionary[ValidationResult.Message];
                            if (queueList == null) queueList = new List<string>();
                            queueList.Add(instrumentName);
                        }
                        else
                        {
                            queueList = new List<string>();
                            queueList.Add(instrumentName);
                            failedValidationResultDictionary.Add(ValidationResult.Message, queueList);
                        }
                    }
                    else if (!(ValidationResult.ResultCode.Equals(ResultCode.NothingToReport) || ValidationResult.ResultCode.Equals(ResultCode.OK)))
                    {
                        if (warningValidationResultDictionary.ContainsKey(ValidationResult.Message))
                        {
                            queueList = warningValidationResultDictionary[ValidationResult.Message];
                            if (queueList == null) queueList = new List<string>();
                            queueList.Add(instrumentName);
                        }
                        else
                        {
                            queueList = new List<string>();
                            queueList.Add(instrumentName);
                            warningValidationResultDictionary.Add(ValidationResult.Message, queueList);
                        }
                    }
                }
            }

            // Any failure wins: its text is returned, and the warnings are never shown to the
            // user.
            if (failedValidationResultDictionary.Count > 0)
            {
                StringBuilder validationResultBuilder = new StringBuilder();
                foreach (string resultHeader in failedValidationResultDictionary.Keys)
                {
                    StringBuilder result = new StringBuilder();
                    queueList = failedValidationResultDictionary[resultHeader];
                    if (queueList != null)
                    {
                        foreach (string name in queueList)
                        {
                            if (result.Length > 0)
                            {
                                result.Append(", ");
                            }

                            result.Append(name);
                        }
                    }

                    if (validationResultBuilder.Length > 0)
                    {
                        validationResultBuilder.Append(Environment.NewLine);
                    }

                    validationResultBuilder.Append(StringUtility.FormatString("Возникли следующие ошибки при запуске постановки: {0} ({1})", resultHeader, result.ToString()));
                }

                return validationResultBuilder.ToString();
            }

            if (warningValidationResultDictionary.Count > 0)
            {
                // Ask user to continue
                StringBuilder validationResultBuilder = new StringBuilder();
                foreach (string resultHeader in warningValidationResultDictionary.Keys)
                {
                    StringBuilder pendingMessageForUser = new StringBuilder();
                    queueList = warningValidationResultDictionary[resultHeader];
                    if (queueList != null)
                    {
                        foreach (string name in queueList)
                        {
                            if (pendingMessageForUser.Length > 0)
                            {
                                pendingMessageForUser.Append(", ");
                            }

                            pendingMessageForUser.Append(name);
                        }
                    }

                    if (validationResultBuilder.Length > 0)
                    {
                        validationResultBuilder.Append(Environment.NewLine);
                    }

                    validationResultBuilder.Append(StringUtility.FormatString("Возникли следующие ошибки при запуске постановки:\n {0} ({1})", resultHeader, pendingMessageForUser.ToString()));
                }

                // Only an OK answer lets the run go on. Cancel, or None when no host handles
                // NeedMessageShow, returns the fixed error text.
                if (ShowMessage(validationResultBuilder.ToString(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question).Equals(DialogResult.OK))
                {
                    return null;
                }

                return "Возникли ошибки при запуске постановки!";
            }

            return null;
        }

        #region Copied from PlateSetup and ExperimentSetup
        /// <summary>
        /// Put experiment conditions into existing current plate setup
        /// </summary>
        private bool FillPlateSetup(PlateRunInfo info, PlateSetup2 plateSetup)
        {
            // Returns false, and leaves the plate unchanged, when the plate has no Experiment.
            if (!plateSetup.Experiments.OfType<Experiment>().Any()) return false;

            var experiment = plateSetup.Experiments.OfType<Experiment>().First();
            var wells = experiment.Wells.ToArray();
            // All existing wells of the first experiment are removed, so the plate holds only the
            // wells created below.
            experiment.RemoveWells(wells);
            experiment.ExperimentType = PlateSetupConventions.ExperimentTypes.Other;

            experiment.Number = 1;
            experiment.Name = info.RunId.ToString();

            // ToDictionary throws ArgumentException when two points share a Position.
            var pointInfoDict = info.Points.ToDictionary(p => p.Position);

            PointInfo pointInfo;
            // Every position in the plate geometry gets a well. For example, on a 96-well plate
            // with points at positions 0 and 5, those two wells get the point names and the other
            // 94 get a null name; points whose positions are outside the geometry are ignored.
            for (int k = 0; k < plateSetup.Geometry.WellCount; k++)
            {
                string sampleName = null;
                if (pointInfoDict.TryGetValue(k, out pointInfo))
                {
                    sampleName = pointInfo.Name;
                }
                CreateWell(plateSetup, k, sampleName);
            }

            return true;
        }

        /// <summary>
        /// Create a well at position and add it to the current plate and experiment if existing
        /// </summary>
        /// <param name="position">
        /// Position to which to assign well
        /// </param>
        /// <returns>
        /// Created well
        /// </returns>
        protected Well CreateWell(PlateSetup2 plateSetup, Int32 position, string sampleName)
        {
            // The same position is passed as both arguments of CreateWell.
            var well = plateSetup.CreateWell(position, position);
            well.WellName = sampleName;
            
            // Create wellsample
            foreach (var experiment in plateSetup.Experiments.OfType<Experiment>())
            {
                // Each Experiment gets one Unknown well sample per fluor, with the position as its
                // SampleId; position 7 in an experiment with two fluors gives two samples with
                // SampleId "7". The well is then added to that experiment.
                foreach (var fluor in experiment.Fluors)
                {
                    var ws = plateSetup.CreateWellSample(1, fluor, well.OldWellIndex, well.PlateIndex, PlateSetupConventions.SampleType.Unknown);
                    ws.SampleId = position.ToString();
                    well.AddWellSample(ws);
                }
                
                experiment.AddWell(well);
            }


            return well;
        }
        #endregion

        #region ExperimentSetup

        /// <summary>
        /// All six handlers are attached before StartWatch, so no event raised as soon as watching
        /// begins is missed.
        /// </summary>
        private void StartExperimentWatcher(PrepareRunInstrumentParameters instrumentParameters)
        {
            if (_currentExperimentWatcher != null)
                throw new InvalidOperationException("Only one experiment is alowed at one moment.");

            _currentExperimentWatcher = new ExperimentWatcher(instrumentParameters);
            _currentExperimentWatcher.RunFinished += CurrentExperimentWatcherRunFinished;
            _currentExperimentWatcher.RunPaused += CurrentExperimentWatcherRunPaused;
            _currentExperimentWatcher.RunResumed += CurrentExperimentWatcherRunResumed;
            _currentExperimentWatcher.RunStatusChanged += CurrentExperimentWatcherRunStatusChanged;
            _currentExperimentWatcher.MeasureDataChanged += CurrentExperimentMeasureDataChanged;
            _currentExperimentWatcher.NeedLog += CurrentExperimentWatcherOnNeedLog;
            _currentExperimentWatcher.StartWatch();
        }

        private void CurrentExperimentWatcherOnNeedLog(string s)
        {
            Log(s);
        }

        /// <summary>
        /// The watcher argument is dropped; only the data is raised to subscribers.
        /// </summary>
        private void CurrentExperimentMeasureDataChanged(ExperimentWatcher experimentWatcher, PriviNorCfx96MeasureData priviNorCfx96MeasureData)
        {
            if (MeasureDataChanged != null)
            {
                MeasureDataChanged(priviNorCfx96MeasureData);
            }
        }

        private void CurrentExperimentWatcherRunStatusChanged(ExperimentWatcher experimentWatcher, PriviNorCfx96ExperimentStatusData statusData)
        {
            if (RunStatusChanged != null)
            {
                RunStatusChanged(statusData);
            }
        }

        private void CurrentExperimentWatcherRunResumed(ExperimentWatcher experimentWatcher)
        {
            if (RunResumed != null)
            {
                RunResumed(this, EventArgs.Empty);
            }
        }

        private void CurrentExperimentWatcherRunPaused(ExperimentWatcher experimentWatcher)
        {
            if (RunPaused != null)
            {
                RunPaused(this, EventArgs.Empty);
            }
        }

        private void CurrentExperimentWatcherRunFinished(ExperimentWatcher experimentWatcher, bool success, string error)
        {
            // The watcher is detached and cleared before RunFinished is raised, so a RunFinished
            // handler can call StartRun again without hitting the one-experiment check.
            StopExperimentWatcher();

            if (RunFinished != null)
            {
                RunFinished(success, error);
            }
        }

        /// <summary>
        /// Expects a current watcher. Its only caller is the finish handler, which runs while a
        /// watcher is set.
        /// </summary>
        private void StopExperimentWatcher()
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
        #endregion

        #region Enumerator

        /// <summary>
        /// Watches the enumeration folder for changes to the connected-instruments file; it is
        /// replaced on each connect try and disposed by MaybeStopFlagshipServer.
        /// </summary>
        private EnumeratorWatcher m_WatcherFlagship;
        /// <summary>
        /// Either a process launched by MaybeStartFlagshipServer or the first already-running
        /// process with the configured name.
        /// </summary>
        private Process m_FlagshipServer;

        /// <summary>
        /// Set to -1 when a server is launched and to 99 when MaybeStopFlagshipServer finds the
        /// server still running.
        /// </summary>
        private int m_FlagshipServerExitCode;
        /// <summary>
        /// Picks the folder to watch (the simulated folder in emulation, otherwise the enumerated
        /// folder), creates it if needed and replaces the watcher. It then reuses a running server
        /// process, or launches one with its folder and flag arguments. A fresh enumeration is
        /// asked for only outside emulation and only when the launch or reuse succeeded.
        /// </summary>
        private void MaybeStartFlagshipServer()
        {
            bool retVal = false;
            string serverName = string.Empty;


            bool isSimMode = false;
            // Simulation is the mode Start was given.
            if (_isInEmulationMode)
            {
                isSimMode = true;
            }

            try
            {
                serverName = EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
                if (isSimMode)
                {
                    serverName = ApplicationPath.SimulatedConnectedInstrumentsFolderPath();
                }

                string enumeratedConnectedInstrumentsFolderName = serverName;



                if (!Directory.Exists(serverName))
                {
                    Directory.CreateDirectory(serverName);
                }


                NewEnumerationInfoEventHandler newEnumerationInfoEventHandler = new NewEnumerationInfoEventHandler(EnumerationServiceHandler);

                // A second connect try replaces the watcher of the first.
                if (m_WatcherFlagship != null)
                {
                    // The handler being removed is a new delegate for the same method; delegate
                    // equality compares target and method, so the old subscription is still
                    // removed.
                    m_WatcherFlagship.EnumerationEvent -= newEnumerationInfoEventHandler;
                    m_WatcherFlagship.Dispose();
                }

                // Starting enumerator watcher thread - Cfx
                m_WatcherFlagship = new EnumeratorWatcher(
                    serverName,
                    ApplicationPath.FlagshipConnectedInstrumentsFilename(),
                    Blocks.Flagship);
                m_WatcherFlagship.EnumerationEvent += new NewEnumerationInfoEventHandler(newEnumerationInfoEventHandler);



                string serverProcess = ApplicationStateData.GetInstance[ApplicationStateData.Setting.FlagshipServer].ToString();
                serverName = Path.Combine(ApplicationPath.DirectoryPath, serverProcess);

                // Matches running processes by the configured file name without its extension. A
                // match is reused as it is, so the arguments built below apply only to a server
                // launched here.
                Process[] flagshipServers = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(serverProcess));
                if (flagshipServers.Length == 0)
                {

                    // The connected-instruments file is deleted before a launch only outside
                    // emulation.
                    if (!isSimMode)
                    {
                        // Need to clean out "m_SimulatorHelper.GetSimulatedFile" file if it exists because
                        // FlagshipServer will fail its exit check and will not start.
                        string fileLocation = Path.Combine(enumeratedConnectedInstrumentsFolderName,
                            ApplicationPath.FlagshipConnectedInstrumentsFilename());
                        if (File.Exists(fileLocation))
                        {
                            FileUtilities.DeleteFile(fileLocation);
                        }
                    }

                    StringBuilder argBuilder = new StringBuilder();
                    m_FlagshipServerExitCode = -1;
                    m_FlagshipServer = new Process();
                    m_FlagshipServer.StartInfo.FileName = serverName;

                    // Create {x}:\Program Files\PriviNor\CFX96_Flagship\Instrument
                    if (!Directory.Exists(ApplicationPath.InstrumentDirectory))
                    {
                        Directory.CreateDirectory(ApplicationPath.InstrumentDirectory);
                    }

                    // Add all parameters to process call.
                    argBuilder.Append('\"');
                    argBuilder.Append(ApplicationPath.InstrumentDirectory);
                    argBuilder.Append('\"');

                    // Create Any
                    serverName = EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
                    // serverName now points at the non-simulated enumerated folder, so even in
                    // emulation the server gets that folder, while the watcher above watches the
                    // simulated one.
                    if (!Directory.Exists(serverName))
                    {
                        Directory.CreateDirectory(serverName);
                    }

                    argBuilder.Append(' ');
                    argBuilder.Append('\"');
                    argBuilder.Append(serverName);
                    argBuilder.Append('\"');
                    argBuilder.Append(' ');
                    argBuilder.Append('\"');
                    argBuilder.Append(ApplicationPath.FlagshipConnectedInstrumentsFilename());
                    argBuilder.Append('\"');
                    argBuilder.Append(' ');
                    argBuilder.Append('\"');
                    argBuilder.Append(isSimMode.ToString());
                    argBuilder.Append('\"');
                    bool isKillActivity = false;
                    argBuilder.Append(' ');
                    argBuilder.Append('\"');
                    argBuilder.Append(isKillActivity.ToString());
                    argBuilder.Append('\"');
                    string port = ApplicationStateData.GetInstance[ApplicationStateData.Setting.FlagshipServerPort];
                    if (string.IsNullOrEmpty(port))
                    {
                        port = "0";
                    }

                    argBuilder.Append(' ');
                    argBuilder.Append('\"');
                    argBuilder.Append(port);
                    argBuilder.Append('\"');
                    m_FlagshipServer.StartInfo.Arguments = argBuilder.ToString();

                    // Shell execute has to be off for CreateNoWindow to take effect.
                    m_FlagshipServer.StartInfo.CreateNoWindow = true;
                    m_FlagshipServer.StartInfo.UseShellExecute = false;
                    m_FlagshipServer.EnableRaisingEvents = true;

                    // Clean the shutdown file because we should be the newest server. There should not be any messages
                    // in the shutdown queue for us to read.
                    string shutdown = Path.Combine(ApplicationPath.InstrumentDirectory, "shutdown");
                    if (File.Exists(shutdown)) File.Delete(shutdown);
                    // Process.Start returns true when a new process was started; its result is
                    // what allows the enumeration request in the finally block.
                    retVal = m_FlagshipServer.Start();
                }
                else
                {
                    m_FlagshipServer = flagshipServers[0];

                    retVal = true;
                }
            }
            catch (Exception)
            {
                // The exception leaves the method, but the finally block still runs; retVal is
                // still false then, so no enumeration is asked for.
                throw;
            }
            finally
            {
                if (retVal)
                {
                    if (!isSimMode)
                    {
                        // Start enumerator watcher and serve16.
                        m_WatcherFlagship.NewEnumeration();
                    }
                }
            }
        }

        private void MaybeStopFlagshipServer()
        {
            // The watcher is always detached here, even when the server is left running because a
            // machine is busy.
            if (m_WatcherFlagship != null)
            {
                m_WatcherFlagship.EnumerationEvent -= new NewEnumerationInfoEventHandler(EnumerationServiceHandler);
                m_WatcherFlagship.Dispose();
            }

            m_WatcherFlagship = null;

            // The server is shut down only when no machine in the collection is busy.
            if (MachineCollection.Instance.BusyCount == 0)
            {
                try
                {
                    try
                    {
                        string shutdownFile;
                        if (m_FlagshipServer != null)
                        {
                            if (!m_FlagshipServer.HasExited)
                            {
                                m_FlagshipServerExitCode = 99;
                            }

                            // Create {x}:\Program Files\PriviNor\CFX96_Flagship\Instrument
                            if (!Directory.Exists(ApplicationPath.InstrumentDirectory))
                            {
                                Directory.CreateDirectory(ApplicationPath.InstrumentDirectory);
                            }

                            shutdownFile = Path.Combine(ApplicationPath.InstrumentDirectory, "shutdown");
                            if (!File.Exists(shutdownFile))
                            {
                                // Opening with Create and closing at once leaves an empty file;
                                // only its presence matters.
                                using (FileStream fs = File.Open(shutdownFile, FileMode.Create))
                                {
                                }
                            }

                            // Wait 10 minutes for serve16 to respond.
                            int sleepLength = 250;
                            // 600000 / 250 gives 2400. Because the loop tests numTries-- after
                            // each pass, the process list is checked up to 2401 times, 250 ms
                            // apart.
                            int numTries = 600000 / sleepLength;
                            string serverProcess = Path.GetFileNameWithoutExtension(ApplicationStateData.GetInstance[ApplicationStateData.Setting.FlagshipServer].ToString());
                            do
                            {
                                if (Process.GetProcessesByName(serverProcess).Length == 0)
                                {
                                    // Exit here, we have killed flagship server.
                                    return;
                                }

                                Thread.Sleep(sleepLength);
                            }
                            while (numTries-- > 0);
                        }
                    }
                    catch (Exception)
                    {
                        // Eat the exception, indicating that the shutdown call failed.
                    }

                    // Kill enumeration file.
                    string instrumentListPath = EnumerationUtils.GetEnumeratedConnectedInstrumentsFolderName();
                    // Removes the connected-instruments file from the non-simulated enumerated
                    // folder; any error is swallowed by the outer catch.
                    if (Directory.Exists(instrumentListPath))
                    {
                        instrumentListPath = Path.Combine(instrumentListPath, ApplicationPath.FlagshipConnectedInstrumentsFilename());
                        if (File.Exists(instrumentListPath))
                        {
                            FileUtilities.DeleteFile(instrumentListPath);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // Miniopticon Discovery server
        private DiscoveryServer _miniOpticonDiscovery;

        /// <summary>
        /// Called on each connect try. Each call builds a new DiscoveryServer with the configured
        /// server name, routes its enumerations to the same handler as the server's watcher, and
        /// stores it in the field; a construction error is caught, so Start goes on.
        /// </summary>
        public void MaybeStartMiniOpticonDiscoveryServer()
        {
            NewEnumerationInfoEventHandler localEnumerationEvent = new NewEnumerationInfoEventHandler(EnumerationServiceHandler);
            bool retVal = false;
            string serverName = ApplicationStateData.GetInstance[ApplicationStateData.Setting.MiniOpticonServer].ToString();

            try
            {
                _miniOpticonDiscovery = new DiscoveryServer(serverName, localEnumerationEvent, (EventHandler)((o, e) => { }));
                retVal = _miniOpticonDiscovery.IsServerRunning;
            }
            catch (Exception)
            {
                retVal = false;
            }
        }

        /// <summary>
        /// Used only in emulation: reads each simulated connected-instruments file that exists and
        /// sends its contents to the machine collection, either on the calling thread
        /// (waitForUpdate true) or on thread-pool threads (false, as Start passes). A missing file
        /// is skipped.
        /// </summary>
        private void MaybeUpdateEmulation(bool waitForUpdate)
        {
            if (_isInEmulationMode)
            {
                string[] files = new string[]{
                    Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(),
                    ApplicationPath.MiniOpticonConnectedInstrumentsFilename()),
                    Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(),
                    ApplicationPath.FlagshipConnectedInstrumentsFilename())
                };

                // Matched to the files by index: the first file is the MiniOpticon list and the
                // second the Flagship list.
                Blocks[] blocks = new Blocks[]{ Blocks.MiniOpticon, Blocks.Flagship };
                for (int i = 0; i < files.Length; ++i)
                {
                    if (File.Exists(files[i]))
                    {
                        string content = string.Empty;
                        // FileShare.ReadWrite lets the file be read while another writer still has
                        // it open.
                        using (FileStream fs = File.Open(files[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs))
                            content = sr.ReadToEnd();

                        NewEnumerationInfoEventArgs e = new NewEnumerationInfoEventArgs(content, blocks[i]);
                        if (waitForUpdate)
                        {
                            this.MachineCollectionUpdate(e);
                        }
                        else
                        {
                            ThreadPool.QueueUserWorkItem(new WaitCallback(MachineCollectionUpdate), e);
                        }
                    }
                }
            }
        }

        private void EnumerationServiceHandler(object sender, NewEnumerationInfoEventArgs e)
        {
            // The update is moved to a thread-pool thread, so the thread that raised the event
            // returns at once.
            ThreadPool.QueueUserWorkItem(new WaitCallback(MachineCollectionUpdate), e);
        }

        private void MachineCollectionUpdate(object stateInfo)
        {
            NewEnumerationInfoEventArgs e = stateInfo as NewEnumerationInfoEventArgs;
            // Empty enumeration text is ignored, so an empty file never clears the machine list
            // through this path.
            if (e.m_enumerationInfo != null && e.m_enumerationInfo.Length > 0)
            {
                MachineCollection.Instance.UpdateConnectedMachines(e);
            }
        }

        #endregion

        #region Data exchange

        /// <summary>
        /// Opens the stored experiment file and renames every well from usingPositions. It then
        /// stores view settings that show sample names and select the used wells and all plate
        /// fluors, and writes the data back.
        /// </summary>
        public void UpdateDataFileForOpen(string filePath, List<DTMPosition> usingPositions)
        {
            var ee = OpenFile<ExperimentalData2>(filePath);
            var pp = ee.PlateSetup2Data;

            List<int> usingPlatePositions = new List<int>();
            List<int> usingFluorIds = new List<int>();
            if (pp != null)
            {
                // Перепись координат
                for (int plateIndex = 0; plateIndex < pp.WellsCount; plateIndex++)
                {
                    // The first position whose Key equals the well index is used. Its name is
                    // FullId if set, otherwise ReagentName, otherwise empty; a well with no entry
                    // gets an empty name and is not selected.
                    var point = usingPositions.FirstOrDefault(o => o.Key == plateIndex);
                    var name = "";
                    if (point != null)
                    {
                        usingPlatePositions.Add(plateIndex);

                        if (point.FullId != null)
                        {
                            name = point.FullId;
                        }
                        else if (point.ReagentName != null)
                        {
                            name = point.ReagentName;
                        }
                        
                    }
                    // Called for every well, so each sample name already in the file is replaced.
                    // With keys 0 and 3 in usingPositions, only wells 0 and 3 keep a name and are
                    // selected.
                    pp.SetSampleCondition(new List<int> { plateIndex }, name, false);

                }


                usingFluorIds = pp.Fluors.Select(o => o.FluorId).ToList();
            }


            var adp = new PriviNor.Common.Xml.PersistableData();
            var qpds = new PriviNor.Common.Xml.PersistableData();
            AnalysisPlateControlViewSettings apcvs = new AnalysisPlateControlViewSettings(WellCellTextType.SampleName);
            // The same settings object, which shows sample names in well cells, is registered
            // under six control-path keys.
            qpds.Add(@"m_PlateControl..m_LowerQuadrantsSplitContainer..m_MainSplitContainer.m_QuantitationPanel.m_QuantitationTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", apcvs);
            qpds.Add(@"m_PlateControl..m_LowerQuadrantsSplitContainer..m_MainSplitContainer.m_FsdPanel.m_FsdTabPage.m_TabControlForRemovedTabs.m_AnalysisTabs.DataAnalysisForm.", apcvs);
            qpds.Add(@"m_AnalysisPlateControl..m_LowerQuadrantsSplitContainer..m_MainSplitContainer.m_MeltCurvePanel.m_MeltCurveTabPage.m_TabControlForRemovedTabs.m_AnalysisTabs.DataAnalysisForm.", apcvs);
            qpds.Add(@"m_PlateControl..m_ControlPanelSplitContainer..m_MainSplitContainer.m_EndPointPanel.m_EndPointTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", apcvs);
            qpds.Add(@"m_PlateControl..m_LowerVerticalSplitContainer..m_MainHorizontalSplitContainer.allelicDiscriminationPanel1.m_AllelicDiscriminationTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", apcvs);
            qpds.Add(@"m_PlateControl..m_LeftSplitContainer..m_MainSplitContainer.M_QCAnalysisPanel.m_QCTabPage.m_MainTabControl.m_AnalysisTabs.DataAnalysisForm.", apcvs);
            adp.Add("controls", qpds);
            var fls = new PriviNor.PCR.Data.FluorWellSelection(usingPlatePositions, usingFluorIds);
            var asl = new PriviNor.PCR.Data.AnalysisSelection(fls, new GeneConditionSelection());
            // The selection is reset to exactly the used positions, whatever the
            // FluorWellSelection started with.
            asl.ReplaceWellSelections(usingPlatePositions);
            adp.Add("selections", asl);

            ee.SetViewSettings(adp);
            ee.WriteExperimentalData();
        }

        /// <summary>
        /// Picks the reader by file extension, case-insensitively. EDO and MyiQ EDO files load as
        /// ExperimentalData and are mapped from the legacy version; MJTAD and EDO2 files load as
        /// ExperimentalData2. An unknown extension, a file that cannot be read, or data with no
        /// well groups returns null.
        /// </summary>
        public DataAnalysisEngine LoadDataFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            try
            {
                var diagnosticsLog = DiagnosticsLogService.GetService.GetDiagnosticsLog(WellKnownLogName.DiagLoggerConfig);
                DataAccessHelper dataAccessHelper = null;
                ListDictionary analysisData = new ListDictionary();

                analysisData.Clear();
                analysisData.Add("DiagnosticsLogger", diagnosticsLog);

                string extensionKey = string.Empty;
                string mjtadFileExtension = PersistenceUtility.MJTADFileExtension;
                string edoFileExtension = PersistenceUtility.EDOFileExtension;
                string edo2FileExtension = PersistenceUtility.EDO2FileExtension;
                string eMyQfileExtension = PersistenceUtility.MyiQEDOFileExtension;
                // The comparison ignores case, so a name that ends in the upper-case form of an
                // extension still matches.
                if (fileName.EndsWith(edoFileExtension, StringComparison.InvariantCultureIgnoreCase) || fileName.EndsWith(eMyQfileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    extensionKey = edoFileExtension;
                }
                else if (fileName.EndsWith(mjtadFileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    extensionKey = mjtadFileExtension;
                }
                else if (fileName.EndsWith(edo2FileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    extensionKey = edo2FileExtension;
                }

                ExperimentalData variableData = null;
                ExperimentalData2 mjData = null;
                object dataObject = null;
                if (fileName.EndsWith(PersistenceUtility.EDOFileExtension, StringComparison.InvariantCultureIgnoreCase) || fileName.EndsWith(PersistenceUtility.MyiQEDOFileExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    dataObject = OpenFile<ExperimentalData>(fileName);
                    if (dataObject != null)
                    {
                        variableData = dataObject as ExperimentalData;
                        variableData.CompleteMappingFromLegacyVersion();
                        dataAccessHelper = new DataAccessHelper(variableData);
                        analysisData.Add("OPD", extensionKey);
                        analysisData.Add("EDO", dataObject);
                        analysisData.Add("DataAccessHelper", dataAccessHelper);
                    }
                }
                else
                {
                    if (fileName.EndsWith(PersistenceUtility.MJTADFileExtension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        dataObject = PersistenceUtility.PersistableDataStoreRead(fileName, typeof(ExperimentalData2));
                        if (dataObject != null)
                        {
                            variableData = dataObject as ExperimentalData;
                            dataAccessHelper = new DataAccessHelper(variableData);
                            analysisData.Add("TAD", extensionKey);
                            analysisData.Add("EDO", dataObject);
                            analysisData.Add("DataAccessHelper", dataAccessHelper);
                            mjData = variableData as ExperimentalData2;
                        }
                    }
                    else if (fileName.EndsWith(PersistenceUtility.EDO2FileExtension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        dataObject = PersistenceUtility.PersistableDataStoreRead(fileName, typeof(ExperimentalData2));
                        if (dataObject != null)
                        {
                            variableData = dataObject as ExperimentalData;

                            if (dataObject != null)
                            {
                                dataAccessHelper = new DataAccessHelper(variableData);
                                analysisData.Add("PCRD", extensionKey);
                                analysisData.Add("EDO", dataObject);
                                analysisData.Add("DataAccessHelper", dataAccessHelper);
                                mjData = dataObject as ExperimentalData2;
                            }
                        }
                    }
                }

                if (dataAccessHelper == null || dataAccessHelper.WellGroupGuidStrings.Count == 0)
                {
                    return null;
                }
                string wellGroupGuid = dataAccessHelper.WellGroupGuidStrings[0];
                // The analysis uses the first well group and the first data-reading step; steps
                // {3, 5} give 3, and no steps give -1.
                int stepNumber = dataAccessHelper.DataReadingStepNumbers.Length == 0 ? -1 : dataAccessHelper.DataReadingStepNumbers[0];
                int analysisMode = 0;

                var analysis = PriviNorCfx96StandaloneAnalyzeEngine.StandAloneAnalyzeFile(fileName, wellGroupGuid, stepNumber, -1, ref analysisMode);
                analysisData["DataAnalysis"] = analysis;
                analysisData["DataAnalysisEngine"] = analysis;

                return analysis;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns null when LoadDataFile returns null or when the analysis has no PCRQuant under
        /// "MyPCRQuant1". Otherwise it returns the plate size and, for each fluor, its samples with
        /// the amplitude values of the matching series.
        /// </summary>
        public PriviNorCfx96ExperimentData ReadExperimentData(string filePath)
        {
            try
            {
                DataAnalysisEngine analysis = LoadDataFile(filePath);
                if (analysis == null) return null;

                if (analysis["MyPCRQuant1"] is PCRQuant)
                {
                    PCRQuant pCRQuant = analysis["MyPCRQuant1"] as PCRQuant;

                    var res = new PriviNorCfx96ExperimentData
                    {
                        RowCount = pCRQuant.WellGroupPlateSetup.RowsCount,
                        ColumnCount = pCRQuant.WellGroupPlateSetup.ColumnsCount
                    };

                    var fluorDict = new Dictionary<string, PriviNorCfx96FluorExperimentData>();
                    var sampleDict = new Dictionary<string, Dictionary<int, PriviNorCfx96SampleExperimentData>>();

                    ListDictionary parameters = new ListDictionary();
                    parameters.Add("AnalysisMode", null);
                    // Clearing right after the first Add means only the two keys added below are
                    // requested.
                    parameters.Clear();
                    parameters.Add("CtDetectionAlgorithm", null);
                    parameters.Add("IPCRDataArray", null);
                    ListDictionary analysisParameters = pCRQuant.GetData(parameters);

                    var ipcrData = analysisParameters["IPCRDataArray"] as IPCRData[];
                    if (ipcrData != null)
                    {
                        foreach (var ipcr in ipcrData)
                        {
                            PriviNorCfx96FluorExperimentData fluorExp = new PriviNorCfx96FluorExperimentData
                            {
                                FluorName = ipcr.Fluorophor.FluorName
                            };


                            
                            var smpDict = new Dictionary<int, PriviNorCfx96SampleExperimentData>();
                            // Add throws ArgumentException if two entries share a fluor name; the
                            // inner Add likewise throws on a repeated plate index within one
                            // fluor.
                            sampleDict.Add(ipcr.Fluorophor.FluorName, smpDict);

                            Console.WriteLine("FLUOR: {0}", ipcr.Fluorophor.FluorName);
                            foreach (var sample in ipcr.WellSamples)
                            {
                                PriviNorCfx96SampleExperimentData sampleData = new PriviNorCfx96SampleExperimentData
                                {
                                    SampleId = sample.SampleId,
                                    PlateIndex = sample.PlateIndex,
                                    SampleType = sample.WellSampleType
                                };
                                fluorExp.Samples.Add(sampleData);

                                // The first series with the sample's plate index supplies the
                                // values; without one, FluorValues keeps its default.
                                var ch = ipcr.SeriesArray.FirstOrDefault(o => o.WellPlateIndex == sample.PlateIndex);
                                if (ch != null)
                                {
                                    sampleData.FluorValues = ch.AmplitudeVector.ScalarArray.ToArray();
                                }

                                smpDict.Add(sample.PlateIndex, sampleData);
                            }

                            fluorDict.Add(ipcr.Fluorophor.FluorName, fluorExp);

                            res.Fluors.Add(fluorExp);
                        }

                    }

                    return res;
                }
            }
            catch (Exception ex)
            {
                CommonLib.ApplicationLogger.Debug($"er.message == {ex.Message}");
                // The message is logged, and throw; sends the original exception on to the caller.
                throw;
            }
            return null;
        }


        /// <summary>
        /// A file that does not exist gives null. Read errors propagate, and stored data of another
        /// type makes the cast throw InvalidCastException.
        /// </summary>
        private TData OpenFile<TData>(string filename) where TData : class
        {
            if (File.Exists(filename))
            {
                try
                {
                    return (TData)PersistenceUtility.PersistableDataStoreRead(filename, typeof(TData));
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                return default(TData);
            }
        }

        private Protocol2 ReadProtocolFile(string fileName)
        {
            return OpenFile<Protocol2>(fileName);
        }

        private PlateSetup2 ReadPlateSetupFile(string fileName)
        {
            return OpenFile<PlateSetup2>(fileName);
        }
        #endregion

        #region Log and Messages

        /// <summary>
        /// Log("x") sends "PriviNorCfx96DriverLoader: x"; through LogError the same text becomes
        /// "PriviNorCfx96DriverLoader: ERROR: x".
        /// </summary>
        private void Log(string message)
        {
            if (NeedLog != null)
                NeedLog(String.Format("PriviNorCfx96DriverLoader: {0}", message));
        }

        private void LogError(string errorMessage)
        {
            Log(string.Format("ERROR: {0}", errorMessage));
        }

        private void LogException(Exception exception, string additionalData)
        {
            if (string.IsNullOrEmpty(additionalData))
            {
                Log(string.Format("EXCEPTION: {0}", FormatException(exception)));
            }
            else
            {
                // The formatted exception goes inside the parentheses and the context text follows
                // the colon.
                Log(string.Format("EXCEPTION ({0}): {1}", FormatException(exception), additionalData));
            }
        }

        /// <summary>
        /// Recurses through inner exceptions. The doubled braces print literal braces, so an
        /// exception with no inner one ends in "InnerException=[ null ]" and begins with its full
        /// type name in braces, such as "{System.InvalidOperationException}".
        /// </summary>
        private string FormatException(Exception exception)
        {
            return string.Format("{{{0}}}, Message=\"{1}\", StackTrace=\"{2}\", InnerException=[ {3} ]",
                exception.GetType().FullName, exception.Message, exception.StackTrace,
                exception.InnerException == null ? "null" : FormatException(exception.InnerException));
        }

        /// <summary>
        /// Returns the host's choice, or DialogResult.None when no handler is attached.
        /// </summary>
        private DialogResult ShowMessage(string message, MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon)
        {
            if (NeedMessageShow != null)
            {
                return NeedMessageShow(message, messageBoxButtons, messageBoxIcon);
            }

            return DialogResult.None;
        }

        #endregion

        /// <summary>
        /// Removes the whole application temp directory; any error is ignored, so Stop always
        /// reaches its end.
        /// </summary>
        private void DeleteAllFilesInApplicationTempDirectory()
        {
            try
            {
                var dirInfo = new DirectoryInfo(ApplicationPath.TempDirectory);
                if (dirInfo.Exists)
                {
                    DirectoryUtils.DeleteDirectory(dirInfo);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the logo only when the target file is missing, so an existing copy is kept; any
        /// error is swallowed and Start goes on.
        /// </summary>
        private static void CopyFilesToSharedDocFolder()
        {
            try
            {
                // We need Images folder under shared Documents folder in order to show splash screen images correctly
                string imagesDir = Path.Combine(ApplicationPath.AllUsersSharedDocumentsPath(), @"Images");
                if (!Directory.Exists(imagesDir))
                {
                    Directory.CreateDirectory(imagesDir);
                }

                if (!File.Exists(Path.Combine(imagesDir, @"PriviNor_logo_small.gif")))
                {
                    // If logo image does not exist
                    File.Copy(Path.Combine(ApplicationPath.DirectoryPath, @"Documentation\Images\PriviNor_logo_small.gif"), Path.Combine(imagesDir, @"PriviNor_logo_small.gif"), true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Create simulated file
        /// </summary>
        /// <param name="file"> Path to file </param>
        /// <param name="ext"> File extension </param>
        private void CreateSimulatedFile(string file, string ext)
        {
            if (String.IsNullOrEmpty(file))
            {
                throw new ArgumentNullException("file");
            }
            if (String.IsNullOrEmpty(ext))
            {
                throw new ArgumentNullException("ext");
            }

            string fileName = Path.GetFileName(Path.ChangeExtension(file, ext));
            Stream s = GetResourceStream(fileName);
            if (s != null)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(s))
                    {
                        string content = reader.ReadToEnd();
                        using (FileStream fs = File.Open(file, FileMode.Create))
                        using (TextWriter wr = new StreamWriter(fs))
                        {
                            // WriteLine adds a line break after the resource text.
                            wr.WriteLine(content);
                            wr.Flush();
                        }
                    }
                }
                catch (Exception)
                {
                    // Nothing to do
                }
            }
        }


        /// <summary>
        /// Get resource stream
        /// </summary>
        /// <param name="res"> resource stirng </param>
        /// <returns> Stream </returns>
        private Stream GetResourceStream(string res)
        {
            if (String.IsNullOrEmpty(res))
            {
                throw new ArgumentNullException("res");
            }

            Assembly assembly = Assembly.GetExecutingAssembly();


            foreach (string resName in assembly.GetManifestResourceNames())
            {
                if (resName.IndexOf(res) >= 0)
                {
                    return assembly.GetManifestResourceStream(resName);
                }
            }


            return null;
        }
    }
}
