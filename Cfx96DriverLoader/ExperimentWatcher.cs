/*
 * Follows one CFX96 run on the instrument whose base name was in the constructor parameters and
 * turns its machine messages into events for the caller. StartWatch subscribes to machine list
 * changes and looks for the instrument; while it is absent, a timer reports an unsuccessful finish
 * after the timeout. Cycler status messages become RunStatusChanged, but only when a tracked value
 * changes. The real-time RIP folder builds an analysis engine once, and each new plate-read file
 * queues a core analysis run; the analysis object's updates come back as MeasureDataChanged curve
 * data. Run state changes raise RunFinished at most once per StartWatch, and StopExperiment,
 * PauseExperiment and ResumeExperiment must be called before StopWatch clears the parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using System.Threading;
using PriviNor.Common.ExecutableObject;
using PriviNor.PCR.Analysis.CoreAnalysisEngine;
using PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl;
using Cfx96DriverLoader.DataExchange;
namespace Cfx96DriverLoader
{
    using PriviNor.Common;
    using PriviNor.Common.DiagnosticsLogger;
    using PriviNor.Common.Enumeration;
    using PriviNor.PCR.Analysis;
    using PriviNor.PCR.Data.ExperimentalData2;
    using PriviNor.PCR.Machine;
    using PriviNor.PCR.Glob;
    using PriviNor.PCR.RunControl;
    using Timer = System.Threading.Timer;

    public class ExperimentWatcher : IDisposable
    {
        /// <summary>
        /// Match key for finding the instrument among connected machines, kept so the watcher can
        /// find it again after it drops out.
        /// </summary>
        private string _machineBaseName;
        
        /// <summary>
        /// Null while the instrument is not connected; its MachineDataEvent is attached only while
        /// this is set.
        /// </summary>
        private IMachine _machine;
        private PrepareRunInstrumentParameters _currentExperimentParameters = null;

        private Timer _connectTimer;
        /// <summary>
        /// Guards against reporting a finish twice; reset only by StartWatch.
        /// </summary>
        private bool _finished = false;

        #region Events

        /// <summary>
        /// Arguments are the watcher, whether the run completed successfully, and the experiment
        /// file name, an empty string, or the not-found message.
        /// </summary>
        public event Action<ExperimentWatcher, bool, string> RunFinished;
        public event Action<ExperimentWatcher> RunPaused;
        public event Action<ExperimentWatcher> RunResumed;
        public event Action<string> NeedLog;
        public event Action<ExperimentWatcher, PriviNorCfx96ExperimentStatusData> RunStatusChanged;
        public event Action<ExperimentWatcher, PriviNorCfx96MeasureData> MeasureDataChanged;

        #endregion
        #region Connection

        /// <summary>
        /// Milliseconds, as Timer.Change takes them: 100000 gives 100 seconds before the instrument
        /// is reported missing.
        /// </summary>
        private int _connectTimeout = 100000;
        /// <summary>
        /// Both the parameters and their Machine are required, since the base name and later
        /// commands come from that Machine.
        /// </summary>
        public ExperimentWatcher(PrepareRunInstrumentParameters instrumentParameters)
        {
            if (instrumentParameters == null)
                throw new ArgumentNullException("instrumentParameters");
            if (instrumentParameters.Machine == null)
                throw new ArgumentNullException("instrumentParameters.Machine");

            _currentExperimentParameters = instrumentParameters;
            _machineBaseName = instrumentParameters.Machine.BaseName;
        }

        private void TryConnectToDevice()
        {
            // Uses the first connected machine with the same base name; if none is found, the
            // not-found timer is armed instead of failing.
            Element element =
                MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault(o => o.Machine.BaseName == _machineBaseName);
            if (element == null)
            {
                StartConnectTimer();
            }
            else
            {
                _machine = element.Machine;
                _machine.MachineDataEvent +=
                    OnMachineDataEvent;
            }
        }

        private void StartConnectTimer()
        {
            Log("ERROR: Can not connect to device.");
            
            // A one-shot timer: the Infinite period means it fires once, after _connectTimeout.
            _connectTimer = new Timer(OnConnectTimerTick);
            _connectTimer.Change(_connectTimeout, Timeout.Infinite);
        }

        /// <summary>
        /// Takes the timer atomically, so of two threads stopping it only one finds it armed.
        /// Returns whether it was armed.
        /// </summary>
        private bool StopConnectTimer()
        {
            Timer timer = Interlocked.Exchange(ref _connectTimer, null);
            if (timer == null)
                return false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            timer.Dispose();
            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The instrument did not come back in time, so the run is
        /// reported as finished and unsuccessful with InstrumentNotFound, unless the timer was
        /// stopped meanwhile (the instrument came back, or the watch was stopped).
        /// </summary>
        private void OnConnectTimerTick(object state)
        {
            if (!StopConnectTimer())
                return;
            // Detaches any machine still attached so no further data events reach this watcher
            // after the not-found report.
            if (_machine != null)
                _machine.MachineDataEvent -=
                    OnMachineDataEvent;


            // Marking finished here stops a later run-state message from raising RunFinished a
            // second time.
            _finished = true;
            if (RunFinished != null)
            {
                RunFinished(this,
                    false, MessagesRes.InstrumentNotFound );
            }
        }

        private void OnMachineChangeEvent(object sender, EventArgs args)
        {
            // Runs on every machine list change and compares the current list with whether
            // _machine is set.
            Element element =
                MachineCollection.Instance.GetAllConnectedMachines().FirstOrDefault(o => o.Machine.BaseName == _machineBaseName);

            if (element == null)
            {
                // Only a drop of an attached instrument arms the timer; if it was never found,
                // TryConnectToDevice already armed one.
                if (_machine != null)
                {
                    _machine.MachineDataEvent -=
                        OnMachineDataEvent;
                    _machine = null;
                    StartConnectTimer();
                }
            }
            else
            {
                // The instrument is back, so stopping the timer cancels the pending not-found
                // report.
                if (_connectTimer != null)
                    StopConnectTimer();

                // Attaches only when not already attached, so repeated change events do not
                // subscribe twice.
                if (_machine == null)
                {
                    _machine = element.Machine;
                    _machine.MachineDataEvent +=
                        OnMachineDataEvent;
                }
            }
        }

        #endregion

        /// <summary>
        /// Last cycler status values reported through RunStatusChanged; they start at zero, so a
        /// first status with all six values zero is not reported.
        /// </summary>
        float _prevRemainingEstProtocolTime = 0f;
        float _prevStepElapsedTime = 0f;
        int _prevStepsCount = 0;
        int _prevCyclesCount = 0;
        int _prevStepNumber = 0;
        int _prevCycleNumber = 0;
        void OnMachineDataEvent(object sender, IMachineDataEventArgs args)
        {
            // Pause and resume are only forwarded, the run-started and state-changed messages go
            // through MachineDataEventHandler, and every other name is only logged below.
            switch (args.Message.Name)
            {
                case MessageNameTag.RequestPauseRun:
                    if (RunPaused != null)
                        RunPaused(this);
                    break;
                case MessageNameTag.ResumePausedRun:
                    if (RunResumed != null)
                        RunResumed(this);
                    break;
                case MessageNameTag.UserActionNeeded:
                    break;
                case MessageNameTag.RunStartedEvent:
                case MessageNameTag.ExperimentStateChanged:
                    MachineDataEventHandler(args);
                    break;
                case MessageNameTag.RunningProtocolMessageName:
                    break;
                case MessageNameTag.EnterShipModeSucceeded:
                    break;
            }

            Log(string.Format("PRIVINOR CFX96 DEVICE MESSAGE: Name = {0}", args.Message.Name));
            
        }

        /// <summary>
        /// Truncates fractional seconds and formats each part with at least two digits: 3725.9
        /// gives hours 1, minutes (3725 - 3600) / 60 = 2, seconds 125 - 120 = 5, so "01:02:05".
        /// Hours past 99 print with more digits.
        /// </summary>
        internal static string ConvertTohhmmss(float duration)
        {
            long hours = ((long)duration) / 3600;
            long minutes = ((((long)duration) - hours * 3600) / 60);
            long seconds = ((long)duration) - hours * 3600 - minutes * 60;
            return string.Format("{0:d2}:{1:d2}:{2:d2}", (int)hours, (int)minutes, (int)seconds);
        }

        /// <summary>
        /// Real-time analysis state, created together by InitializeEngine; _realTimeEdo2 is set
        /// back to null if the folder could not be globbed.
        /// </summary>
        DataAnalysisEngine _dataAnalysisEngine;
        DataAccessHelper _realTimeDataAccessHelper;
        IAnalysisObject _pcrQuantAnalysisObject;

        ListDictionary _globalData;
        DiagnosticsLog _diagnosticsLog;
        ExperimentalData2 _realTimeEdo2;
        List<FileInfo> _realTimePlateReadFiles;
        /// <summary>
        /// Guards only the check-and-create of the engine in MachineDataEventHandler.
        /// </summary>
        object _engineInitializeLock = new object();
        /// <summary>
        /// A perkinelmer block maps to Alcedo and every other block to C1000, the run folder of a
        /// CFX96 block as Glob reads it. The same type is used for globbing, file ordering and
        /// analysis input.
        /// </summary>
        private Glob.RIPFolderInstrumentType GetInstrumentType()
        {
            Glob.RIPFolderInstrumentType instrumentType = Glob.RIPFolderInstrumentType.C1000;
            if (_currentExperimentParameters.Machine.BaseUnitDevice.BlockType == Blocks.perkinelmer)
            {
                instrumentType = Glob.RIPFolderInstrumentType.Alcedo;
            }
            return instrumentType;
        }
        /// <summary>
        /// Builds the experiment data from the partly written RIP folder, then the analysis engine
        /// on a shared dictionary, and hooks the PCR quantification object's events. Every
        /// exception is swallowed, so a failure before the engine exists leaves _dataAnalysisEngine
        /// null and the next dirty-RIP message tries again.
        /// </summary>
        private void InitializeEngine(string ripFolder)
        {
            Results result = null;
            try
            {
                _realTimeEdo2 = new ExperimentalData2();
                if (_realTimeEdo2 == null)
                {
                    return;
                }
                Glob.RIPFolderInstrumentType instrumentType = GetInstrumentType();
                Glob.PartialGlobDifference partialGlobDifference = null;
                // Fills _realTimeEdo2 by reference; the returned difference is not used.
                result = Glob.GlobRIPFolderPartial(ripFolder, instrumentType, ref _realTimeEdo2, out partialGlobDifference);
                partialGlobDifference = null;
                if (!result.IsSuccess())
                {
                    return;
                }

                // The diagnostics log is fetched only once per watcher and reused on later
                // initializations.
                if (_diagnosticsLog == null)
                {
                    _diagnosticsLog = DiagnosticsLogService.GetService.GetDiagnosticsLog(_currentExperimentParameters.Machine.BaseName);
                }
                
                _realTimeDataAccessHelper = new DataAccessHelper(_realTimeEdo2);
                _globalData = new ListDictionary();
                // The same dictionary later goes to AsynchUpdate, so these keys are what the
                // analysis sees as its shared data.
                _globalData.Add("DataAccessHelper", _realTimeDataAccessHelper);
                _globalData.Add("DiagnosticsLogger", _diagnosticsLog);
                _globalData.Add("EDO", _realTimeEdo2);
                _globalData.Add("PCRD", null);
                _globalData.Add("RealTime", null);
                _dataAnalysisEngine = new DataAnalysisEngine(_globalData);
                if (_dataAnalysisEngine != null)
                {
                    // Added after construction, under both keys, so the engine is reachable from
                    // the shared dictionary as well.
                    _globalData.Add("DataAnalysis", _dataAnalysisEngine);
                    _globalData.Add("DataAnalysisEngine", _dataAnalysisEngine);
                    // Without an object under this name no events are attached and
                    // MeasureDataChanged is never raised.
                    _pcrQuantAnalysisObject = _dataAnalysisEngine["MyPCRQuant1"] as IAnalysisObject;
                    if (_pcrQuantAnalysisObject != null)
                    {
                        _pcrQuantAnalysisObject.DataUpdatedEvent += OnPcrQuantAnalysisObjectDataUpdatedEvent;
                        _pcrQuantAnalysisObject.DataDirtyEvent += OnPcrQuantAnalysisObjectDataDirtyEvent;
                       
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Result is null when an exception came before or during globbing; in that case,
                // or on a failed glob, the experiment data is dropped so no analysis is queued
                // from it.
                if (result == null || result.IsFailed())
                {
                    _realTimeEdo2 = null;
                }
            }
        }


        /// <summary>
        /// The analysis object marks its data stale, and the update is requested asynchronously;
        /// its completion arrives as OnPcrQuantAnalysisObjectDataUpdatedEvent. Exceptions are
        /// dropped.
        /// </summary>
        void OnPcrQuantAnalysisObjectDataDirtyEvent(object sender, DataChangedEventArgs args)
        {
            try
            {
                _pcrQuantAnalysisObject.AsynchUpdate(_globalData);
            }
            catch (Exception)
            {

            }
        }

       
        /// <summary>
        /// Builds a measure-data snapshot only when someone listens: one series per well and
        /// fluorophore, with its color, plate index, a label, and its curve points. Any exception,
        /// including a missing IPCRDataArray entry that leaves the cast null, is logged as an ERROR
        /// and nothing is raised.
        /// </summary>
        private void OnPcrQuantAnalysisObjectDataUpdatedEvent(object sender, DataChangedEventArgs args)
        {
            try
            {
                if (_pcrQuantAnalysisObject.IsValidDataEmpty)
                    return;


                if (MeasureDataChanged != null)
                {

                    var parameters = new ListDictionary();
                    parameters.Add("AnalysisMode", null);
                    parameters.Clear();
                    // Asks GetData for the Ct detection algorithm and the PCR data array.
                    parameters.Add("CtDetectionAlgorithm", null);
                    parameters.Add("IPCRDataArray", null);
                    ListDictionary dictionary = _pcrQuantAnalysisObject.GetData(parameters);
                    IPCRData[] ipcrDataArray = dictionary["IPCRDataArray"] as IPCRData[];

                    var data = new PriviNorCfx96MeasureData();

                    foreach (IPCRData pcrData in ipcrDataArray)
                    {
                        // Overwritten on each pass, so the last PCR data set's cycle count is the
                        // one reported.
                        data.CyclesCount = pcrData.NumberCycles;
                        foreach (ISeries series in pcrData.SeriesArray)
                        {
                            var analisysParams = _realTimeDataAccessHelper.GetWellDataAnalysisParams("",
                                pcrData.FluorID, series.WellPlateIndex);
                            var serieData = new PriviNorCfx96MeasureSerieData()
                            {
                                A = analisysParams.WellColor.A,
                                R = analisysParams.WellColor.R,
                                G = analisysParams.WellColor.G,
                                B = analisysParams.WellColor.B,
                                PositionNum = series.WellSample.PlateIndex,
                                Description = string.Format("{0}_{1}", pcrData.Fluorophor.FluorName,GetPosition(series.WellSample.PlateIndex))
                            };

                            for (int i = 0; i < series.AmplitudeVector.ScalarArray.Length; i++)
                            {
                                // Points are paired by index, so a curve has as many points as the
                                // shorter of the two vectors.
                                if (i < series.TimebaseVector.ScalarArray.Length)
                                {
                                    serieData.Points.Add(new System.Windows.Point(series.TimebaseVector.ScalarArray[i],
                                        series.AmplitudeVector.ScalarArray[i]));
                                }
                            }
                            data.Series.Add(serieData);
                        }
                    }
                    MeasureDataChanged(this,data);
                    
                }

            }
            catch (Exception ex)
            {
                Log( string.Format("ERROR: {0}", ex.Message));
                
            }     

        }
        /// <summary>
        /// Plate index to well label with the plate's columns per row, zero-based: on a 96-well
        /// plate 0 gives "A1", 13 gives "B2", 95 gives "H12". Past row Z the letters wrap back to A.
        /// </summary>
        private string GetPosition(int plateIndex)
        {
            // Uses the column count of the plate setup read by InitializeEngine, so _realTimeEdo2
            // must be set when this runs.
            int columns = _realTimeEdo2.PlateSetup2Data.ColumnsCount;
            int row = plateIndex / columns + 1;
            int column = plateIndex % columns + 1;
            char rowLetter = (char)('A' + ((row - 1) % 26));
            return string.Format("{0}{1}", rowLetter, column);

        }

        /// <summary>
        /// Lists only the top level of the RIP folder and lets Glob order the files for the same
        /// instrument type used in analysis; a null or empty folder throws.
        /// </summary>
        private List<FileInfo> GetPlateReadFiles(string ripFolder)
        {
            if (string.IsNullOrEmpty(ripFolder))
            {
                throw new ArgumentNullException("ripFolder");
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(ripFolder);
            return Glob.GetOrderedPlateReadFiles(directoryInfo.GetFiles(), GetInstrumentType());
        }
        /// <summary>
        /// The most plate-read files seen so far; analysis is queued only when the count grows, for
        /// example 3 then 3 then 4 queues once, at 4. It is reset when the engine is built.
        /// </summary>
        int _runningPlateReadCount = 0;
        private void MachineDataEventHandler(IMachineDataEventArgs args)
        {

            // Only messages carrying a cycler status are handled here, including the dirty-RIP
            // part below.
            if (args.Message.Parts.Contains(MessagePartTag.CyclerStatus))
            {
                CyclerStatus status = (CyclerStatus)args.Message.Parts[MessagePartTag.CyclerStatus];
                Log(string.Format("PRIVINOR CFX96 DEVICE MESSAGE (CyclerStatus Part): RemainingEstProtocolTime = {0}, StepElapsedTime = {1}, NumberSteps = {2}, NumberCycles = {3}, StepNumber = {4}, CycleNumber = {5}",
                    status.RemainingEstProtocolTime, status.StepElapsedTime, status.NumberSteps, status.NumberCycles, status.StepNumber, status.CycleNumber));

                if (RunStatusChanged != null)
                {
                    // Only these six fields are compared, so a change in step duration or
                    // extension alone raises nothing.
                    if( _prevRemainingEstProtocolTime != status.RemainingEstProtocolTime || _prevStepElapsedTime != status.StepElapsedTime ||
                        _prevStepsCount != status.NumberSteps  || _prevCyclesCount != status.NumberCycles ||  _prevStepNumber != status.StepNumber || _prevCycleNumber != status.CycleNumber)
                    {
                        // The step's base duration plus its extension for each cycle after the
                        // first, minus the time already spent: duration 30, extension 2, cycle 3
                        // and 10 elapsed give 30 + 2 * 2 - 10 = 24, shown as "00:00:24".
                        var stepRemainingTime =  status.TemperatureStepDuration + 
                            status.TemperatureStepExtend * (status.CycleNumber-1) - status.StepElapsedTime;

                        var data = new PriviNorCfx96ExperimentStatusData()
                        {
                            RemainingTime = ConvertTohhmmss(status.RemainingEstProtocolTime),
                            CurrentStep = status.StepNumber + 1,
                            StepsCount = status.NumberSteps,
                            CurrentRepeat = status.CycleNumber,
                            RepeatCount = status.NumberCycles,
                            StepRemainingTime = stepRemainingTime < 0 ? ( status.IsPlateReadStep ? MessagesRes.PlateReadText : "") : ConvertTohhmmss(stepRemainingTime)
                        };
                       
                        RunStatusChanged(this, data);

                        _prevRemainingEstProtocolTime = status.RemainingEstProtocolTime;
                        _prevStepElapsedTime = status.StepElapsedTime;
                         _prevStepsCount = status.NumberSteps ;
                        _prevCyclesCount = status.NumberCycles ;
                        _prevStepNumber = status.StepNumber ;
                        _prevCycleNumber = status.CycleNumber;
                        
                    }
                }

                if (args.Message.Parts.Contains(MessagePartTag.InstrumentDirtyRealTimeRIP))
                {
                    var ripFolder = args.Message.Parts[MessagePartTag.InstrumentDirtyRealTimeRIP] as string;
                    lock (_engineInitializeLock)
                    {
                        // The engine is built only once per watcher; the lock keeps two messages
                        // from building it at the same time.
                        if (_dataAnalysisEngine == null)
                        {
                            _runningPlateReadCount = 0;
                            InitializeEngine(ripFolder);
                        }
                        
                    }
                    // While the run is paused no files are listed and no analysis is queued.
                    if (!status.IsPaused)
                    {
                        if (_realTimePlateReadFiles != null && _realTimePlateReadFiles.Count > 0)
                        {
                            _realTimePlateReadFiles.Clear();
                            
                        }
                        _realTimePlateReadFiles = GetPlateReadFiles(ripFolder);
                        if (_realTimePlateReadFiles.Count > _runningPlateReadCount)
                        {
                            _runningPlateReadCount = _realTimePlateReadFiles.Count;
                            var machine = _currentExperimentParameters.Machine; 
                            if (machine != null && _realTimeEdo2 != null)
                            {
                                if ((_dataAnalysisEngine != null))
                                {
                                    // Built from the machine's RipDirectory rather than the folder
                                    // named in the message, and from the shared experiment data by
                                    // reference.
                                    var inputData =
                                       new RealTimeInputData(machine.RipDirectory, ref _realTimeEdo2,
                                                             GetInstrumentType());
                                    // The input is placed under key 6 of the single scenario
                                    // argument.
                                    var dictionary = new Dictionary<int, object> { { 6, inputData } };
                                    _dataAnalysisEngine.QueueUpScenario(PCR_Constants.ScenarioID.CoreAnalysisEngine,
                                                                        "CoreAnalysisEngine", new object[] { dictionary });

                                }

                               

                            }
                        }
                    }
                }
                
            }
            if (args.Message.Parts.Contains(MessagePartTag.MachineRunState))
            {

                var state = (MachineRunState) args.Message.Parts[MessagePartTag.MachineRunState];
                Log(string.Format("PRIVINOR CFX96 OnRunHandler: PreviousState = {0}, CurrentState = {1}",
                                    state.PreviousState, state.CurrentState));

                // A finish is reported once, while _finished is false. Completed, cancelled and
                // failed all count as finished, but only completed counts as success.
                if (!_finished)
                {
                    bool bFinished = false;

                    if (state.RunningNowCompleted)
                    {
                        bFinished = true;
                        Log(string.Format("PRIVINOR CFX96 OnRunHandler: RUN COMPLETED"));
                    }
                    if (state.RunningNowCancelled)
                    {
                        bFinished = true;
                        Log(string.Format("PRIVINOR CFX96 OnRunHandler: RUN CANCELLED"));
                    }
                    if (state.RunningNowFailed)
                    {
                        bFinished = true;
                        Log(string.Format("PRIVINOR CFX96 OnRunHandler: RUN FAILED"));
                    }

                    if (bFinished)
                    {
                        _finished = true;

                        if (RunFinished != null)
                        {
                            var message = string.Empty;
                            if (args.Message.Parts.Contains(MessagePartTag.ExperimentFilename))
                            {
                                // Empty when the message has no experiment file name part.
                                message = args.Message.Parts[MessagePartTag.ExperimentFilename] as string;
                            }
                            RunFinished(this, state.RunningNowCompleted, message);
                        }
                    }
                }
            }
            
        }



        /// <summary>
        /// Subscribes to machine list changes before the first lookup, so an instrument that
        /// appears after a failed lookup still gets attached and stops the timer.
        /// </summary>
        public void StartWatch()
        {
            _finished = false;
            MachineCollection.Instance.MachineChangeEvent +=
                OnMachineChangeEvent;
            
            TryConnectToDevice();
        }

        private void Log(string s)
        {
            if( NeedLog!= null)
                NeedLog(s);
        }
       


        /// <summary>
        /// Detaches every handler this watcher attached, stops the not-found timer and clears the
        /// parameters. StopExperiment, PauseExperiment and ResumeExperiment need those
        /// parameters, so they must be called before this. A second call does nothing more.
        /// </summary>
        public void StopWatch()
        {
            if (_machine != null)
                _machine.MachineDataEvent -= OnMachineDataEvent;
            MachineCollection.Instance.MachineChangeEvent -=
                OnMachineChangeEvent;
            StopConnectTimer();

            if (_pcrQuantAnalysisObject != null)
            {

                _pcrQuantAnalysisObject.DataDirtyEvent -= OnPcrQuantAnalysisObjectDataDirtyEvent;
                _pcrQuantAnalysisObject.DataUpdatedEvent -= OnPcrQuantAnalysisObjectDataUpdatedEvent;
            }

            _currentExperimentParameters = null;
        }

        public void StopExperiment()
        {
            // Each command is posted to the Machine from the constructor parameters, not to
            // _machine, and throws once StopWatch has cleared those parameters.
            var stopMessage = new MachineMessage(MessageNameTag.StopRun);
            _currentExperimentParameters.Machine.PostMessage(stopMessage);
        }

        public void PauseExperiment()
        {
            var pauseMessage = new MachineMessage(MessageNameTag.RequestPauseRun);
            _currentExperimentParameters.Machine.PostMessage(pauseMessage);
        }

        public void ResumeExperiment()
        {
            var resumeMessage = new MachineMessage(MessageNameTag.ResumePausedRun);
            _currentExperimentParameters.Machine.PostMessage(resumeMessage);
        }

        /// <summary>
        /// Same as StopWatch.
        /// </summary>
        public void Dispose()
        {
            StopWatch();
        }

     
    }
}
