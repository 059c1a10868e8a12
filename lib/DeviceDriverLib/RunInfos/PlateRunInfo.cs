using System;
using CalculationLib;

namespace DeviceDriverLib.RunInfos
{
	/// <summary>
	/// A run on a plate of RowCount x ColumnCount wells.
	/// </summary>
	[Serializable]
	public class PlateRunInfo : RunInfo
	{
		public int ColumnCount { get; set; }

		public int RowCount { get; set; }
	}
}
