/*
 * Drives a 96-well plate PCR instrument through an external driver loaded by LoadDriver and its
 * manager program, whose folder InitializeDriver finds before loading. StartRun unpacks an
 * analysis template archive into temporary protocol and plate-setup files and passes them to the
 * driver. GetProcessedRunResults and FillResults read a "results.pcrd" experiment file back
 * through the same driver and turn its per-well, per-fluor samples into Ct and fluorescence values
 * keyed by channel designation. OpenRunForEdit starts the manager program on a results file and
 * waits for it to exit. The Loader and Monitor properties throw until the driver fields are set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PriviNor.PCR.Data.PlateSetups;
using Cfx96.AnalisysTemplate;
using Cfx96.CalculationSettings;
using Cfx96.Properties;
using Cfx96DriverBridge;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using CalculationLib;
using ControlLibrary.Popups;
using ControlLibrary.Popups.MessageBox;
using DeviceDriverLib;
using DeviceDriverLib.RunInfos;
using ICSharpCode.SharpZipLib.Zip;
using CommonLib;
using Microsoft.Win32;
using MsiUtils;

namespace Cfx96
{
	public partial class PriviNorCfx96Lower : DeviceModel
	{
		#region Private consts

		/// <summary>
		/// Installer product code passed to MSIUtils.GetProductInstallLocation in InitializeDriver,
		/// which is the first place searched for the manager folder.
		/// </summary>
		const string PriviNorProductCode = "{1AF8163A-EAAD-4CFF-B980-83BC84015EDA}";

		/// <summary>
		/// Fallback folder, checked in InitializeDriver only after PriviNorX64DefaultPath is found
		/// missing.
		/// </summary>
		const string PriviNorX32DefaultPath = @"C:\Program Files\PriviNor\CFX";

		/// <summary>
		/// Fallback folder, checked first when the installer lookup returns nothing.
		/// </summary>
		const string PriviNorX64DefaultPath = @"C:\Program Files (x86)\PriviNor\CFX";

		#endregion

		#region Fields

		/// <summary>
		/// Set by InitializeDriver just before LoadDriver runs.
		/// </summary>
		protected ISimpleLogger _log;

		private CfxVersion _version = CfxVersion.Cfx96C1000;

		/// <summary>
		/// Passed to the driver's Start, together with _deviceSerialNumber, when
		/// RestartDriverLoaderIfNeeded restarts it.
		/// </summary>
		private bool _isInEmulationMode = true;

		/// <summary>
		/// Folder that holds PriviNorCFXManager.exe. InitializeDriver fills it, and OpenRunForEdit
		/// uses it as both the program folder and the working directory.
		/// </summary>
		private string _priviNorPath;

		private string _deviceSerialNumber = null;

		/// <summary>
		/// Домен приложения для драйвера
		/// </summary>
		private AppDomain _driverDomain;

		/// <summary>
		/// Интерфейс для работы с драйвером
		/// </summary>
		private ICfxDriverManager _driverLoader;

		/// <summary>
		/// Read only through Monitor, which throws while this is null.
		/// </summary>
		private ICfxDriverMonitor _driverMonitor;

		/// <summary>
		/// Static, so every instance shares one array, and each constructor call replaces it with a
		/// fresh one.
		/// </summary>
		private static DeviceUnit[] units;

		/// <summary>
		/// Static, so only one editor process can run across all instances; OpenRunForEdit returns
		/// false while this is set.
		/// </summary>
		static Process _dataEditProcess;

		#endregion

		#region Свойства и события

		/// <summary>
		/// Every driver call in this class goes through here, so using it before the driver is
		/// loaded throws instead of failing later on a null reference.
		/// </summary>
		protected ICfxDriverManager Loader
		{
			get
			{
				if (_driverLoader == null)
				{
					throw new InvalidOperationException("Driver loader not initialized!");
				}
				return _driverLoader;
			}
		}

		protected ICfxDriverMonitor Monitor
		{
			get
			{
				if (_driverMonitor == null)
				{
					throw new InvalidOperationException("Driver loader not initialized!");
				}
				return _driverMonitor;
			}
		}

		#endregion

		#region Инициализация

		/// <summary>
		/// Sets up the channel list and the measured-value descriptions that all the result code
		/// depends on.
		/// </summary>
		public PriviNorCfx96Lower()
		{
			Name = "PriviNor CFX 96";

			// Lookups elsewhere match these names exactly against FluorName in experiment data and
			// ChannelName in methodic settings, and results are stored under the matching
			// channel's Designation.
			Channels.Add(new DeviceChannel("FAM", "Green"));
			Channels.Add(new DeviceChannel("HEX", "Yellow"));
			Channels.Add(new DeviceChannel("ROX", "Orange"));
			Channels.Add(new DeviceChannel("Cy5", "Red"));
			Channels.Add(new DeviceChannel("Quasar 705", "Crimson"));

			// Ct and the raw fluorescence array are stored per point and channel; the threshold is
			// stored once per run as a designation-to-value map.
			MeasuredValuesForPoint.Add(new DeviceMeasuredValueDescription("Ct", ResultNames.Ct, E_ValueType.Double, E_ValueDimension.None, true, true));
			MeasuredValuesForPoint.Add(new DeviceMeasuredValueDescription("Набор замеров флуоресценции", ResultNames.FluorescenceValues, E_ValueType.Double, E_ValueDimension.Array, true, true));
			MeasuredValuesForRun.Add(new DeviceMeasuredValueDescription("Порог", ResultNames.Threashold, E_ValueType.Double, E_ValueDimension.None, false, true));

			// One slot per PriviNorCfx96Unit member. The enum has a single member, so the array
			// has length 1 and index 0 is the plate.
			units = new DeviceUnit[Enum.GetNames(typeof(PriviNorCfx96Unit)).Length];
			units[(int)PriviNorCfx96Unit.WellPlate96] = new DeviceUnit()
			{
				Name = "96-Well Plate",
				Capacity = 96,
				ColumnCount = 12,
				RowCount = 8,
				DeviceUnitCode = "Plate96"
			};
		}

		#endregion

		#region Public functions

		/// <summary>
		/// Builds one run result per methodic whose source folder exists, keyed by methodic Id. It
		/// copies the matching points, reads the folder's experiment file, then normalises, filters
		/// and computes Ct per configured channel.
		/// </summary>
		public override Dictionary<long, RunInfo> GetProcessedRunResults(string pathToTaskFile, IEnumerable<MethodicProcessingSettings> methodicsSettings, bool isNeedToUpdateNormalisationSettings, RunInfo runInfo)
		{
			var result = new Dictionary<long, RunInfo>();
			PlateRunInfo srcRunInfo = (PlateRunInfo)runInfo;

			foreach (MethodicProcessingSettings methodicSetting in methodicsSettings)
			{
				// Methodics with no folder, or a folder that does not exist, are left out of the
				// result entirely.
				if (!string.IsNullOrEmpty(methodicSetting.SrcDataFolderPath) && Directory.Exists(methodicSetting.SrcDataFolderPath))
				{
					string filepath = GetSourceDataResultsFilePath(methodicSetting.SrcDataFolderPath);
					// An existing results file in the folder is kept as it is, so processing reads
					// the folder's copy and not pathToTaskFile.
					if (!File.Exists(filepath)) File.Copy(pathToTaskFile, filepath, true);

					// Each methodic gets its own run info, with the source run's Id and plate
					// size.
					PlateRunInfo methodicRunInfo = new PlateRunInfo { RunId = srcRunInfo.RunId, ColumnCount = srcRunInfo.ColumnCount, RowCount = srcRunInfo.RowCount };
					foreach (PointInfo srcPointInfo in srcRunInfo.Points)
					{
						// Only points whose Position is listed in the methodic are taken; each one
						// gets an empty context for every configured channel that Channels knows
						// by name.
						if (methodicSetting.Positions.Contains(srcPointInfo.Position))
						{
							PointInfo pointInfo = DeviceDriverHelper.CopyPoint(srcPointInfo);
							foreach (var channel in methodicSetting.ChannelProcessingSettings)
							{
								var ch = Channels.FirstOrDefault(c => c.Name == channel.ChannelName);
								if (ch != null && !pointInfo.PointResults.Channels.ContainsKey(ch.Designation))
								{
									pointInfo.PointResults.Channels.Add(ch.Designation, new ChannelContext());
								}
							}

							methodicRunInfo.Points.Add(pointInfo);
						}
					}

					// A null result skips all calculation, and points keep only the NaN Ct values
					// added further down.
					PriviNorCfx96ExperimentData edata = Loader.ReadExperimentData(filepath);
					// When none of the methodic's positions matched, points are built from the
					// wells in the file itself, if the driver gave its data.
					if (edata != null && methodicRunInfo.Points.Count == 0) GenerateDebuggerRunInfo(edata, methodicRunInfo);
					if (edata != null)
					{
						// The plate size stored in the file replaces the size copied from the
						// source run.
						methodicRunInfo.ColumnCount = edata.ColumnCount;
						methodicRunInfo.RowCount = edata.RowCount;

						methodicRunInfo.RunValues.Clear();
						Dictionary<string, double> thresholds = new Dictionary<string, double>();

						foreach (MethodicChannelProcessingSettings channelSettings in methodicSetting.ChannelProcessingSettings)
						{
							// Settings come from the channel's stored string; when parsing gives
							// null, default settings are used.
							var cfxCalcSettings = DeviceDriverLib.CalculationSettings.CreateFromString<PriviNorCfx96CalculationSettings>(channelSettings.CalculationSettings);
							if (cfxCalcSettings == null) cfxCalcSettings = new PriviNorCfx96CalculationSettings();

							// First throws when the configured channel name is not one of the
							// constructor's channels.
							string channelDesignation = Channels.First(c => c.Name == channelSettings.ChannelName).Designation;

							// Maps a 1-based well position to its raw fluorescence array. Only
							// wells with data in this channel are added, and NtcFilter and
							// AddCtValues work from this map.
							var calculationCtAndFluorData = new Dictionary<int, double[]>();
							// The stored run threshold is the configured ThreasholdNtc, not a
							// value read from the file.
							thresholds.Add(channelDesignation, cfxCalcSettings.ThreasholdNtc);
							var normalisationParams = new DataProcessingHelper.NormalizeDataParams
							{
								DeviceType = DataProcessingHelper.DeviceType.PriviNorCfx96,
								ProcessingParams = cfxCalcSettings.ProcessingParams,
								IsUseCtCorrectionData = cfxCalcSettings.IsUseCtCorrectionData,
								MRParameters = cfxCalcSettings.MRParameters
							};

							foreach (var point in methodicRunInfo.Points)
							{
								PriviNorCfx96SampleExperimentData sampleExperimentData = null;
								// Position is 1-based and PlateIndex is 0-based: on a 12-column
								// plate, position 13 looks for PlateIndex 12, which is well B1.
								var fluorsWithOurChannelName = edata.Fluors.FirstOrDefault(o => o.FluorName == channelSettings.ChannelName);
								if (fluorsWithOurChannelName != null)
								{
									sampleExperimentData = fluorsWithOurChannelName.Samples.FirstOrDefault(o => o.PlateIndex == (point.Position - 1));
								}
								// A well with no sample in this fluor gets no fluorescence entry
								// and no normalisation; its Ct is set to NaN by the loop after the
								// channels.
								if (sampleExperimentData == null) continue;
								calculationCtAndFluorData.Add(point.Position, sampleExperimentData.FluorValues);
								// Points made by GenerateDebuggerRunInfo get here the context that
								// copied points got above.
								if (point.PointResults == null) point.PointResults = new PointContext();
								if (!point.PointResults.Channels.ContainsKey(channelDesignation)) point.PointResults.Channels.Add(channelDesignation, new ChannelContext());
								var pointChannelResult = point.PointResults.Channels[channelDesignation];
								// The normalised results are written into pointChannelResult,
								// which belongs to this point and channel.
								DataProcessingHelper.NormalizeData(sampleExperimentData.FluorValues, point.PointType, pointChannelResult, normalisationParams);
							}

							// The NTC filter runs only when enabled, and always before
							// AddCtValues, so Ct is computed on the filtered data.
							if (cfxCalcSettings.IsCalculateThreasholdNtc)
								DataProcessingHelper.NtcFilter(calculationCtAndFluorData, methodicRunInfo.Points, channelDesignation,
									new DataProcessingHelper.NtcDataParameters
									{
										ThreasholdNtc = cfxCalcSettings.ThreasholdNtc,
										CuttedPointsMaxCount = normalisationParams.ProcessingParams.CuttedPointsMaxCount,
									});

							// A failure here is logged and swallowed, so the other channels are
							// still processed and the wells left without Ct get NaN below.
							try
							{
								double ctAddition = cfxCalcSettings.ProcessingParams.CtAddition;
								DataProcessingHelper.AddCtValues(calculationCtAndFluorData, methodicRunInfo.Points, channelDesignation,
									new DataProcessingHelper.NtcDataParameters
									{
										ThreasholdNtc = cfxCalcSettings.ThreasholdNtc,
										CuttedPointsMaxCount = normalisationParams.ProcessingParams.CuttedPointsMaxCount
									}, ctAddition);
							}
							catch
							{
								ApplicationLogger.Log(" Обработка данных завершилась ошибкой. Возможно, файл данных поврежден.");
							}
						}

						// Run thresholds are stored only when the file was read.
						methodicRunInfo.RunValues.Add(ResultNames.Threashold, thresholds);
					}

					// Добавляем результаты расчетов если они потерялись
					foreach (PointInfo pointInfo in methodicRunInfo.Points)
					{
						// Every point ends up with a context, and every channel context on it has
						// a Ct key, so readers of the result always find one, NaN when nothing was
						// computed.
						if (pointInfo.PointResults == null)
							pointInfo.PointResults = new PointContext();

						foreach (ChannelContext channelResult in pointInfo.PointResults.Channels.Values)
						{
							if (!channelResult.Values.ContainsKey(ResultNames.Ct))
								channelResult.Values.Add(ResultNames.Ct, double.NaN);
						}

						// Covers channels that were configured but never given a context, such as
						// wells the file had no data for.
						foreach (var channelName in methodicSetting.ChannelProcessingSettings.Select(o => o.ChannelName))
						{
							var channelDesignation = Channels.First(c => c.Name == channelName).Designation;
							if (!pointInfo.PointResults.Channels.Any(o => o.Key == channelDesignation))
							{
								var channelResult = new ChannelContext();
								channelResult.Values.Add(ResultNames.Ct, double.NaN);
								pointInfo.PointResults.Channels.Add(channelDesignation, channelResult);
							}
						}
					}

					result.Add(methodicSetting.Id, methodicRunInfo);
				}
			}

			return result;
		}

		#endregion

		#region Drivers loading

		/// <summary>
		/// The manager folder is searched in this order: installer location, the "(x86)" default
		/// folder, the other default folder, the saved setting, and finally a file dialog. Failing
		/// all of these throws before the driver is loaded.
		/// </summary>
		protected override void InitializeDriver(ISimpleLogger logger)
		{
			#region Поиск папки с софтом

			_priviNorPath = MSIUtils.GetProductInstallLocation(PriviNorProductCode);

			if(string.IsNullOrEmpty(_priviNorPath))
			{
				if(Directory.Exists(PriviNorX64DefaultPath))
				{
					_priviNorPath = PriviNorX64DefaultPath;
				}
				else if(Directory.Exists(PriviNorX32DefaultPath))
				{
					_priviNorPath = PriviNorX32DefaultPath;
				}
				else if(Directory.Exists(Settings.Default.PriviNorPath))
				{
					_priviNorPath = Settings.Default.PriviNorPath;
				}
			}

			if(string.IsNullOrEmpty(_priviNorPath))
			{
					// Runs on the UI thread and blocks until the user closes the dialogs;
					// cancelling leaves the path empty.
					Application.Current.Dispatcher.Invoke((Action)(() =>
					                                               	{
					                                               		MessageDialog.ShowError(Resources.PriviNorChoosePathMessage, Resources.PriviNorStartError);
					                                               		OpenFileDialog openFileDialog = new OpenFileDialog
					                                               		                                	{
					                                               		                                		Filter = @"PriviNorCFXManager.exe|PriviNorCFXManager.exe",
					                                               		                                		Multiselect = false,
					                                               		                                		Title = Resources.PriviNorChoosePathCaption
					                                               		                                	};

					                                               		// ShowDialog returns a nullable bool, and false or
					                                               		// cancel skips saving.
					                                               		if(openFileDialog.ShowDialog().Value)
					                                               		{
					                                               			// Stores the folder of the chosen executable.
					                                               			// OpenRunForEdit combines this folder with
					                                               			// "PriviNorCFXManager.exe".
					                                               			_priviNorPath = Path.GetDirectoryName(openFileDialog.FileName);

					                                               			// Saved so the next start finds the folder at the
					                                               			// settings step without asking the user.
					                                               			Settings.Default.PriviNorPath = _priviNorPath;
					                                               			Settings.Default.Save();
					                                               		}
					                                               	})
					                         );
			}

			// Still empty here means every source failed, so LoadDriver is never reached.
			if(string.IsNullOrEmpty(_priviNorPath))
			{
				throw new DriverInitializationException(Resources.PriviNorNotFoundErrorMessage, Resources.PriviNorStartError);
			}

			#endregion

			// The logger is assigned before LoadDriver, so it is ready while the driver loads.
			_log = logger;
			LoadDriver();
		}

		#endregion

		#region Общая информация о аппарате

		public override DeviceUnit[] Units
		{
			get
			{
				return units;
			}
		}

		public override int AvailableDeviceCount
		{
			get
			{
				// Only one device is offered, and only one task can run on it at a time.
				return 1;
			}
		}

		public override int MaximumRunnedDeviceTaskCount
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// Its members index the Units array.
		/// </summary>
		protected enum PriviNorCfx96Unit
		{
			WellPlate96
		}

		#endregion

		#region Расчеты

		public override ICalculationSettings CreateSettingsViewModel()
		{
			return new Cfx96.CalculationSettings.vmSettings();
		}

		public override IAnalisysTemplateEdit CreateAnalisysTemplateViewModel()
		{
			return new vmPriviNorCfx96AnalisysTemplate();
		}

		/// <summary>
		/// unitIndex indexes Units, and only index 0 (WellPlate96) is filled.
		/// </summary>
		public override RunInfo CreateRunInfo(int unitIndex)
		{
			var plateInfo = new PlateRunInfo
			{
				ColumnCount = Units[unitIndex].ColumnCount,
				RowCount = Units[unitIndex].RowCount,
			};

			return plateInfo;
		}

		/// <summary>
		/// Overwrites any results.pcrd already in the folder with the task's results file.
		/// </summary>
		public override void CreateSourceData(string dataFolderPath, string taskResultsFilePath)
		{
			string newFilePath = GetSourceDataResultsFilePath(dataFolderPath);
			File.Copy(taskResultsFilePath, newFilePath, true);
		}

		#endregion

		#region Interface implementation

		/// <summary>
		/// A failure while stopping the driver is ignored, so the driver domain is still unloaded.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				if (_driverLoader != null)
					_driverLoader.Stop();
			}
			catch (Exception)
			{
				// ignore
			}
			UnloadDriver();
		}

		/// <summary>
		/// Blocks until the external editor exits; the "changed" flag from OpenRunForEdit is not
		/// passed on.
		/// </summary>
		public override void OpenRun(string srcDataFolderPath)
		{
			string pathToFile = GetSourceDataResultsFilePath(srcDataFolderPath);
			if (!File.Exists(pathToFile))
				throw new FileNotFoundException("Data file not found.", pathToFile);

			OpenRunForEdit(pathToFile);
		}

		/// <summary>
		/// Gives an empty 12×8 plate with no points; points are built from the file later by
		/// GenerateDebuggerRunInfo.
		/// </summary>
		public override RunInfo CreateDebuggerRunInfo()
		{
			return CreateRunInfo((int)PriviNorCfx96Unit.WellPlate96);
		}

		public override void FillSrcRunResults(string srcDataFolderPath, RunInfo runInfo)
		{
			FillResults(GetSourceDataResultsFilePath(srcDataFolderPath), (PlateRunInfo)runInfo);
		}

		#endregion

		#region Public functions and properties

		/// <summary>
		/// Every source data folder uses this fixed file name, both when writing it and when
		/// reading it.
		/// </summary>
		public string GetSourceDataResultsFilePath(string sourceDataFolderPath)
		{
			return Path.Combine(sourceDataFolderPath, "results.pcrd");
		}

		public string DeviceSerialNumber
		{
			get
			{
				return _deviceSerialNumber;
			}
			set
			{
				_deviceSerialNumber = value;
			}
		}

		public bool IsInEmulationMode
		{
			get
			{
				return _isInEmulationMode;
			}
			set
			{
				_isInEmulationMode = value;
			}
		}

		public Orientation DefaultDeviceTaskOrientation { get; set; }

		#endregion

		#region Public functions and properties

		protected string PriviNorPath
		{
			get
			{
				return _priviNorPath;
			}
		}

		#endregion

		#region Private functions

		/// <summary>
		/// Returns true when the file's last write time differs after the editor exits. It returns
		/// false at once while another editor process is open, and blocks the calling thread until
		/// the editor closes.
		/// </summary>
		protected bool OpenRunForEdit(string filePath)
		{
			if (_dataEditProcess != null)
				return false;

			try
			{
				// The hash of the last-write timestamp is compared, not the file contents, so a
				// save that leaves the timestamp unchanged counts as no change.
				int hashBeforeOpen = File.GetLastWriteTime(filePath).GetHashCode();

				_dataEditProcess = new Process
				{
					StartInfo =
					                   {
					                                FileName = Path.Combine(PriviNorPath, "PriviNorCFXManager.exe"),
					                                UseShellExecute = false,
					                                WorkingDirectory = PriviNorPath,
					                                Arguments = string.Format("\"{0}\"", filePath)
					                   }
				};

				_dataEditProcess.Start();
				// Derived classes are notified after the process starts and before this method
				// waits for it to exit.
				OnRunOpened();
				_dataEditProcess.WaitForExit();

				int hashAfterClose = File.GetLastWriteTime(filePath).GetHashCode();
				return hashBeforeOpen != hashAfterClose;
			}
			finally
			{
				// Released and cleared in every case, including a failed Start, so a later
				// call can open the editor again.
				if (_dataEditProcess != null) _dataEditProcess.Dispose();
				_dataEditProcess = null;
			}
		}

		protected virtual void OnRunOpened()
		{
		}

		/// <summary>
		/// Stops and restarts the driver with the stored emulation flag and serial number. Nothing
		/// happens when no driver is loaded or when it is a CfxDriverBridge.
		/// </summary>
		protected void RestartDriverLoaderIfNeeded()
		{
			if (_driverLoader == null)
				return;

			if (_driverLoader is CfxDriverBridge)
				return;

			_driverLoader.Stop();
			_driverLoader.Start(_isInEmulationMode, _deviceSerialNumber);
		}

		/// <summary>
		/// Uses the field directly, so it must be called after the driver is loaded.
		/// </summary>
		protected void StartDriverLoader(bool isEmulation, string serialNumber)
		{
			_driverLoader.Start(isEmulation, serialNumber);
		}

		/// <summary>
		/// Unloading the driver's AppDomain also drops the driver objects created in it; errors
		/// during unloading are swallowed.
		/// </summary>
		void UnloadDriver()
		{
			try
			{
				if (_driverDomain != null)
					AppDomain.Unload(_driverDomain);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Builds one point per distinct well across all fluors, so the first fluor that lists a
		/// well sets its name, color and type. Example with ColumnCount 12 and PlateIndex 13: row
		/// 13/12 = 1 gives 'B', column 13%12+1 = 2, so the point is "B2" at Position 14.
		/// ColumnCount must be non-zero.
		/// </summary>
		static void GenerateDebuggerRunInfo(PriviNorCfx96ExperimentData data, PlateRunInfo info)
		{
			var plateIndexToPointInfo = new Dictionary<int, PointInfo>();
			foreach (var fluor in data.Fluors)
				foreach (var sampleExperimentData in fluor.Samples)
				{
					var samplePosition = sampleExperimentData.PlateIndex + 1;
					if (!plateIndexToPointInfo.ContainsKey(samplePosition))
					{
						char rowName = (char)(sampleExperimentData.PlateIndex / info.ColumnCount + 'A');
						string colName = ((sampleExperimentData.PlateIndex % info.ColumnCount) + 1).ToString();
						var pointInfo = new PointInfo
						{
							Name = sampleExperimentData.SampleId,
							Position = samplePosition,
							Color = sampleExperimentData.Color,
							PositionName = string.Format("{0}{1}", rowName, colName)
						};
						plateIndexToPointInfo.Add(samplePosition, pointInfo);

						// Standard, quant and RNA standard samples become Standard, Nac becomes
						// Ntc, and every other type becomes Positive.
						switch (sampleExperimentData.SampleType)
						{
							case PlateSetupConventions.SampleType.Std:
							case PlateSetupConventions.SampleType.Quant:
							case PlateSetupConventions.SampleType.Rnastd:
								pointInfo.PointType = E_PointType.Standard;
								break;
							case PlateSetupConventions.SampleType.Nac:
								pointInfo.PointType = E_PointType.Ntc;
								break;
							case PlateSetupConventions.SampleType.Pos:
							case PlateSetupConventions.SampleType.Neg:
							default:
								pointInfo.PointType = E_PointType.Positive;
								break;
						}
						info.Points.Add(pointInfo);
					}
				}
		}

		/// <summary>
		/// Checks the connection, unpacks the template into two temporary files, hands them to the
		/// driver and reports the outcome. Both temporary files are deleted on every path once the
		/// preparation has started.
		/// </summary>
		public bool StartRun(RunInfo info, int unitIndex, int totalPositionCount, string analisysTemplatePath, string pathToResults)
		{
			// Returns before any temporary file is created.
			if (!Loader.IsDeviceConnected)
			{
				MessageDialog.ShowError(Messages.DeviceNotConnected);
				return false;
			}

			#region Подготовка

			string tempProtocolPath = null;
			string tempPlateSetupPath = null;
			try
			{
				PlateRunInfo pInfo = info as PlateRunInfo;
				if (pInfo == null)
					return false;

				// GetTempFileName creates an empty file on disk for each path.
				tempProtocolPath = Path.GetTempFileName();
				tempPlateSetupPath = Path.GetTempFileName();
				using (FileStream anaFileStream = File.Open(analisysTemplatePath, FileMode.Open, FileAccess.Read))
				{
					using (ZipInputStream zs = new ZipInputStream(anaFileStream))
					{
						byte[] buf = new byte[1024];
						ZipEntry theEntry;
						// The template is a zip archive. Its first entry goes to tempProtocolPath and
						// its second to tempPlateSetupPath, and any later entries are ignored. If there
						// is only one entry, tempPlateSetupPath stays as the empty temp file.
						if ((theEntry = zs.GetNextEntry()) != null)
						{
							// The empty temp file is replaced by a name with the entry's
							// extension, e.g. an entry ending in ".xyz" turns tmpAB12.tmp into
							// tmpAB12.xyz; any file already at that name is removed first.
							if (File.Exists(tempProtocolPath))
							{
								File.Delete(tempProtocolPath);
								tempProtocolPath = Path.Combine(Path.GetDirectoryName(tempProtocolPath),
															Path.GetFileNameWithoutExtension(tempProtocolPath) + Path.GetExtension(theEntry.Name));
								if (File.Exists(tempProtocolPath))
									File.Delete(tempProtocolPath);
							}

							// The entry's bytes are copied in 1024-byte chunks until Read returns
							// 0, the end of the current entry.
							using (FileStream outPut = File.Open(tempProtocolPath, FileMode.OpenOrCreate, FileAccess.Write))
							{
								int size;
								while ((size = zs.Read(buf, 0, buf.Length)) > 0)
								{
									outPut.Write(buf, 0, size);
								}
							}
						}

						if ((theEntry = zs.GetNextEntry()) != null)
						{
							if (File.Exists(tempPlateSetupPath))
							{
								File.Delete(tempPlateSetupPath);
								tempPlateSetupPath = Path.Combine(Path.GetDirectoryName(tempPlateSetupPath),
															Path.GetFileNameWithoutExtension(tempPlateSetupPath) + Path.GetExtension(theEntry.Name));
								if (File.Exists(tempPlateSetupPath))
									File.Delete(tempPlateSetupPath);
							}

							using (FileStream outPut = File.Open(tempPlateSetupPath, FileMode.OpenOrCreate, FileAccess.Write))
							{
								int size;
								while ((size = zs.Read(buf, 0, buf.Length)) > 0)
								{
									outPut.Write(buf, 0, size);
								}
							}
						}
					}
				}
			#endregion


				try
				{
					// The driver's reply decides the outcome: null means started, an empty string
					// means the user cancelled, and any other text is an error message.
					String error = Loader.StartRun(pInfo, tempProtocolPath,tempPlateSetupPath, pathToResults);
					if (error == null)
					{
						RaiseRunStarted();
						return true;
					}

					if (error == "")
					{
						// A cancel is reported as a finished run with TerminatedByUser.
						RaiseRunFinished(pInfo, DeviceResultStatus.TerminatedByUser);
						return false;
					}

					// The progress dialog is hidden first so the error message is not shown behind
					// it.
					if (ProgressBarDialog.IsShown) ProgressBarDialog.Hide(); 
					MessageDialog.ShowError(error);
					return false;
				}
				catch (Exception ex)
				{
					// The exception object is created here, not thrown; the run is reported as
					// terminated and false is returned.
					new UnknownException(ex);
					RaiseRunFinished(pInfo, DeviceResultStatus.TerminatedByUser);
					return false;
				}

			}
			catch (Exception ex)
			{
				new UnknownException(ex);
				return false;
			}
			finally
			{
				// Runs after the returns above too, so the renamed temp files are removed whatever
				// the driver did.
				if (!string.IsNullOrEmpty(tempProtocolPath) && File.Exists(tempProtocolPath))
					File.Delete(tempProtocolPath);
				if (!string.IsNullOrEmpty(tempPlateSetupPath) && File.Exists(tempPlateSetupPath))
					File.Delete(tempPlateSetupPath);
			}
		}

		/// <summary>
		/// Reads the experiment file through the driver and writes sample names, rounded Ct, raw
		/// fluorescence and per-channel thresholds into info. A read error shows a message and ends
		/// in the outer catch, so callers never see an exception.
		/// </summary>
		void FillResults(string pathToFile, PlateRunInfo info)
		{
			try
			{
				PriviNorCfx96ExperimentData data;
				try
				{
					ApplicationLogger.Debug("before ReadExperimentData");
					data = Loader.ReadExperimentData(pathToFile);
				}
				catch (Exception ee)
				{
					ApplicationLogger.Log(ee);
					// The message is shown on the UI thread before rethrowing, and the outer catch
					// then handles the rethrown exception.
					Application.Current.Dispatcher.Invoke(new Func<String,MessageDialogResult> (ControlLibrary.Popups.MessageBox.MessageDialog.ShowError),DispatcherPriority.Normal, Resources.BadResultFileError);
					throw new PriviNorCfx96Exception(Resources.BadResultFileError, ee);
				}
				
				if (data != null)
				{
					// Points are built while info still holds its old ColumnCount, which is only
					// replaced by the file's value below.
					if (info.Points.Count == 0) GenerateDebuggerRunInfo(data, info);

					Dictionary<int, PointInfo> plateIndexToPointInfo = new Dictionary<int, PointInfo>();

					info.ColumnCount = data.ColumnCount;
					info.RowCount = data.RowCount;

					info.RunValues.Clear();
					Dictionary<string, double> thresholds = new Dictionary<string, double>();
					// When two fluors share a channel, the later one's threshold overwrites the
					// earlier one's.
					info.RunValues.Add(ResultNames.Threashold, thresholds);

					foreach (var fluor in data.Fluors)
					{
						// Fluors whose names are not among the constructor's channels are skipped
						// entirely.
						DeviceChannel channel = Channels.Find(o => o.Name == fluor.FluorName);
						if (channel == null)
							continue;

						string designation = channel.Designation;

						if (thresholds.ContainsKey(designation))
							thresholds[designation] = fluor.Threashold;
						else
							thresholds.Add(designation, fluor.Threashold);

						foreach (var sample in fluor.Samples)
						{
							PointInfo pointInfo;
							// Caches the PlateIndex-to-point lookup so each well searches
							// info.Points at most once; wells with no matching point are searched
							// again each time and then skipped.
							if (plateIndexToPointInfo.ContainsKey(sample.PlateIndex))
								pointInfo = plateIndexToPointInfo[sample.PlateIndex];
							else
							{
								int position = sample.PlateIndex + 1;
								pointInfo = info.Points.Find(o => o.Position == position);
								if (pointInfo != null)
									plateIndexToPointInfo.Add(sample.PlateIndex, pointInfo);
							}

							if (pointInfo != null)
							{
								// Set once per fluor, so the last fluor that lists the well
								// decides the point's name.
								pointInfo.Name = sample.SampleId;

								if (pointInfo.PointResults == null)
									pointInfo.PointResults = new PointContext();

								ChannelContext channelResult;
								if (pointInfo.PointResults.Channels.ContainsKey(designation))
									channelResult = pointInfo.PointResults.Channels[designation];
								else
								{
									channelResult = new ChannelContext();
									pointInfo.PointResults.Channels.Add(designation, channelResult);
								}

								// Ct is rounded to two decimals, e.g. 23.456 is stored as 23.46.
								if (channelResult.Values.ContainsKey(ResultNames.Ct))
									channelResult.Values[ResultNames.Ct] = Math.Round(sample.Ct,2);
								else
									channelResult.Values.Add(ResultNames.Ct, Math.Round(sample.Ct,2));

								if (channelResult.Values.ContainsKey(ResultNames.FluorescenceValues))
									channelResult.Values[ResultNames.FluorescenceValues] = sample.FluorValues;
								else
									channelResult.Values.Add(ResultNames.FluorescenceValues, sample.FluorValues);
							}
						}
					}

					// Points the file had no samples for still get an empty context, so later code
					// can read it without a null check.
					foreach (PointInfo pointInfo in info.Points)
						if (pointInfo.PointResults == null)
							pointInfo.PointResults = new PointContext();
				}
			}
			catch (Exception ex)
			{
				new UnknownException(ex);
			}
		}

		#endregion
	}
}
