using System;

namespace DeviceDriverLib
{
	/// <summary>
	/// A block, plate or rotor that the device runs.
	/// </summary>
	public class DeviceUnit
	{
		public string Name { get; set; }

		public int Capacity { get; set; }

		public int ColumnCount { get; set; }

		public int RowCount { get; set; }

		public string DeviceUnitCode { get; set; }
	}

	/// <summary>
	/// A measuring channel: the device's name for it (a dye or a colour) and its designation.
	/// </summary>
	public class DeviceChannel
	{
		public DeviceChannel(string name, string designation)
		{
			Name = name;
			Designation = designation;
		}

		public string Name { get; }

		public string Designation { get; }
	}

	public enum E_ValueType
	{
		Double
	}

	public enum E_ValueDimension
	{
		None,
		Array
	}

	/// <summary>
	/// A value that a device model gives, with its caption and the result name it is stored under.
	/// </summary>
	public class DeviceMeasuredValueDescription
	{
		public DeviceMeasuredValueDescription(string caption, string resultName, E_ValueType valueType = E_ValueType.Double,
			E_ValueDimension dimension = E_ValueDimension.None, bool isVisible = true, bool isSaved = true)
		{
			Caption = caption;
			ResultName = resultName;
			ValueType = valueType;
			Dimension = dimension;
			IsVisible = isVisible;
			IsSaved = isSaved;
		}

		public string Caption { get; }

		public string ResultName { get; }

		public E_ValueType ValueType { get; }

		public E_ValueDimension Dimension { get; }

		public bool IsVisible { get; }

		public bool IsSaved { get; }
	}

	public enum DeviceResultStatus
	{
		Success,
		Fault,
		TerminatedByUser
	}

	/// <summary>
	/// The names under which results are stored in ChannelContext.Values and RunInfo.RunValues.
	/// </summary>
	public static class ResultNames
	{
		public const string Ct = "Ct";

		public const string FluorescenceValues = "FluorescenceValues";

		public const string Threashold = "Threashold";
	}

	/// <summary>
	/// The editor of a device's calculation settings.
	/// </summary>
	public interface ICalculationSettings
	{
	}

	/// <summary>
	/// The editor of a device's analysis template (the file a run starts from).
	/// </summary>
	public interface IAnalisysTemplateEdit
	{
		string Name { get; set; }

		string FilePath { get; set; }

		bool CanSave();
	}

	/// <summary>
	/// A driver could not be initialised; the caption titles the message shown to the user.
	/// </summary>
	public class DriverInitializationException : Exception
	{
		public DriverInitializationException(string message, string caption)
			: base(message)
		{
			Caption = caption;
		}

		public string Caption { get; }
	}
}
