using System;
using System.IO;
using System.Xml.Serialization;

namespace DeviceDriverLib
{
	/// <summary>
	/// The calculation settings of a channel, stored as XML text in
	/// MethodicChannelProcessingSettings.CalculationSettings. Devices derive their own settings.
	/// </summary>
	public class CalculationSettings
	{
		/// <summary>
		/// The threshold of the normalised curve at which Ct is read.
		/// </summary>
		public double ThreasholdNtc { get; set; }

		/// <summary>
		/// Whether positions whose curve stays within the NTC curves get no Ct.
		/// </summary>
		public bool IsCalculateThreasholdNtc { get; set; }

		public bool IsUseCtCorrectionData { get; set; }

		public ProcessingParams ProcessingParams { get; set; } = new ProcessingParams();

		public MRParameters MRParameters { get; set; } = new MRParameters();

		/// <summary>
		/// The settings as a methodic stores them: XmlSerializer's text of the device's settings.
		/// </summary>
		public string ToText()
		{
			using (var writer = new StringWriter())
			{
				new XmlSerializer(GetType()).Serialize(writer, this);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Reads settings written by XmlSerializer; returns null for empty or unreadable text.
		/// </summary>
		public static T CreateFromString<T>(string text) where T : CalculationSettings
		{
			if (string.IsNullOrEmpty(text))
				return null;
			try
			{
				using (var reader = new StringReader(text))
					return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}
	}

	public class ProcessingParams
	{
		/// <summary>
		/// The number of first cycles left out of the baseline, the NTC comparison and the Ct.
		/// </summary>
		public int CuttedPointsMaxCount { get; set; }

		/// <summary>
		/// Added to every Ct.
		/// </summary>
		public double CtAddition { get; set; }
	}

	/// <summary>
	/// Parameters that the settings carry for the normalisation; no computation here reads them.
	/// </summary>
	public class MRParameters
	{
	}
}
