/*
 * Serializable run description that adds a results path, unit index, tube count and template path
 * to RunInfo.
 */
using System;
using CalculationLib;

namespace RotorGeneBase
{
	[Serializable()]
	public class RunTaskInfo : RunInfo
	{
		public string PathToResults { get; set; }
		public int UnitIndex { get; set; }
		public int TotalPositionCount { get; set; }
		public string AnalisysTemplatePath { get; set; }
	}
}
