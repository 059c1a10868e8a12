/*
 * Runs synthetic curves through the same normalise, NTC filter and Ct steps the device models use,
 * then checks the values each step leaves in a point's channel. Process gives each curve a
 * PointInfo whose 1-based Position also keys the raw data, so the later steps can match curves to
 * points. Normalisation must run first because the filter and Ct work on what it writes. The tests
 * then read the channel's Values dictionary through the ResultNames keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalculationLib;
using DeviceDriverLib;
using Xunit;
using static DeviceDriverLib.DataProcessingHelper;

namespace DeviceDriverLib.Tests
{
	public class DataProcessingHelperTests
	{
		const string Channel = "Green";
		/// <summary>
		/// Number of leading readings treated as disturbed; Sigmoid adds 500 to exactly this many,
		/// and both parameter sets get it.
		/// </summary>
		const int Cut = 3;
		const double Threshold = 500;

		// Height 1000 over a baseline of 200, half-way (so crossing 500) at cycle 20.5; the first
		// Cut readings are disturbed by +500.
		static double[] Sigmoid() => Enumerable.Range(1, 40)
			.Select(c => 200 + 1000 / (1 + Math.Exp(-(c - 20.5) / 1.5)) + (c <= Cut ? 500 : 0)).ToArray();

		static double[] Line(double start, double slope) => Enumerable.Range(1, 40).Select(c => start + slope * c).ToArray();

		// The chain of the device models' processed results: normalise each point, the NTC filter
		// if asked, then Ct with a Ct addition of 0.5.
		static List<PointInfo> Process(bool ntcFilter, params (E_PointType type, double[] raw)[] curves)
		{
			var points = new List<PointInfo>();
			var data = new Dictionary<int, double[]>();
			var normalizeParams = new NormalizeDataParams { ProcessingParams = new ProcessingParams { CuttedPointsMaxCount = Cut } };
			var ntcParams = new NtcDataParameters { ThreasholdNtc = Threshold, CuttedPointsMaxCount = Cut };
			foreach (var (type, raw) in curves)
			{
				var point = new PointInfo { Position = points.Count + 1, PointType = type, PointResults = new PointContext() };
				point.PointResults.Channels.Add(Channel, new ChannelContext());
				points.Add(point);
				data.Add(point.Position, raw);
				NormalizeData(raw, type, point.PointResults.Channels[Channel], normalizeParams);
			}
			if (ntcFilter)
				NtcFilter(data, points, Channel, ntcParams);
			AddCtValues(data, points, Channel, ntcParams, 0.5);
			return points;
		}

		static Dictionary<string, object> Values(PointInfo point) => point.PointResults.Channels[Channel].Values;

		[Fact]
		public void SigmoidLosesItsBaselineAndGetsTheCtOfItsCrossing()
		{
			var values = Values(Process(false, (E_PointType.Sample, Sigmoid()))[0]);
			var curve = (double[])values[ResultNames.FluorescenceValues];

			// The baseline of 200 is gone: cycles 4 to 8 lie near 0, the first reading keeps its
			// +500 disturbance (700 - 200) and the plateau ends near 1000.
			Assert.Equal(0, curve.Skip(Cut).Take(5).Average(), 1);
			Assert.Equal(500, curve[0], 0);
			Assert.Equal(1000, curve.Last(), 0);
			// 21.00 is the crossing cycle 20.5 plus the Ct addition of 0.5 passed to AddCtValues.
			Assert.Equal(21.00, (double)values[ResultNames.Ct], 2);
		}

		[Fact]
		public void CurvesThatNeverCrossGetNaN()
		{
			// A flat line never rises above 0 once normalised, and a curve of only Cut readings
			// has nothing left after the cut; both still get a Ct entry, holding NaN.
			var points = Process(false, (E_PointType.Sample, Line(300, 0)), (E_PointType.Sample, Sigmoid().Take(Cut).ToArray()));

			Assert.All(points, p => Assert.True(double.IsNaN((double)Values(p)[ResultNames.Ct])));
		}

		[Fact]
		public void NtcFilterLeavesNoCtToCurvesWithinTheNtc()
		{
			var points = Process(true, (E_PointType.Ntc, Line(250, 1.25)), (E_PointType.Sample, Line(300, 0.5)), (E_PointType.Sample, Sigmoid()));

			// Unlike a missed crossing, a filtered curve gets no Ct key at all, and the NTC itself
			// loses its Ct too.
			Assert.False(Values(points[0]).ContainsKey(ResultNames.Ct));
			Assert.False(Values(points[1]).ContainsKey(ResultNames.Ct));
			Assert.Equal(21.00, (double)Values(points[2])[ResultNames.Ct], 2);
		}

		/// <summary>
		/// An empty subclass gives CreateFromString a concrete type; the XML below has its name as
		/// the root element.
		/// </summary>
		public class TestSettings : CalculationSettings
		{
		}

		[Fact]
		public void CreateFromStringReadsGoodTextAndGivesNullOtherwise()
		{
			var settings = CalculationSettings.CreateFromString<TestSettings>(
				"<TestSettings><ThreasholdNtc>0.25</ThreasholdNtc><IsCalculateThreasholdNtc>true</IsCalculateThreasholdNtc>" +
				"<ProcessingParams><CuttedPointsMaxCount>5</CuttedPointsMaxCount><CtAddition>1.5</CtAddition></ProcessingParams></TestSettings>");

			Assert.Equal(0.25, settings.ThreasholdNtc);
			Assert.True(settings.IsCalculateThreasholdNtc);
			Assert.Equal(5, settings.ProcessingParams.CuttedPointsMaxCount);
			Assert.Equal(1.5, settings.ProcessingParams.CtAddition);
			// Empty and cut-off text give null rather than an exception.
			Assert.Null(CalculationSettings.CreateFromString<TestSettings>(""));
			Assert.Null(CalculationSettings.CreateFromString<TestSettings>("<TestSettings><ThreasholdNtc>x"));
		}
	}
}
