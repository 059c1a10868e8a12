using System;
using System.Collections.Generic;

namespace CalculationLib
{
	/// <summary>
	/// A run: its points with their results and the values of the whole run. Serializable,
	/// because it is written to files and passed between application domains.
	/// </summary>
	[Serializable]
	public class RunInfo
	{
		public long RunId { get; set; }

		public List<PointInfo> Points { get; } = new List<PointInfo>();

		/// <summary>
		/// Values of the whole run by result name, e.g. the threshold of each channel.
		/// </summary>
		public Dictionary<string, object> RunValues { get; } = new Dictionary<string, object>();

		/// <summary>
		/// Channel name to the position used to calibrate that channel.
		/// </summary>
		public Dictionary<string, int> CalibrationPositions { get; } = new Dictionary<string, int>();
	}

	public enum E_PointType
	{
		Sample,
		Control,
		Positive,
		Standard,
		Ntc
	}

	/// <summary>
	/// One position of a run (a well or a tube) and its results.
	/// </summary>
	[Serializable]
	public class PointInfo
	{
		/// <summary>
		/// One-based position.
		/// </summary>
		public int Position { get; set; }

		public string PositionName { get; set; }

		public string Name { get; set; }

		public E_PointType PointType { get; set; }

		/// <summary>
		/// Colour as "#AARRGGBB".
		/// </summary>
		public string Color { get; set; }

		public PointContext PointResults { get; set; }
	}

	/// <summary>
	/// The results of a point by channel.
	/// </summary>
	[Serializable]
	public class PointContext
	{
		public Dictionary<string, ChannelContext> Channels { get; } = new Dictionary<string, ChannelContext>();
	}

	/// <summary>
	/// The results of a point in one channel by result name (a double or a double[]).
	/// </summary>
	[Serializable]
	public class ChannelContext
	{
		public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
	}
}
