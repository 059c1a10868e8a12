/*
 * Drives one PCR run on a Line-Gene 9600 from command-line arguments and reports its progress to a
 * WPF window through property change notifications. The constructor loads an experiment template,
 * assigns plate wells and samples from a tab-separated file, sets user gains, connects to the
 * instrument and starts StartRun on a background thread. StartRun creates the run controller and
 * two timers. A half-second timer appends temperature points and refreshes the status strings. A
 * ten-second timer saves the experiment, re-exports raw fluorescence data for the graphs through
 * the window's dispatcher, and ends the process on error or on completion.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Diagnostics;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.Configs;
using Qualero.LineGene.View.Controllers;
using System.IO;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Threading;
using LG9600Connector.Properties;
using System.Windows;
using System.Linq;
using Qualero.LineGene.Presenters;
using Qualero.LineGene.View;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.ComponentModel;
namespace LG9600Connector
{
    /// <summary>
    /// View model for the run window; it owns the controller, the timers and the plotted data
    /// sources, and the window reads its string properties after each PropertyChanged notification.
    /// </summary>
    public class vmRunWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Shares the application-wide logger, so every step of the run goes into the same log as
        /// the rest of the app.
        /// </summary>
        public LGLogger Logger = App.Logger;
        public vmRunWindow(string[] args)
        {
            Logger.Log(" Run successfull.");
            // Argument layout: args[2] is the plate file, args[3] the template, args[4] the result
            // path and args[5] the gains joined by '|'. Each plate line has two tab-separated
            // fields, well name and sample id; a line with fewer (a blank line) is skipped.
            string[] lines = File.ReadAllLines(args[2]);
            string templatePath = args[3];
            _resultPath = args[4];
            Logger.Log(" Plate data path:" + args[2] + ".");
            Logger.Log(" Template path: " + args[3] + ".");
            Logger.Log(" Result path: " + args[4] + ".");
            // The template supplies the detectors, assays, plate and program; only well
            // assignments and gains are changed here.
            IModelFile<Experiment> file = ExperimentFileHelper.GetFile(templatePath);
            _experiment = file.Load();
            Logger.Log(" Loaded experiment from " + templatePath + ".");

            foreach (string line in lines)
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 2) continue;
                // A sample is created only when no existing sample has this id, so several wells
                // with the same id share one sample.
                if (_experiment.Samples.All(o => o.SampleId != fields[1]))
                {
                    var sample = new Sample(fields[1]);
                    _experiment.Samples.Add(sample);
                    Logger.Log(" Added sample " + fields[1] + " for run.");
                }
                // The well designation is turned into a zero-based plate index, so "B7" selects
                // well 18.
                var well = _experiment.Plate.Wells[GetPosition(fields[0])];
                well.SampleId = fields[1];
                foreach (Detector detector in _experiment.Detectors)
                {
                    foreach (Assay assay in detector.Assays)
                    {
                        // Every well in the file gets a standard task for each assay of each
                        // detector, always with the value 0.
                        _experiment.Plate.Wells[GetPosition(fields[0])].Tasks.AddAssayTask(assay, AssayTaskType.Std, 0);
                    }
                }
                Logger.Log(" Processed well" + GetPosition(fields[0]) + " for sample " + fields[1] + ".");
            }
            // At least five '|'-separated values are needed; with fewer, indexing throws out of
            // this constructor.
            string[] gains = args[5].Split('|');
            _experiment.Calibration.Gain.GainType = GainType.User;
            CaliGain gain = _experiment.Calibration.Gain;
            // The gain array has eight slots; the first five come from the arguments and the last
            // three are zero. Convert.ToByte throws if a value is not a number in 0 to 255.
            gain.Gains = new byte[] { Convert.ToByte(gains[0]), Convert.ToByte(gains[1]), Convert.ToByte(gains[2]), Convert.ToByte(gains[3]), Convert.ToByte(gains[4]), Convert.ToByte(0), Convert.ToByte(0), Convert.ToByte(0) };
            Logger.Log(" Got and set gains up: ", gains);
            try
            {
                // A connection failure shows an error box and ends the process with exit code 0,
                // so the run thread is never started.
                PcrInstrument.Current.Connect();
                Logger.Log(" Successful connection to device on port " + PcrInstrument.Current.LastConnectedPortName + ".");
            }
            catch
            {
                MessageBox.Show(" Не удалось соединиться с прибором Line-Gene 9600!", "Line-Gene 9600", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log(" Error connecting to device. Showed error message and terminated.");
                Environment.Exit(0);
            }
            // Checks the flag as well as catching exceptions, because Connect can return without
            // throwing and still leave the instrument disconnected.
            if (PcrInstrument.Current.IsConnected)
            {
                try
                {
                    Logger.Log(" Device connected succesfully, running task..");
                    // As a background thread it does not keep the process alive; CompleteRun and
                    // the error paths end the process with Environment.Exit.
                    _runThread = new Thread(StartRun) { IsBackground = true };
                    _runThread.Start();
                    Logger.Log(" Started run in a new thread succesfully.");
                }
                catch (Exception e)
                {
                    MessageBox.Show(" Ошибка :" + e.Message + "\n Подробно: " + e.StackTrace);
                    Logger.Log(" ERROR starting run thread! Message:" + e.Message);
                    Logger.Log(e.StackTrace);
                    Logger.Log(e.Source);
                }
            }
            else { Logger.Log(" Error connecting to device. Terminated"); Environment.Exit(0); }
        }

        /// <summary>
        /// Set once in the constructor; CompleteRun aborts it before exiting.
        /// </summary>
        private readonly Thread _runThread;
        private readonly Experiment _experiment;
        /// <summary>
        /// Taken when the view model is constructed, so MinutesFrom counts from argument parsing
        /// rather than from the instrument start.
        /// </summary>
        private readonly DateTime _startedAt = DateTime.Now;
        /// <summary>
        /// Created inside StartRun, so members that read it (StatusString, StopRun, the skip and
        /// cycle commands) fail until the run thread has reached that point.
        /// </summary>
        private RunExperimentController _controller;
        private ObservableDataSource<Point> _tempTime = new ObservableDataSource<Point>();
        /// <summary>
        /// Keyed by channel name, then by zero-based well index, with one point series per well; it
        /// is replaced as a whole on each UpdateSamples.
        /// </summary>
        private Dictionary<string, Dictionary<int, ObservableDataSource<Point>>> _rawData = new Dictionary<string, Dictionary<int, ObservableDataSource<Point>>>();
        /// <summary>
        /// Filled once from the wells in the first exported channel and kept for the rest of the
        /// run.
        /// </summary>
        private ObservableCollection<SampleDescription> _samples = new ObservableCollection<SampleDescription>();
        private readonly string _resultPath;
        public ObservableCollection<SampleDescription> Samples
        {
            get
            {
                return _samples;
            }
            set
            {
                _samples = value;
            }
        }
        private Timer _timer;
        private Timer _tempTimer;
        public string MinutesFrom
        {
            get
            {
                // Truncates elapsed minutes, so 119 seconds shows as 1.
                return ((int)((DateTime.Now - _startedAt).TotalMinutes)).ToString() + " минут(ы)";
            }
        }
        public string MinutesTo
        {
            get
            {
                // Integer division, so 150 seconds left shows as 2; a negative remainder is shown
                // as 0.
                int minutesLeft = PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.LeaveRunSeconds / 60;
                if (minutesLeft < 0)
                    minutesLeft = 0;
                return Convert.ToString(minutesLeft) + " минут(ы)";
            }
        }
        public string DeviceTemperature
        {
            get
            {
                // A reading of exactly 0 is treated as no reading yet and shown as an empty
                // string.
                if (PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.RealTemp == 0) return "";
                return Convert.ToString(PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.RealTemp) + " град";
            }
        }
        public string StatusString
        {
            get
            {
                // Stage, cycle and step are shifted by one for display, so raw counters of 0 show
                // as 1.
                return " Стадия: " + Convert.ToString(_controller.RunExperimentContext.Experiment.RuntimeInfo.RunStage + 1) + ", цикл: " + Convert.ToString(_controller.RunExperimentContext.Experiment.RuntimeInfo.RunCycle + 1) + ", шаг: " + Convert.ToString(_controller.RunExperimentContext.Experiment.RuntimeInfo.RunStep + 1) + ", прибор №" + Convert.ToString(PcrInstrument.Current.SerialNo) + ", температура крышки " + Convert.ToString(PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.CoverTemp) + " град";
            }
        }
        public string WarmTo
        {
            get
            {
                // A target of 0 is shown as empty, the same way DeviceTemperature treats a zero
                // reading.
                if (PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.TargetTemp == 0) return "";
                return Convert.ToString(PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.TargetTemp) + " град.";
            }
        }
        public ObservableDataSource<Point> TempTime
        {
            get { return _tempTime; }
        }
        public Dictionary<string, Dictionary<int, ObservableDataSource<Point>>> RawData
        {
            get { return _rawData; }
        }
        /// <summary>
        /// The channel visibility flags raise no change notification; whatever reads them has to
        /// read them again.
        /// </summary>
        private bool _famVisible = true;
        public bool FAMVisible
        {
            get
            {
                return _famVisible;
            }
            set
            {
                _famVisible = value;
            }
        }
        private bool _hexVisible = false;
        public bool HEXVisible
        {
            get
            {
                return _hexVisible;
            }
            set
            {
                _hexVisible = value;
            }
        }
        private bool _roxVisible = false;
        public bool ROXVisible
        {
            get
            {
                return _roxVisible;
            }
            set
            {
                _roxVisible = value;
            }
        }
        private bool _cy5Visible = false;
        public bool CY5Visible
        {
            get
            {
                return _cy5Visible;
            }
            set
            {
                _cy5Visible = value;
            }
        }
        private bool _lcredVisible = false;
        public bool LCREDVisible
        {
            get
            {
                return _lcredVisible;
            }
            set
            {
                _lcredVisible = value;
            }
        }
        private int runMinutes;
        /// <summary>
        /// One checklist entry per well, labelled with its designation such as "A1" and checked by
        /// default.
        /// </summary>
        public class SampleDescription
        {
            private string description = "";
            public string Description
            {
                get
                {
                    return description;
                }
                set
                {
                    description = value;
                }
            }
            private bool isChecked = true;
            public bool IsChecked
            {
                get
                {
                    return isChecked;
                }
                set
                {
                    isChecked = value;
                }
            }
        }
        /// <summary>
        /// Called from OnTimer when the run reports Completed. It saves the final experiment to the
        /// result path, deletes the temporary export file, aborts the run thread and ends the
        /// process.
        /// </summary>
        public void CompleteRun()
        {
            Logger.Log(" Completed run.");
            ExperimentFileHelper.Save(_resultPath, _controller.RunExperimentContext.Experiment);
            Logger.Log(" Saved experiment file to " + _resultPath + ".");
            File.Delete(Path.Combine(Path.GetTempPath(), "lgtemp.dat"));
            _timer = null;
            _runThread.Abort();
            Logger.Log(" Aborted threads and deleted temporary files. Done.");
            Environment.Exit(0);
        }
        /// <summary>
        /// Errors from the controller are logged and shown in a message box, not rethrown, so the
        /// caller keeps running.
        /// </summary>
        public void StopRun()
        {
            try
            {
                Logger.Log(" Stopped run.");
                _controller.Stop();
            }
            catch (Exception e)
            {
                Logger.Log(" ERROR stopping run. Message:" + e.Message);
                Logger.Log(e.StackTrace);
                Logger.Log(e.Source);
                MessageBox.Show(" Ошибка :" + e.Message + "\n Подробно: " + e.StackTrace);
            }
        }
        /// <summary>
        /// Runs on _runThread. The config must be set before the controller is built, and both
        /// timers start only after Connect so their callbacks find a connected controller. Any
        /// exception is shown and logged, and the thread then ends.
        /// </summary>
        public void StartRun()
        {
            try
            {
                AppHelper.Config = new GenericAppConfig(Environment.CurrentDirectory);

                _controller = new RunExperimentController(_experiment);
                _controller.Connect();
                // Logs the cycle count of the last program stage, which is the count OnTimer's
                // reset check relates to.
                Logger.Log(" Total CYCLE count:" + _controller.RunExperimentContext.Experiment.RunInfo.Program.Stages[_controller.RunExperimentContext.Experiment.RunInfo.Program.Stages.Count - 1].CycleCount);
                // Both timers fire immediately (due time 0), then every 500 ms and every 10 s on
                // thread-pool threads.
                _tempTimer = new Timer(UpdateTemperatureGraphAndValues, null, 0, 500);
                _timer = new Timer(OnTimer, null, 0, 10000);
                _controller.Run();
            }
            catch (Exception e)
            {
                MessageBox.Show(" Ошибка :" + e.Message + "\n Подробно: " + e.StackTrace);
                Logger.Log(" ERROR starting run! Message:" + e.Message);
                Logger.Log(e.StackTrace);
                Logger.Log(e.Source);
            }
        }

        public void SkipStage()
        {
            _controller.SkipCurrentRunStage();
        }

        public void PlusCycle()
        {
            _controller.PlusCycle();
        }

        public void MinusCycle()
        {
            _controller.MinusCycle();
        }


        /// <summary>
        /// Parses the tab-separated raw-data export into channel → well index → points. Rows need
        /// at least seven fields, and any row containing the export header marker is skipped. Field
        /// 0 is the well, field 6 starts with the channel name, and fields from 7 on are readings.
        /// </summary>
        private Dictionary<string, Dictionary<int, ObservableDataSource<Point>>> GetRawValuesFromExperiment(string[] fileData)
        {
            Dictionary<string, Dictionary<int, ObservableDataSource<Point>>> observableDataList = new Dictionary<string, Dictionary<int, ObservableDataSource<Point>>>();
            Logger.Log(" Starting getting raw values from experiment.");

            foreach (string fileLine in fileData)
            {

                var fileLineItems = fileLine.Split('\t');
                if (!fileLine.ToUpper().Contains("#EXPORTTOTEXT.WELL#") && (fileLineItems.Length >= 7))
                {
                    try
                    {
                        var chanel = fileLineItems[6].ToUpper().Split(' ')[0];
                        // Maps this channel name to "LCRED", the name the LCREDVisible flag uses.
                        if (chanel == "CY5.5") chanel = "LCRED";
                        if (!observableDataList.ContainsKey(chanel)) observableDataList.Add(chanel, new Dictionary<int, ObservableDataSource<Point>>());
                        int pos = GetPosition(fileLineItems[0]);
                        ObservableDataSource<Point> oPointList = new ObservableDataSource<Point>();
                        // X values start at 1: field 7 becomes point (1, value), field 8 becomes
                        // (2, value), and so on.
                        for (int dataIndex = 7; dataIndex < fileLineItems.Length; dataIndex++)
                        {
                            // Points are appended through the window's dispatcher because the
                            // series is bound to UI graphs; RunWindow must already be set.
                            oPointList.AppendAsync(this.RunWindow.Dispatcher, new Point(dataIndex - 6, Convert.ToDouble(fileLineItems[dataIndex])));
                        }
                        // If a well appears twice for the same channel, the first series is kept
                        // and the later one is dropped.
                        if (!observableDataList[chanel].ContainsKey(pos)) observableDataList[chanel].Add(pos, oPointList);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(" Ошибка получения данных с прибора! ", "Line-Gene 9600", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Logger.Log(" ERROR getting raw values from experiment! Message: " + e.Message);
                        Logger.Log(e.StackTrace);
                        Logger.Log(e.Source);
                    }
                }
            }
            Logger.Log(" Successful obtained raw data from experiment.");
            return observableDataList;
        }

        /// <summary>
        /// Inverse of GetPosition for indices 0 to 95, twelve wells per row. Example: 18 / 12 = 1
        /// gives "B", and 18 - 12 + 1 = 7, so the result is "B7". Indices of 96 or more get no row
        /// letter.
        /// </summary>
        public string GetStringPosition(int pos)
        {
            string designation = "";
            switch (pos / 12)
            {
                case 0: { designation = "A"; break; }
                case 1: { designation = "B"; break; }
                case 2: { designation = "C"; break; }
                case 3: { designation = "D"; break; }
                case 4: { designation = "E"; break; }
                case 5: { designation = "F"; break; }
                case 6: { designation = "G"; break; }
                case 7: { designation = "H"; break; }
            }
            designation += Convert.ToString(pos - 12 * (pos / 12) + 1);
            return designation;
        }


        public void UpdateSamples()
        {
            // The monitor is re-entrant, so the lock taken again inside OnTimer's dispatcher
            // lambda on the same thread does not block.
            lock (this)
            {
                try
                {
                    Logger.Log(" Started drawing graphs.");
                    List<ExperExportSelectItem> itemList = new List<ExperExportSelectItem>();
                    // The raw data goes through a fixed temporary file, which CompleteRun deletes;
                    // every call overwrites it.
                    ExperExportSelectItem item = new ExperExportSelectItem(ExperExportItems.RawData, "Raw Data", true) { FileName = Path.Combine(Path.GetTempPath(), "lgtemp.dat") };
                    ExperExportToTextService exporter = new ExperExportToTextService(true);
                    itemList.Add(item);
                    exporter.Export(_controller.RunExperimentContext.Experiment, itemList, item.FileName);
                    Logger.Log(" Exported temporary data to " + item.FileName);
                    _rawData = GetRawValuesFromExperiment(File.ReadAllLines(item.FileName));
                    Logger.Log(" Got raw data as text from " + item.FileName);
                    // The sample checklist is built only on the first successful pass, from the
                    // wells of whichever channel is first in the dictionary.
                    if (_samples.Count == 0)
                    {
                        if (_rawData.Count > 0)
                        {
                            foreach (int pos in _rawData[_rawData.Keys.ElementAt(0)].Keys)
                            {
                                _samples.Add(new SampleDescription() { Description = GetStringPosition(pos), IsChecked = true });
                            }
                        }
                        Logger.Log(" Added samples to list.");
                    }
                    OnPropertyChanged("Samples");
                    OnPropertyChanged("RawData");
                }
                catch (Exception e)
                {
                    Logger.Log(" ERROR getting data for graphs. Message:" + e.Message);
                    Logger.Log(e.StackTrace);
                    Logger.Log(e.Source);
                }
            }
        }

        /// <summary>
        /// A point is plotted with minutes elapsed (RunSeconds / 60) on X and the current
        /// temperature on Y; zero readings are skipped. Notifications are raised on every tick,
        /// even when the append fails, so the text fields keep refreshing.
        /// </summary>
        private void UpdateTemperatureGraphAndValues(object state)
        {
            try
            {

                if (PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.RealTemp != 0f)
                    this._tempTime.AppendAsync(this.RunWindow.Dispatcher, new Point(PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.RunSeconds / 60d, PcrInstrument.Current.RunContext.Experiment.RuntimeInfo.RealTemp));

            }
            catch
            {
                // Covers ticks where the run context or the window is not ready yet; the tick is
                // dropped without a point.
                Logger.Log(" Skipped updating temperature graphics.");
            }

            OnPropertyChanged("TempTime");
            OnPropertyChanged("MinutesFrom");
            OnPropertyChanged("MinutesTo");
            OnPropertyChanged("DeviceTemperature");
            OnPropertyChanged("StatusString");
            OnPropertyChanged("WarmTo");
            OnPropertyChanged("InfoString");
        }

        /// <summary>
        /// Cycle number at the last save and redraw; OnTimer redraws only when the controller's
        /// cycle moves past it.
        /// </summary>
        private int _runCycle = 0;
        private void OnTimer(object state)
        {
            // When the cycle counter starts again at 1 in the last stage, resetting to 0 makes 0 <
            // 1 true, so that stage's first cycle is still saved and drawn.
            if ((_controller.RunExperimentContext.Experiment.RuntimeInfo.RunStage == (_controller.RunExperimentContext.Experiment.RunInfo.Program.Stages.Count - 1)) && (_controller.RunExperimentContext.Experiment.RuntimeInfo.RunCycle == 1))
            {
                _runCycle = 0;
            }
            // An empty sample list also forces a pass, so the graphs appear on the first tick
            // before any cycle has finished.
            if (_runCycle < _controller.RunExperimentContext.Experiment.RuntimeInfo.RunCycle || _samples.Count == 0)
            {
                try
                {

                    // Saving under the lock keeps it from overlapping with an UpdateSamples export
                    // on the UI thread.
                    lock (this)
                        ExperimentFileHelper.Save(_resultPath, _controller.RunExperimentContext.Experiment);
                    Logger.Log(" Saved experiment file to " + _resultPath + ".");
                    // Recorded before the redraw, so a redraw that fails is not retried until the
                    // next cycle.
                    _runCycle = _controller.RunExperimentContext.Experiment.RuntimeInfo.RunCycle;
                    Logger.Log(" Drawing graphs: runcycle=" + _runCycle + ", controller cycle=" + _controller.RunExperimentContext.Experiment.RuntimeInfo.RunCycle + ", total samples count=" + _samples.Count + ".");
                    if (this.RunWindow != null)
                        this.RunWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { lock (this) { UpdateSamples(); RunWindow.UpdateSampleGraphs(); } }));

                }
                catch (Exception e)
                {
                    Logger.Log(" Could not get data from device!");
                    Logger.Log(" ERROR obtained. Message: " + e.Message);
                    Logger.Log(e.StackTrace);
                    Logger.Log(e.Source);
                    Logger.Log(" Updated controller status to running because of ERROR.");
                }
            }

            if (!_controller.IsConnected)
            {
                Logger.Log(" Lost connection to device!!");
            }
            // An Error state shows a message box and ends the process at once, without saving.
            if (_controller.RunExperimentContext.Experiment.RunState == RunStatus.Error)
            {
                MessageBox.Show(" Не удалось соединиться с прибором Line-Gene 9600!", "Line-Gene 9600", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log(" ERROR RUNNING DEVICE. No connection to device. Terminated.");
                Environment.Exit(0);
            }
            if (_controller.RunExperimentContext.Experiment.RunState == RunStatus.Completed)
            {
                CompleteRun();
            }
        }
        /// <summary>
        /// Converts a designation such as "B7" or "H12" into a zero-based index, twelve per row:
        /// "B7" gives 12 + 7 - 1 = 18, and "H12" gives 84 + 12 - 1 = 95. Only uppercase A to H add
        /// a row offset; other letters count as row A. Only two- or three-character designations
        /// add a column.
        /// </summary>
        private int GetPosition(string designation)
        {
            int pos = 0;
            switch (designation[0])
            {
                case 'A': { break; }
                case 'B': { pos += 12; break; }
                case 'C': { pos += 24; break; }
                case 'D': { pos += 36; break; }
                case 'E': { pos += 48; break; }
                case 'F': { pos += 60; break; }
                case 'G': { pos += 72; break; }
                case 'H': { pos += 84; break; }
            }
            if (designation.Length == 3)
            {
                pos += (Convert.ToByte(designation[1].ToString()) * 10 + Convert.ToByte(designation[2].ToString()));
            }
            if (designation.Length == 2)
            {
                pos += Convert.ToByte(designation[1].ToString());
            }
            return pos - 1;
        }
        /// <summary>
        /// Set from outside after construction. OnTimer skips the redraw while it is null; the
        /// temperature callback's failure in that case is caught and logged.
        /// </summary>
        public viewRunWindow RunWindow;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            // Copies the handler before the null check, so a subscriber removed between the check
            // and the call cannot cause a null invocation.
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
