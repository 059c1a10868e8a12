using System;
using System.Collections.Generic;
using CalculationLib;
using CommonLib;

namespace DeviceDriverLib
{
	/// <summary>
	/// A device as the host program sees it: its channels and units, its runs and their results.
	/// The host creates a model, calls Initialize once, then uses the members below.
	/// </summary>
	public abstract class DeviceModel : IDisposable
	{
		public string Name { get; set; }

		public List<DeviceChannel> Channels { get; } = new List<DeviceChannel>();

		/// <summary>
		/// The values that the model gives for each point.
		/// </summary>
		public List<DeviceMeasuredValueDescription> MeasuredValuesForPoint { get; } = new List<DeviceMeasuredValueDescription>();

		/// <summary>
		/// The values that the model gives for a whole run.
		/// </summary>
		public List<DeviceMeasuredValueDescription> MeasuredValuesForRun { get; } = new List<DeviceMeasuredValueDescription>();

		public bool IsInitialized { get; protected set; }

		public bool IsVirtualMode { get; protected set; }

		public event Action RunStarted;

		public event Action<DeviceModel, RunInfo, DeviceResultStatus> RunFinished;

		/// <summary>
		/// The device's own program has opened a run for editing.
		/// </summary>
		public event Action ExternalEditPrepared;

		/// <summary>
		/// The edited run was saved; the argument is the context the edit was opened with.
		/// </summary>
		public event Action<object> ExternalEditFinished;

		/// <summary>
		/// Initialises the driver. IsInitialized is true afterwards unless the driver reset it or
		/// threw, in which case the exception reaches the host.
		/// </summary>
		public void Initialize(ISimpleLogger logger)
		{
			IsInitialized = true;
			try
			{
				InitializeDriver(logger);
			}
			catch
			{
				IsInitialized = false;
				throw;
			}
		}

		protected void RaiseRunStarted()
		{
			RunStarted?.Invoke();
		}

		protected void RaiseRunFinished(RunInfo info, DeviceResultStatus status)
		{
			RunFinished?.Invoke(this, info, status);
		}

		protected void RaiseExternalEditPrepared()
		{
			ExternalEditPrepared?.Invoke();
		}

		protected void RaiseExternalEditFinished(object context)
		{
			ExternalEditFinished?.Invoke(context);
		}

		protected abstract void InitializeDriver(ISimpleLogger logger);

		public abstract DeviceUnit[] Units { get; }

		public abstract int AvailableDeviceCount { get; }

		public abstract int MaximumRunnedDeviceTaskCount { get; }

		public abstract RunInfo CreateRunInfo(int unitIndex);

		public abstract RunInfo CreateDebuggerRunInfo();

		/// <summary>
		/// Stores the device's results file of a run in the run's data folder.
		/// </summary>
		public abstract void CreateSourceData(string dataFolderPath, string taskResultsFilePath);

		/// <summary>
		/// Reads the raw results stored in the data folder into the run.
		/// </summary>
		public abstract void FillSrcRunResults(string srcDataFolderPath, RunInfo info);

		/// <summary>
		/// Computes the results of each methodic from the stored raw results; the key is the
		/// methodic Id.
		/// </summary>
		public abstract Dictionary<long, RunInfo> GetProcessedRunResults(string taskResultsFilePath, IEnumerable<MethodicProcessingSettings> methodicsSettings,
			bool isNeedToUpdateNormalisationSettings, RunInfo srcRunInfo);

		public abstract ICalculationSettings CreateSettingsViewModel();

		public abstract IAnalisysTemplateEdit CreateAnalisysTemplateViewModel();

		/// <summary>
		/// Opens the stored run in the device's own program.
		/// </summary>
		public abstract void OpenRun(string srcDataFolderPath);

		public abstract void Dispose();
	}
}
