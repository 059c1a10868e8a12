/*
 * Drives a Rotor-Gene instrument through a lower-level driver of type T and turns its experiment
 * files into run results. A long-lived main instance runs analyses. Short-lived second instances,
 * created with new T(), open saved runs for external editing or export Ct and fluorescence tables.
 * Run data goes from the results file to an Experiment, then to PointInfo lists whose per-channel
 * ChannelContext values hold fluorescence arrays, Ct and thresholds, and finally to RunInfo
 * objects handed back to callers. The stored logger and the event subscriptions on MainInstance
 * are shared state: every re-initialisation must first remove the old handlers, which
 * RestartMainInstance does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CalculationLib;
using ControlLibrary.Popups.MessageBox;
using DeviceDriverLib;
using RotorGeneBase.AnalisysTemplate;
using RotorGeneBase.CalculationSettings;
using RotorGeneBase.Properties;
using RotorGeneBase.XmlParsing;
using static DeviceDriverLib.DataProcessingHelper;

namespace RotorGeneBase
{
    /// <summary>
    /// Класс-драйвер Rotor-Gene.
    /// </summary>
    public abstract class RotorGeneBase<T> : DeviceModel, IRotorGeneBase where T : RotorGeneLowerDriverBase, new()
    {
        #region Поля и свойства

        /// <summary>
        /// Kept so that RestartMainInstance can call InitializeDriver again with the same logger it
        /// was first given.
        /// </summary>
        private CommonLib.ISimpleLogger loger;

        /// <summary>
        /// Модель ротора
        /// </summary>
        protected abstract string RotorGeneModel { get; }

        /// <summary>
        /// Основной экземпляр Rotor-Gene Driver.
        /// </summary>
        public T MainInstance { get; private set; }

        /// <summary>
        /// Запуск ротора завершился.
        /// </summary>
        public event Action<DeviceModel, RunInfo, DeviceResultStatus> AnalisysFinished;

        /// <summary>
        /// Метод вызывает событие AnalisysFinished.
        /// </summary>
        public void RaiseAnalisysFinished(RunInfo info, DeviceResultStatus status)
        {
            // With no subscribers the null-conditional call does nothing, so raising this before
            // any handler is attached is harmless.
            AnalisysFinished?.Invoke(this, info, status);
        }

        #endregion

        #region Методы

        /// <summary>
        /// Метод инициализирует драйвер (основной, обеспечивающий (вспомогательный) и вспомогательный драйвера).
        /// </summary>
        protected override void InitializeDriver(CommonLib.ISimpleLogger _loger)
        {
            // The logger is stored before anything else so that a later restart has it even if the
            // main instance fails to initialise.
            loger = _loger;
            // A failed InitializeMain only clears IsInitialized; the event subscriptions and the
            // virtual-mode copy below still run.
            if (!MainInstance.InitializeMain(loger))
            {
                IsInitialized = false;
            }

            // Forwards the main instance's start notification through the base RunStarted event,
            // which is also what the explicit IRotorGeneBase.RunStarted accessor exposes.
            MainInstance.AnalisysStarted += RaiseRunStarted;
            IsVirtualMode = MainInstance.IsVirtualMode;
            
            MainInstance.ControlError += MainInstance_ControlError;
        }

        /// <summary>
        /// Перезапускает основной экземпляр, если его процесс завершился.
        /// </summary>
        public void RestartMainInstanceAfterExit()
        {
            // A Process that is null counts the same as one that has exited, so a main instance
            // that never started also triggers a restart.
            if (MainInstance.Process == null || MainInstance.Process.HasExited)
            {
                RestartMainInstance(string.Format(Resources.MainInstanceExitedErrorMessage, RotorGeneModel),
                    Resources.MainInstanceExitedErrorCaption);
            }
        }

        protected void RestartMainInstance(string restartMessage, string restartMessageCaption)
        {
            try
            {
                // Each Dispatcher.Invoke runs synchronously on the UI thread. Topmost is cleared
                // and the window maximised before the message dialog is shown, and the dialog call
                // blocks until the user closes it, so re-initialisation only starts afterwards.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<bool>(topMostAppWindow), false);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(maximizeAppWindow));

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Func<string, string, MessageDialogResult>
                    (MessageDialog.Show), restartMessage, restartMessageCaption);

                // Both handlers are removed before InitializeDriver adds them again; without this
                // each restart would attach another copy and every start or error would be handled
                // several times.
                MainInstance.AnalisysStarted -= RaiseRunStarted;
                MainInstance.ControlError -= MainInstance_ControlError;
                InitializeDriver(loger);
            }
            // ReSharper disable once CatchAllClause
            catch (Exception ex)
            {
                // Any failure in the UI calls or in re-initialisation is passed to
                // CommonLib.UnknownException and not rethrown, so callers of a restart never see
                // an exception.
                new CommonLib.UnknownException(ex);
            }
        }

        /// <summary>
        /// Обработчик события ошибки основной программы Rotor-Gene 6000
        /// 
        /// На данный момент, об ошибках сообщает только программа 6000.
        /// Диалоговые окна 6000 сообщают о тех ошибках, которые программе неизвестны.
        /// </summary>
        /// <param name="message">Текст сообщения об ошибке.</param>
        private void MainInstance_ControlError(string message)
        {
            // The model text is always "6000" here, whatever RotorGeneModel reports, and the
            // instrument's own message is inserted into the resource format.
            RestartMainInstance(string.Format(Resources.ControlErrorMessage, "6000", message),
                Resources.ControlErrorCaption);
        }

        // количество одновременно аннализируемых термоблоков: rotor-gene 6000 может анализировать 1 ротор в момент времени
        public override int AvailableDeviceCount
        {
            get { return 1; }
        }


        // максимальное количество одновременно выполняющихся задач: Rotor Gene 6000 не поддерживает многопоточность
        public override int MaximumRunnedDeviceTaskCount
        {
            get { return 1; }
        }
		
        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="mainInstance">Основной экземпляр Rotor-Gene Driver.</param>
        protected RotorGeneBase(T mainInstance)
        {
            // The main instance is supplied by the derived class; InitializeDriver later starts it
            // and attaches to its events.
            MainInstance = mainInstance;

            // Per-point results are Ct and an array of fluorescence readings; per-run results hold
            // the threshold, which GetProcessedRunResultsNew and loadCt store as a dictionary
            // keyed by channel name.
            MeasuredValuesForPoint.Add(new DeviceMeasuredValueDescription("Ct", ResultNames.Ct));
            MeasuredValuesForPoint.Add(new DeviceMeasuredValueDescription("Набор замеров флуоресценции", ResultNames.FluorescenceValues,
                default(E_ValueType), E_ValueDimension.Array));
            MeasuredValuesForRun.Add(new DeviceMeasuredValueDescription("Порог", ResultNames.Threashold, default(E_ValueType),
                default(E_ValueDimension), false));
        }

        /// <summary>
        /// Метод создает объект, содержащий информацию о выполняющейся задаче.
        /// </summary>
        public override RunInfo CreateRunInfo(int rotorIndex)
        {
            // rotorIndex must be a valid index into Units; the capacity of that unit becomes the
            // total position count of the new task.
            return new RunTaskInfo
            {
                UnitIndex = rotorIndex,
                TotalPositionCount = Units[rotorIndex].Capacity,
            };
        }

        public override void CreateSourceData(string dataFolderPath, string taskResultsFilePath)
        {
            // The task's results file is copied to the fixed source-data location inside
            // dataFolderPath, overwriting any earlier copy. FillSrcRunResults and
            // GetProcessedRunResultsNew read it back from there.
            string destFilePath = RotorGeneBaseHelper.GetSourceDataResultsFilePath(dataFolderPath);
            File.Copy(taskResultsFilePath, destFilePath, true);
        }

        /// <summary>
        /// Метод получает результаты анализа из файла с информацией о запущенной задаче
        /// </summary>
        /// <param name="srcDataFolderPath"> Полный путь к папке с информацией о запущенной задаче.</param>
        /// <param name="info"> Информация о запущенной задаче.</param>
        public override void FillSrcRunResults(string srcDataFolderPath, RunInfo info)
        {
            try
            {
                // info must be a RunTaskInfo; any other type fails the cast and is handled by the
                // catch below like any other error.
                RunTaskInfo runTaskInfo = (RunTaskInfo)info;
                string dataFile = RotorGeneBaseHelper.GetSourceDataResultsFilePath(srcDataFolderPath);
                Experiment experiment = Experiment.LoadFrom(dataFile);

                // A task with no points is taken to come from a debugger run. The sample ID format
                // is reset to 0 and saved back to the file, and the points are then built from the
                // samples marked as selected.
                if (runTaskInfo.Points.Count == 0)
                {
                    experiment.Samples.IDFormat = 0;
                    experiment.Save(dataFile);
                    GenerateDebuggerRunInfo(experiment, runTaskInfo);
                }

                // Each point whose position matches a detected sample gets fresh results
                // containing one fluorescence array per known channel.
                GetPointsFromExperimentWithFValues(experiment, runTaskInfo.Points);
            }
            // ReSharper disable once CatchAllClause
            catch (Exception ex) { new CommonLib.UnknownException(ex); }
        }

        /// <summary>
        /// Копирует точки и данные по каналу из первого словаря во второй, если в первом также есть точки. 
        /// 
        /// Метод нужен для агрегации результата при нескольких запусках обработки.
        /// </summary>
        /// <param name="pointsDict">Словарь для записи точек и данных по каналам.</param>
        /// <param name="point">Точка со всеми данными.</param>
        /// <param name="methodicRunInfo">Результат обработки методики для запуска.</param>
        /// <param name="channelName">Имя канала.</param>
        protected void CopyPointsValues(Dictionary<int, PointInfo> pointsDict, PointInfo point, RunInfo methodicRunInfo, string channelName)
        {
            // Points are matched by Position: the first time a position appears a copy is made and
            // registered both in the dictionary and in the run. Later calls for the same position
            // add further channels to that same copy.
            PointInfo newPoint;
            if (pointsDict.ContainsKey(point.Position))
            {
                newPoint = pointsDict[point.Position];
            }
            else
            {
                newPoint = DeviceDriverHelper.CopyPoint(point);
                pointsDict.Add(point.Position, newPoint);
                methodicRunInfo.Points.Add(newPoint);
            }
            // Only fluorescence values and Ct are carried over for the channel. A point without
            // that channel still gets its copy created above, but it has no channel data for it.
            if (point.PointResults.Channels.ContainsKey(channelName))
            {
                ChannelContext src = point.PointResults.Channels[channelName];
                ChannelContext dest;
                if (newPoint.PointResults.Channels.ContainsKey(channelName))
                {
                    dest = newPoint.PointResults.Channels[channelName];
                }
                else
                {
                    dest = new ChannelContext();
                    newPoint.PointResults.Channels.Add(channelName, dest);
                }

                DeviceDriverHelper.CopyValue(src, dest, ResultNames.FluorescenceValues);
                DeviceDriverHelper.CopyValue(src, dest, ResultNames.Ct);
            }
        }

        /// <summary>
        /// Создает объекты с настройками обработки, которые готовы к передачею в AddCtValues.
        /// </summary>
        /// <param name="methodicsProcessingSettings">Настойки обработки, переданные конструктором АПИ.</param>
        /// <returns>Готовые к передаче в AddCtValues настройки обработки для ротора. В объекте по индексу [0].ChannelsSettings содержит настройки обработки для ОДНОГО КАНАЛА, подходящие ко всем методикам.</returns>
        private IEnumerable<RotorGeneProcessing> CreateProcessings(IEnumerable<MethodicProcessingSettings> methodicsProcessingSettings)
        {
            // Channels with equal settings across methodics are grouped into one processing;
            // conflicting settings for the same channel open a further processing.
            List<RotorGeneProcessing> processings = new List<RotorGeneProcessing>();
            foreach (MethodicProcessingSettings methodicSettings in methodicsProcessingSettings)
            {
                foreach (MethodicChannelProcessingSettings channelSettings in methodicSettings.ChannelProcessingSettings)
                {
                    // Channel entries with an empty or null name are skipped entirely.
                    if (!string.IsNullOrEmpty(channelSettings.ChannelName))
                    {
                        bool added = false;
                        // The scan stops at the first processing that either lacks this channel,
                        // in which case the channel is added there, or already holds it with equal
                        // settings, in which case the methodic is merged in. Example: channel A
                        // appears with settings s1, then s2, then s1. The first goes into
                        // processing P1, the second into a new P2 because P1 has A with different
                        // settings, and the third merges into P1.
                        foreach (RotorGeneProcessing processing in processings)
                        {
                            if (processing.ChannelsSettings.ContainsKey(channelSettings.ChannelName))
                            {
                                RotorGeneChannelSettings channelSetting = processing.ChannelsSettings[channelSettings.ChannelName];
                                // Settings are compared with Equals on the CalculationSettings
                                // values; only an exact match lets two methodics share one channel
                                // entry.
                                if (!channelSetting.CalculationSettings.Equals(channelSettings.CalculationSettings))
                                {
                                    continue;
                                }

                                channelSetting.MethodicIds.Add(methodicSettings.Id);
                                foreach (int position in methodicSettings.Positions)
                                {
                                    // Every position of the methodic is recorded against the
                                    // methodic's Id, so results can later be split back by
                                    // methodic.
                                    channelSetting.Positions.Add(position, methodicSettings.Id);
                                }
                                added = true;
                                break;
                            }
                            else
                            {
                                RotorGeneChannelSettings channelSetting = new RotorGeneChannelSettings(methodicSettings, channelSettings);
                                processing.ChannelsSettings.Add(channelSettings.ChannelName, channelSetting);
                                added = true;
                                break;
                            }
                        }

                        // Reached when every existing processing already holds this channel with
                        // different settings, or when there are none yet.
                        if (!added)
                        {
                            RotorGeneProcessing processing = new RotorGeneProcessing();
                            processing.ChannelsSettings.Add(channelSettings.ChannelName, 
                                new RotorGeneChannelSettings(methodicSettings, channelSettings));
                            processings.Add(processing);
                        }
                    }
                }

            }

            return processings;
        }

        /// <summary>
        /// Builds one processed RunInfo per methodic, keyed by the methodic Id. Each methodic's own
        /// source-data file is re-read, its raw fluorescence is normalised channel by channel, NTC
        /// filtering is optionally applied, and Ct values are added. Missing Ct values are then
        /// filled with NaN.
        /// </summary>
        public Dictionary<long, RunInfo> GetProcessedRunResultsNew(string taskResultsFilePath, IEnumerable<MethodicProcessingSettings> methodicsProcessingSettings,
            bool isNeedToUpdateNormalisationSettings, RunInfo srcRunResults)
        {
            CommonLib.ApplicationLogger.Log(string.Format("RotorGene driver: GetProcessedRunResults() started [taskResultsFilePath = \"{0}\"; updateSettings = \"{1}\"]", taskResultsFilePath, isNeedToUpdateNormalisationSettings));
            // srcRunResults is only used for its UnitIndex, which sizes the new run via
            // CreateRunInfo; its points are not reused.
            RunTaskInfo runTaskInfo = (RunTaskInfo)srcRunResults;

            Dictionary<long, RunInfo> runInfos = new Dictionary<long, RunInfo>();

            foreach (MethodicProcessingSettings methodicSettings in methodicsProcessingSettings)
            {
                // Methodics without an existing source-data folder are silently left out of the
                // returned dictionary.
                if (!string.IsNullOrEmpty(methodicSettings.SrcDataFolderPath) && Directory.Exists(methodicSettings.SrcDataFolderPath))
                {
                    string dataFile = RotorGeneBaseHelper.GetSourceDataResultsFilePath(methodicSettings.SrcDataFolderPath);
                    Experiment experiment = Experiment.LoadFrom(dataFile);
                    
                    // Словарь каналов и словарь позиций со значениями флуоресценции по каждому каналу.
                    Dictionary<string, Dictionary<int, double[]>> rawValues = GetRawValuesFromExperiment(experiment);

                    // Each methodic gets its own RunTaskInfo, and GetPointsFromExperiment then
                    // clears and rebuilds its points from the detected samples in the file.
                    RunTaskInfo methodicRunInfo = (RunTaskInfo)CreateRunInfo(runTaskInfo.UnitIndex);
                    methodicRunInfo.RunId = methodicSettings.Id;

                    methodicRunInfo.PathToResults = dataFile;

                    GetPointsFromExperiment(experiment, methodicRunInfo.Points);

                    Dictionary<string, double> rotorThreasholds = new Dictionary<string, double>();
                    foreach (MethodicChannelProcessingSettings channelSettings in methodicSettings.ChannelProcessingSettings)
                    {
                        if (!String.IsNullOrEmpty(channelSettings.ChannelName))
                        {
                            // A channel that is configured but has no raw data in the file is
                            // skipped here; the NaN pass below still gives every point an entry
                            // for it.
                            if (rawValues.ContainsKey(channelSettings.ChannelName))
                            {
                                // The channel's settings string is parsed into RotorGene settings;
                                // when parsing yields null, defaults from a new
                                // RotorGeneCalculationSettings are used.
                                RotorGeneCalculationSettings rotorGeneCalculationSettings =
                                    DeviceDriverLib.CalculationSettings.CreateFromString<RotorGeneCalculationSettings>(channelSettings.CalculationSettings);
                                if (rotorGeneCalculationSettings == null)
                                {
                                    rotorGeneCalculationSettings = new RotorGeneCalculationSettings();
                                }

                                // Each channel name may appear only once in the methodic's
                                // settings, otherwise Add throws on the duplicate key. The NTC
                                // threshold becomes the per-run threshold for this channel.
                                rotorThreasholds.Add(channelSettings.ChannelName, rotorGeneCalculationSettings.ThreasholdNtc);

                                NormalizeDataParams normalizeDataParams = new NormalizeDataParams
                                {
                                    DeviceType = DataProcessingHelper.DeviceType.Rotor,
                                    ProcessingParams = rotorGeneCalculationSettings.ProcessingParams,
                                    IsUseCtCorrectionData = rotorGeneCalculationSettings.IsUseCtCorrectionData,
                                    MRParameters = rotorGeneCalculationSettings.MRParameters,
                                };

                                // Нормализация данных
                                foreach (PointInfo pointInfo in methodicRunInfo.Points)
                                {
                                    // Points without raw data for this channel get no context
                                    // here. A normalisation failure is only written to debug
                                    // output with the point name, leaving an empty context for
                                    // that point.
                                    if (rawValues[channelSettings.ChannelName].ContainsKey(pointInfo.Position))
                                    {
                                        ChannelContext channelContext = new ChannelContext();
                                        pointInfo.PointResults.Channels.Add(channelSettings.ChannelName, channelContext);
                                        try
                                        {
                                            NormalizeData(rawValues[channelSettings.ChannelName][pointInfo.Position], pointInfo.PointType,
                                                channelContext, normalizeDataParams);
                                        }
                                        catch (Exception)
                                        {
                                            Debug.WriteLine(pointInfo.Name);
                                        }
                                    }
                                }

                                // Фильтрация ntc
                                if (rotorGeneCalculationSettings.IsCalculateThreasholdNtc)
                                {
                                    // NTC filtering runs on the same raw data and points before Ct
                                    // calculation, using the threshold and the cut-point limit
                                    // from this channel's settings.
                                    NtcFilter(rawValues[channelSettings.ChannelName], methodicRunInfo.Points, channelSettings.ChannelName,
                                        new NtcDataParameters
                                        {
                                            ThreasholdNtc = rotorGeneCalculationSettings.ThreasholdNtc,
                                            CuttedPointsMaxCount = normalizeDataParams.ProcessingParams.CuttedPointsMaxCount,
                                        });
                                }

                                try
                                {
                                    // CtAddition from the processing parameters is passed through
                                    // to AddCtValues together with the same NTC parameters.
                                    double ctAddition = rotorGeneCalculationSettings.ProcessingParams.CtAddition;

                                    AddCtValues(rawValues[channelSettings.ChannelName], methodicRunInfo.Points,
                                        channelSettings.ChannelName, new NtcDataParameters
                                        {
                                            ThreasholdNtc = rotorGeneCalculationSettings.ThreasholdNtc,
                                            CuttedPointsMaxCount = normalizeDataParams.ProcessingParams.CuttedPointsMaxCount,
                                        }, ctAddition);
                                }
                                catch
                                {
                                    // A failure in Ct calculation is only logged; the points keep
                                    // what normalisation produced, and the NaN pass below gives
                                    // them a Ct.
                                    CommonLib.ApplicationLogger.Log(" Обработка данных завершилась ошибкой. Возможно, файл данных поврежден.");
                                }
                            }
                        }
                    }

                    // The threshold dictionary is stored under the run's threshold key, and holds
                    // one entry for each channel that had raw data.
                    methodicRunInfo.RunValues.Add(ResultNames.Threashold, rotorThreasholds);

                    // Создаем значения Ct там, где их не было. Гарантируем, что все точки будут иметь значение Ct.
                    foreach (PointInfo pointInfo in methodicRunInfo.Points)
                    {
                        // Guarantees every point has a results context before its channels are
                        // inspected.
                        if (pointInfo.PointResults == null)
                        {
                            pointInfo.PointResults = new PointContext();
                        }

                        foreach (ChannelContext channelContext in pointInfo.PointResults.Channels.Values)
                        {
                            if (!channelContext.Values.ContainsKey(ResultNames.Ct))
                            {
                                // Existing channels without a Ct get NaN. Configured channels
                                // absent from the point are then created holding only a NaN Ct, so
                                // consumers can index Ct by any configured channel.
                                channelContext.Values.Add(ResultNames.Ct, double.NaN);
                            }
                        }

                        foreach (string channelName in methodicSettings.ChannelProcessingSettings.Select(o=>o.ChannelName))
                        {
                            if (!String.IsNullOrEmpty(channelName) && !pointInfo.PointResults.Channels.Any(o => o.Key == channelName))
                            {
                                ChannelContext channelContext = new ChannelContext();
                                channelContext.Values.Add(ResultNames.Ct, double.NaN);
                                pointInfo.PointResults.Channels.Add(channelName, channelContext);
                            }
                        }
                    }

                    runInfos.Add(methodicRunInfo.RunId, methodicRunInfo);
                }
            }

            CommonLib.ApplicationLogger.Log(string.Format("RotorGene driver: GetProcessedRunResults() finished [taskResultsFilePath = \"{0}\"]", taskResultsFilePath));
            return runInfos;
        }

        /// <summary>
        /// Возвращает по имени анализа в контексте РотерДженом название канала, к которому относится анализ
        /// </summary>
        /// <param name="analisysName"> Имя анализа</param>
        protected string GetChannelNameFromAnalisysName(string analisysName)
        {
            // Extracts the text between the marker and the first '('. Example: "Cycling A.Green
            // (Page 1)" gives "Green". A name without the marker returns null. After the marker a
            // '(' must be present, otherwise Substring is called with -1 and throws.
            int index = analisysName.IndexOf("Cycling A.");
            if (index != -1)
            {
                string s = analisysName.Substring(index + "Cycling A.".Length);
                index = s.IndexOf('(');
                // Only trailing spaces are trimmed; leading spaces after the marker remain part of
                // the result.
                return s.Substring(0, index).TrimEnd(new[] { ' ' });
            }
            return null;
        }

        protected static void maximizeAppWindow()
        {
            // Static wrapper so it can be passed to Dispatcher.Invoke as an Action delegate.
            RotorGeneBaseHelper.MaximizeAppWindow();
        }

        protected static void topMostAppWindow(bool set)
        {
            // Static wrapper so it can be passed to Dispatcher.Invoke as an Action<bool> delegate.
            RotorGeneBaseHelper.TopMostAppWindow(set);
        }

        /// <summary>
        /// Метод прогружает данные Ct в файл с результатами анализа
        /// </summary>
        private void loadCt(string pathToFile, Experiment experiment, RunTaskInfo run, string ctValuesFilePath, string fluorValuesFilePath, bool isExpand, char separator, bool recalculateProcessedResults)
        {
            // The exported tables are regenerated when asked to, or when either cached file is
            // missing; otherwise both cached files are parsed with the given expand flag and
            // separator.
            recalculateProcessedResults = recalculateProcessedResults
                                          || !File.Exists(ctValuesFilePath)
                                          || !File.Exists(fluorValuesFilePath);
                                          
            // The application window is kept topmost for the whole operation and reset to normal
            // in the finally block, even when loading fails.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<bool>(topMostAppWindow), true);
            try
            {
                Dictionary<string, double> threasholds = new Dictionary<string, double>();
                // Only the first threshold found for a channel is kept; analyses with no threshold
                // or whose raw channel has no name are skipped.
                foreach (Quantitate quantitate in experiment.Analyses)
                {
                    string channelName = experiment.GetChannelNameByRawChannelRef(quantitate.RawChannelRef);
                    if (!String.IsNullOrEmpty(channelName))
                        if (quantitate.Threshold.HasValue && !threasholds.ContainsKey(channelName))
                            threasholds.Add(channelName, quantitate.Threshold.Value);
                }
                // run.RunValues must not already hold a threshold entry, otherwise Add throws.
                run.RunValues.Add(ResultNames.Threashold, threasholds);
                Dictionary<string, Dictionary<int, double>> analisysNamesToCtValues = new Dictionary<string, Dictionary<int, double>>();
                Dictionary<string, Dictionary<int, List<double>>> analisysNamesToFluorValues = new Dictionary<string, Dictionary<int, List<double>>>();
                
                if (recalculateProcessedResults)
                {
                    // A separate, freshly initialised lower driver does the export, so
                    // MainInstance is left alone. It is shut down once both exported files have
                    // been copied to the cache paths, or when the export or a copy fails.
                    T driver = new T() ;
                    driver.InitializeSecond();
                    try
                    {
                        string exportedCtValuesFilePath;
                        string exportedFluorValuesFilePath;
                        driver.FillValues(pathToFile, analisysNamesToCtValues, analisysNamesToFluorValues, out exportedCtValuesFilePath, out exportedFluorValuesFilePath);
                        File.Copy(exportedCtValuesFilePath, ctValuesFilePath, true);
                        File.Copy(exportedFluorValuesFilePath, fluorValuesFilePath, true);
                    }
                    finally
                    {
                        // Shutdown runs even if FillValues or a copy throws, so the second
                        // instance is never left running; the exception still propagates out of
                        // loadCt.
                        driver.Shutdown();
                    }
                }
                else
                {
                    RotorGeneLowerDriverBase.GetCtValuesFromExportedFile(ctValuesFilePath, analisysNamesToCtValues,
                        isExpand, separator);
                    RotorGeneLowerDriverBase.GetFluorescenseValuesFromExportedFile(fluorValuesFilePath,
                        analisysNamesToFluorValues, isExpand, separator);
                }

                foreach (KeyValuePair<string, Dictionary<int, double>> analisysNameToCtValues in analisysNamesToCtValues)
                {
                    // Ct tables are matched to device channels by exact equality with the name
                    // parsed from the analysis title, and only the first matching channel is used.
                    string analisysChannelName = GetChannelNameFromAnalisysName(analisysNameToCtValues.Key);
                    foreach (DeviceChannel channel in Channels)
                    {
                        if (String.Equals(analisysChannelName, channel.Name))
                        {
                            foreach (PointInfo point in run.Points)
                            {
                                ChannelContext channelContext;
                                if (!point.PointResults.Channels.ContainsKey(channel.Name))
                                {
                                    channelContext = new ChannelContext();
                                    point.PointResults.Channels.Add(channel.Name, channelContext);
                                }
                                else
                                {
                                    channelContext = point.PointResults.Channels[channel.Name];
                                }

                                // A Ct already present on the point's channel is not replaced, and
                                // positions absent from the table leave the channel without a Ct.
                                if (analisysNameToCtValues.Value.ContainsKey(point.Position) && !channelContext.Values.ContainsKey(ResultNames.Ct))
                                {
                                    channelContext.Values.Add(ResultNames.Ct, analisysNameToCtValues.Value[point.Position]);
                                }
                            }
                            break;
                        }
                    }
                }
                
                foreach (KeyValuePair<string, Dictionary<int, List<double>>> analisysNameToFluorValues in analisysNamesToFluorValues)
                {
                    foreach (DeviceChannel channel in Channels)
                    {
                        // Fluorescence tables are matched with Contains on the analysis name, not
                        // exact equality. The first device channel, in Channels order, whose name
                        // occurs in the title receives the data.
                        if (analisysNameToFluorValues.Key.Contains(channel.Name))
                        {
                            foreach (PointInfo point in run.Points)
                            {
                                ChannelContext channelContext;
                                if (!point.PointResults.Channels.ContainsKey(channel.Name))
                                {
                                    channelContext = new ChannelContext();
                                    point.PointResults.Channels.Add(channel.Name, channelContext);
                                }
                                else
                                {
                                    channelContext = point.PointResults.Channels[channel.Name];
                                }

                                if (analisysNameToFluorValues.Value.ContainsKey(point.Position) && !channelContext.Values.ContainsKey(ResultNames.FluorescenceValues))
                                {
                                    // The list of readings is copied into an array; as with Ct, an
                                    // existing fluorescence value is kept and not replaced.
                                    channelContext.Values.Add(ResultNames.FluorescenceValues, analisysNameToFluorValues.Value[point.Position].ToArray());
                                }
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<bool>(topMostAppWindow), false);
            }
        }

        protected Dictionary<string, Dictionary<int, double[]>> GetRawValuesFromExperiment(Experiment experiment)
        {
            // Result shape: channel name, then tube position, then the readings array. Only raw
            // channels whose mapped name exists in Channels are included, and only samples from
            // the first sample page.
            Dictionary<string, Dictionary<int, double[]>> rawValues =  new Dictionary<string, Dictionary<int, double[]>>();
            foreach (RawChannel rawChannel in experiment.RawChannels)
            {
                var channelName = experiment.GetChannelNameByRawChannelRef(rawChannel.Name);
                // Each raw channel must map to a different name, or Add below throws on the second
                // one.
                if (Channels.Exists(o => o.Name == channelName))
                {
                    rawValues.Add(channelName, new Dictionary<int, double[]>());
                    foreach (Sample sample in experiment.Samples.Pages[0].Samples)
                    {
                        if (sample.Type != E_SampleType.Undetected)
                        {
                            // Tube positions are 1-based while Readings is 0-based, so position 5
                            // reads Readings[4]; a position beyond the readings count throws.
                            rawValues[channelName].Add(sample.TubePosition,
                                rawChannel.Readings[sample.TubePosition - 1].Values.ToArray());
                        }
                    }
                }
            }

            return rawValues;
        }

        protected void GetPointsFromExperimentWithFValues(Experiment experiment, List<PointInfo> points)
        {
            // A file with no sample pages leaves the points untouched.
            if (experiment.Samples.Pages.Count > 0)
            {
                Dictionary<string, Dictionary<int, double[]>> rawValues = GetRawValuesFromExperiment(experiment);
                // Positions in points must be unique, or ToDictionary throws; samples whose
                // position has no point are ignored.
                Dictionary<int, PointInfo> pointByPosition = points.ToDictionary(pointInfo => pointInfo.Position);
                foreach (var sample in experiment.Samples.Pages[0].Samples)
                {
                    if (sample.Type != E_SampleType.Undetected && pointByPosition.ContainsKey(sample.TubePosition))
                    {
                        PointInfo pointInfo = pointByPosition[sample.TubePosition];
                        // Any earlier results on the point are replaced by a new context holding
                        // one fluorescence array per channel found in the file.
                        pointInfo.PointResults = new PointContext();
                        if (sample.Color != null)
                            pointInfo.Color = ConvertColorFromRotorGeneFormat(sample.Color.Value);

                        foreach (string channelName in rawValues.Keys)
                        {
                            ChannelContext channelContext = new ChannelContext();
                            // The lookup cannot miss, because rawValues holds every detected
                            // sample of page 0 for each channel, and this loop is limited to the
                            // same samples.
                            channelContext.Values.Add(ResultNames.FluorescenceValues, rawValues[channelName][sample.TubePosition]);
                            pointInfo.PointResults.Channels.Add(channelName, channelContext);
                        }
                    }
                }
            }
        }

        protected static void GetPointsFromExperiment(Experiment experiment, List<PointInfo> points)
        {
            // The list is always cleared first, so a file without pages or without detected
            // samples leaves it empty.
            points.Clear();
            if (experiment.Samples.Pages.Count > 0)
            {
                foreach (Sample sample in experiment.Samples.Pages[0].Samples)
                {
                    if (sample.Type != E_SampleType.Undetected)
                    {
                        PointInfo pi = new PointInfo
                        {
                            Position = sample.TubePosition,
                            PositionName = sample.TubePosition.ToString(),
                            Name = sample.Name,
                            PointType = sample.Type == E_SampleType.Sample ? E_PointType.Sample : E_PointType.Control,
                            PointResults = new PointContext(),
                        };

                        if (sample.Color != null)
                            pi.Color = ConvertColorFromRotorGeneFormat(sample.Color.Value);

                        points.Add(pi);
                    }
                }
            }
        }

        /// <summary>
        /// Метод создает модель для настройки параметров обработки
        /// </summary>
        /// <returns>Модель.</returns>
        public override ICalculationSettings CreateSettingsViewModel()
        {
            return new vmSettings();
        }

        /// <summary>
        /// Метод создает модель для создания и редактирования шаблонов анализа
        /// </summary>
        /// <returns>Модель.</returns>
        public override IAnalisysTemplateEdit CreateAnalisysTemplateViewModel()
        {
            return new vmRotorGeneAnalisysTemplate();
        }

        /// <summary>
        /// Метод запускает нагревательный блок
        /// </summary>
        /// <param name="runInfo">Информация о запущенной задаче</param>
        /// <param name="unitIndex">Индекс термоблока на котором выполняется задача</param>
        /// <param name="totalPositionCount">Количество позиций в термоблоке</param>
        /// <param name="analisysTemplatePath">Полный путь к шаблону анализа</param>
        /// <param name="pathToResults">Полный путь к папке с результатами анализа</param>
        /// <returns>true - программа запущена, false - ошибка при запуске</returns>
        public bool StartRun(RunInfo runInfo, int unitIndex, int totalPositionCount, string analisysTemplatePath, string pathToResults)
        {
            // Kept outside the try so the finally block can delete the temporary template whether
            // or not the run started.
            string tempAnalisysTemplatePath = null;
            try
            {
                // The template is filled from the run's task info before saving; runInfo is cast
                // with as, so a non-RunTaskInfo reaches FillData as null.
                ExperimentTemplate expTemplate = ExperimentTemplate.LoadFrom(analisysTemplatePath);

                RunTaskInfo rotorRunTaskInfo = runInfo as RunTaskInfo;

                RotorGeneBaseHelper.FillData(expTemplate, rotorRunTaskInfo);

                // GetTempFileName creates an empty .tmp file. It is removed, and the path is
                // reused with the .ret extension, with any stale file at that name deleted before
                // saving.
                tempAnalisysTemplatePath = Path.GetTempFileName();
                if (File.Exists(tempAnalisysTemplatePath))
                {
                    File.Delete(tempAnalisysTemplatePath);
                }

                tempAnalisysTemplatePath = tempAnalisysTemplatePath.Replace(".tmp", ".ret");
                if (File.Exists(tempAnalisysTemplatePath))
                {
                    File.Delete(tempAnalisysTemplatePath);
                }

                expTemplate.Save(tempAnalisysTemplatePath);
                // AnalisysFinished with Success is raised as soon as MainInstance.StartRun
                // returns.
                MainInstance.StartRun(tempAnalisysTemplatePath, pathToResults, unitIndex);
                RaiseAnalisysFinished(rotorRunTaskInfo, DeviceResultStatus.Success);
            }
            // ReSharper disable once CatchAllClause
            catch (Exception ex)
            {
                // On any error the exception is wrapped, RunFinished is raised with Fault, and
                // false is returned; the temporary template is still deleted.
                new CommonLib.UnknownException(ex);
                RaiseRunFinished(runInfo, DeviceResultStatus.Fault);
                return false;
            }
            finally
            {
                if (!String.IsNullOrEmpty(tempAnalisysTemplatePath) && File.Exists(tempAnalisysTemplatePath))
                {
                    File.Delete(tempAnalisysTemplatePath);
                }
            }
            return true;
        }

        public void OpenRun(object context, string pathToResults)
        {
            string tempFilePath = null;
            try
            {
                // The run is edited in a temporary .rex copy so that the original results file is
                // only overwritten if the copy actually changes.
                tempFilePath = Path.GetTempFileName().Replace(".tmp", ".rex");
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                File.Copy(pathToResults, tempFilePath, true);

                // A fresh second driver carries the caller's context. The context object records
                // the copy's write time before the run is opened, and the method blocks until that
                // driver's process exits.
                T driver = new T();
                driver.Context = context;
                driver.InitializeSecond();
                OpenedRunContext runContext = new OpenedRunContext(driver, tempFilePath);
                driver.OpenRun(tempFilePath);
                RaiseExternalEditPrepared();
                driver.Process.WaitForExit();

                // A change is detected by comparing hash codes of the last-write time before and
                // after editing. When they differ, the copy is written back over the original and
                // ExternalEditFinished receives the driver's context.
                if (runContext.Hash != File.GetLastWriteTime(tempFilePath).GetHashCode())
                {
                    File.Copy(tempFilePath, pathToResults, true);
                    RaiseExternalEditFinished(runContext.Driver.Context);
                }
            }
            finally
            {
                // A failure to delete the temporary copy is only logged, so it cannot hide an
                // exception from the try block.
                try
                {
                    if (tempFilePath != null && File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                // ReSharper disable once CatchAllClause
                catch (Exception ex)
                {
                    CommonLib.ApplicationLogger.Logger.Log(ex);
                }
            }
        }

        public override void OpenRun(string srcDataFolderPath)
        {
            // Opens the stored source-data file with no context; nothing happens when the file is
            // missing.
            string dataFile = RotorGeneBaseHelper.GetSourceDataResultsFilePath(srcDataFolderPath);
            if (File.Exists(dataFile))
            {
                OpenRun(null, dataFile);
            }
        }

        public override RunInfo CreateDebuggerRunInfo()
        {
            // Debugger runs always use unit index 0.
            return CreateRunInfo(0);
        }

        /// <summary>
        /// Получение информации о запущенной задаче
        /// </summary>
        private static void GenerateDebuggerRunInfo(Experiment experiment, RunTaskInfo info)
        {
            // Only samples on the first page whose Selected flag is set and true become points. A
            // null Selected counts as not selected, and the points carry no type or results.
            if (experiment.Samples.Pages.Count > 0)
            {
                foreach (var sample in experiment.Samples.Pages[0].Samples)
                {
                    if (sample.Selected.HasValue)
                    {
                        if (sample.Selected.Value)
                        {
                            PointInfo pi = new PointInfo { Position = sample.TubePosition, Name = sample.Name, PositionName = sample.TubePosition.ToString() };
                            info.Points.Add(pi);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Метод проверяет созданный Rotor-Gene 6000 файл с результатами анализа на корректность
        /// </summary>
        /// <param name="path">Файл с результатами анализа</param>
        public virtual string CheckResultsFile(string path)
        {
            // The base implementation reports nothing; derived drivers may override it to return a
            // description of a problem with the file.
            return null;
        }

        /// <summary>
        /// Обновляет актуальные данные в файле результатов эксперимента.
        /// </summary>
        /// <param name="newInfo">Новый результат запуска.</param>
        /// <param name="srcDataFolderPath">Папка с данными.</param>
        public void UpdateSavedData(RunInfo newInfo, string srcDataFolderPath)
        {
            // A missing results file makes this a no-op; otherwise the run info is written into
            // the experiment and saved in place.
            string dataFile = RotorGeneBaseHelper.GetSourceDataResultsFilePath(srcDataFolderPath);
            if (!File.Exists(dataFile))
            {
                return;
            }

            Experiment experiment = Experiment.LoadFrom(dataFile);

            // newInfo is cast with as, so a RunInfo of another type reaches FillData as null.
            RunTaskInfo runTaskInfo = newInfo as RunTaskInfo;

            RotorGeneBaseHelper.FillData(experiment, runTaskInfo);

            experiment.Save(dataFile);
        }

        /// <summary>
        /// Конвертирует цвет из формата Rotor-Gene 6000 в цвет .NET-приложения
        /// </summary>
        /// <param name="color">Цвет в формате Rotor-Gene 6000</param>
        /// <returns>Цвет .NET-приложения</returns>
        private static string ConvertColorFromRotorGeneFormat(int color)
        {
            // The low byte is red, the next is green and the third is blue; higher bits are
            // ignored. Example: 0x00FF8040 gives R=0x40, G=0x80, B=0xFF, which formats as
            // "#FF4080FF" because FromRgb sets full alpha.
            return
                System.Windows.Media.Color.FromRgb((byte)color, (byte)(color >> 8),
                    (byte)(color >> 16)).ToString();
        }

        public string GetSourceDataResultsFilePath(string sourceDataFolderPath)
        {
            // Exposes the helper's fixed source-data file location, the same path used by the
            // loading and saving methods above.
            return RotorGeneBaseHelper.GetSourceDataResultsFilePath(sourceDataFolderPath);
        }

        /// <summary>
        /// Освобождение ресурсов Rotor-Gene 6000 Driver
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Only the main instance is shut down; second instances are shut down by the
                // methods that create them, or by their own process exit. Errors are wrapped and
                // not rethrown.
                MainInstance.Shutdown();
            }
            catch (Exception ex)
            {
                new CommonLib.UnknownException(ex);
            }
        }

        #endregion

        #region Проектные классы

        /// <summary>
        /// Класс, содержащий в себе открытый контекст с запущенным RotorGene ПО
        /// </summary>
        private class OpenedRunContext
        {
            /// <summary>
            /// Конструктор класса OpenedRunContext
            /// </summary>
            /// <param name="driver">Драйвер</param>
            /// <param name="resultsFile">Файл с результатами анализа</param>
            public OpenedRunContext(T driver, string resultsFile)
            {
                // The hash of the results file's last-write time is taken here, so
                // OpenedRunContext must be created before the run is opened for OpenRun's change
                // check to work.
                Driver = driver;
                Hash = File.GetLastWriteTime(resultsFile).GetHashCode();
            }

            /// <summary>
            /// Драйвер
            /// </summary>
            public T Driver { get; private set; }
            
            /// <summary>
            /// Hash code of the last-write time captured at construction, compared after editing to
            /// decide whether the file changed.
            /// </summary>
            public int Hash { get; private set; }
        }

        /// <summary>
        /// The interface event maps onto the base class RunStarted, so subscribers through
        /// IRotorGeneBase get the notifications that InitializeDriver forwards from the main
        /// instance.
        /// </summary>
        event Action IRotorGeneBase.RunStarted
        {
            add{base.RunStarted += value;}	
            remove { base.RunStarted -= value; }
        }

        #endregion
    }
}
