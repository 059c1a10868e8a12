using System;
using System.Collections.Generic;
using System.Linq;
using CalculationLib;

namespace DeviceDriverLib
{
	/// <summary>
	/// The processing of fluorescence curves that device models return as processed results:
	/// baseline removal, the NTC filter and Ct. Readings are one per cycle; a curve's first
	/// CuttedPointsMaxCount readings are left out of every rule.
	/// </summary>
	public static class DataProcessingHelper
	{
		/// <summary>
		/// The number of readings after the cut whose mean is the baseline.
		/// </summary>
		const int BaselinePointsCount = 5;

		public enum DeviceType
		{
			Rotor,
			PriviNorCfx96
		}

		public class NormalizeDataParams
		{
			public DeviceType DeviceType { get; set; }

			public ProcessingParams ProcessingParams { get; set; }

			public bool IsUseCtCorrectionData { get; set; }

			public MRParameters MRParameters { get; set; }
		}

		public class NtcDataParameters
		{
			public double ThreasholdNtc { get; set; }

			public int CuttedPointsMaxCount { get; set; }
		}

		/// <summary>
		/// Stores under ResultNames.FluorescenceValues the curve less its baseline: the mean of the
		/// first readings after the cut (none if the curve ends before them).
		/// </summary>
		public static void NormalizeData(double[] values, E_PointType pointType, ChannelContext channelContext, NormalizeDataParams parameters)
		{
			int cut = parameters.ProcessingParams.CuttedPointsMaxCount;
			double[] window = values.Skip(cut).Take(BaselinePointsCount).ToArray();
			double baseline = window.Length > 0 ? window.Average() : 0;
			channelContext.Values[ResultNames.FluorescenceValues] = values.Select(v => v - baseline).ToArray();
		}

		/// <summary>
		/// Takes out of data the positions whose normalised curve never rises, after the cut,
		/// above the highest normalised curve of the channel's NTC points. Without NTC curves
		/// nothing is taken out.
		/// </summary>
		public static void NtcFilter(Dictionary<int, double[]> data, List<PointInfo> points, string channel, NtcDataParameters parameters)
		{
			int cut = parameters.CuttedPointsMaxCount;
			double[] ntcMaxima = points.Where(p => p.PointType == E_PointType.Ntc)
				.Select(p => GetNormalizedCurve(p, channel)).Where(c => c != null && c.Length > cut)
				.Select(c => c.Skip(cut).Max()).ToArray();
			if (ntcMaxima.Length == 0)
				return;

			double ntcMax = ntcMaxima.Max();
			foreach (int position in data.Keys.ToList())
			{
				double[] curve = GetNormalizedCurve(points.FirstOrDefault(p => p.Position == position), channel);
				if (curve != null && !curve.Skip(cut).Any(v => v > ntcMax))
					data.Remove(position);
			}
		}

		/// <summary>
		/// Writes ResultNames.Ct into the channel of each point whose position data holds: the
		/// one-based cycle, interpolated between two readings, at which the normalised curve first
		/// rises to the threshold after the cut, plus ctAddition; NaN if it never does.
		/// </summary>
		public static void AddCtValues(Dictionary<int, double[]> data, List<PointInfo> points, string channel, NtcDataParameters parameters, double ctAddition)
		{
			foreach (int position in data.Keys)
			{
				PointInfo point = points.FirstOrDefault(p => p.Position == position);
				double[] curve = GetNormalizedCurve(point, channel);
				if (curve == null)
					continue;

				point.PointResults.Channels[channel].Values[ResultNames.Ct] =
					GetCt(curve, parameters.ThreasholdNtc, parameters.CuttedPointsMaxCount) + ctAddition;
			}
		}

		static double GetCt(double[] curve, double threshold, int cut)
		{
			for (int i = Math.Max(cut, 0) + 1; i < curve.Length; i++)
			{
				// Reading i is cycle i + 1, so the crossing lies between cycles i and i + 1.
				if (curve[i - 1] < threshold && curve[i] >= threshold)
					return i + (threshold - curve[i - 1]) / (curve[i] - curve[i - 1]);
			}
			return double.NaN;
		}

		static double[] GetNormalizedCurve(PointInfo point, string channel)
		{
			ChannelContext context;
			object curve;
			if (point?.PointResults == null || !point.PointResults.Channels.TryGetValue(channel, out context)
				|| !context.Values.TryGetValue(ResultNames.FluorescenceValues, out curve))
				return null;
			return curve as double[];
		}
	}
}
