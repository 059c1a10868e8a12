using System.Collections.Generic;

namespace CalculationLib
{
	/// <summary>
	/// How the results of one methodic are processed: its positions, the folder with its source
	/// data and the settings of each channel.
	/// </summary>
	public class MethodicProcessingSettings
	{
		public long Id { get; set; }

		public string SrcDataFolderPath { get; set; }

		public IEnumerable<int> Positions { get; set; } = new List<int>();

		public IEnumerable<MethodicChannelProcessingSettings> ChannelProcessingSettings { get; set; } = new List<MethodicChannelProcessingSettings>();
	}

	public class MethodicChannelProcessingSettings
	{
		public string ChannelName { get; set; }

		/// <summary>
		/// The device's calculation settings as text (see DeviceDriverLib.CalculationSettings).
		/// </summary>
		public string CalculationSettings { get; set; }
	}
}
