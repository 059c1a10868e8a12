// Stand-in for the quantitation of the CFX Manager assemblies (PriviNor.PCR.Analysis): for each
// calibrated fluorophor of the plate, each well's curve at a step (its plate reads in the
// fluorophor's channel, cycle by cycle), its baseline taken off; the fluorophor's threshold and the
// cycle at which each curve crosses it.
// Rules of the stand-in: the baseline is the least-squares line over cycles 3 to 15; the threshold
// is ten times the standard deviation of the curves about their mean over those cycles; the
// crossing is interpolated between the cycles either side, NaN for a curve that stays below.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using PriviNor.Common.ExecutableObject;
using PriviNor.PCR.Analysis.ExportAnalysisData;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.PlateSetups;

namespace PriviNor.PCR.Analysis
{
    public interface IPCRData
    {
        Fluorophor Fluorophor { get; }
        int FluorID { get; }
        int NumberCycles { get; }
        double Threshold { get; }
        WellSample[] WellSamples { get; }
        ISeries[] SeriesArray { get; }
    }

    public interface ISeries
    {
        int WellPlateIndex { get; }
        WellSample WellSample { get; }
        ScalarVector TimebaseVector { get; }
        ScalarVector AmplitudeVector { get; }
        double Ct { get; }
        Color WellColor { get; }
    }

    public class PCRQuant : IAnalysisObject
    {
        private const int c_FirstBaselineCycle = 3;
        private const int c_LastBaselineCycle = 15;

        private IPCRData[] m_Data;
        private readonly string m_Name;
        private int m_StepNumber;

        internal PCRQuant(string name)
        {
            m_Name = name;
        }

        public event EventHandler<DataChangedEventArgs> DataUpdatedEvent;
        public event EventHandler<DataChangedEventArgs> DataDirtyEvent;

        public PlateSetup2 WellGroupPlateSetup { get; private set; }

        public bool IsValidDataEmpty
        {
            get { return m_Data == null; }
        }

        /// <summary>
        /// Answers the "IPCRDataArray" of the request; other keys get no value.
        /// </summary>
        public ListDictionary GetData(ListDictionary request)
        {
            ListDictionary data = new ListDictionary();
            foreach (object key in request.Keys)
            {
                data.Add(key, "IPCRDataArray".Equals(key) ? m_Data : null);
            }
            return data;
        }

        /// <summary>
        /// Quantifies the same step again through the global data's engine.
        /// </summary>
        public void AsynchUpdate(ListDictionary globalData)
        {
            ((DataAnalysisEngine)globalData["DataAnalysisEngine"]).QueueUpScenario(PCR_Constants.ScenarioID.PCRQuantScenario, m_Name, new object[] { m_StepNumber });
            new QueuedForceDataUpdate(globalData, delegate { }).AsynchUpdate();
        }

        internal void OnDataDirty()
        {
            EventHandler<DataChangedEventArgs> handler = DataDirtyEvent;
            if (handler != null)
            {
                handler(this, new DataChangedEventArgs());
            }
        }

        /// <summary>
        /// With no step yet (0, a real-time quantitation) the first step with plate reads.
        /// </summary>
        internal void Quantify(CoreAnalysis core, int stepNumber, DataAccessHelper dataAccessHelper)
        {
            ExperimentalData2 edo = core.Edo;
            if (stepNumber == 0 && edo.RunData.PlateReadsData.Count > 0)
            {
                stepNumber = edo.RunData.PlateReadsData.Min(r => r.StepNumber);
            }
            m_StepNumber = stepNumber;
            PlateSetup2 plate = edo.PlateSetup2Data;
            List<PlateRead> reads = edo.RunData.PlateReadsData.Where(r => r.StepNumber == stepNumber).OrderBy(r => r.CycleNumber).ToList();
            if (reads.Count == 0)
            {
                throw new InvalidOperationException("No plate reads at step " + stepNumber + ".");
            }
            double[] cycles = reads.Select(r => (double)r.CycleNumber).ToArray();
            int[] baseline = Enumerable.Range(0, cycles.Length).Where(i => cycles[i] >= c_FirstBaselineCycle && cycles[i] <= c_LastBaselineCycle).ToArray();

            List<IPCRData> data = new List<IPCRData>();
            foreach (Fluorophor fluor in plate.Fluors)
            {
                // Only the first non-ID calibration whose name matches the fluorophor is used; a
                // fluorophor with no such calibration is left out, so m_Data can hold fewer
                // entries than the plate has fluorophors.
                CalibrationData calibration = edo.RunData.Calibrations.Calibrations.Find(c => !c.IsIdCalibration && Fluorophor.IsNamed(fluor, c.FluorName));
                if (calibration == null)
                {
                    continue;
                }
                // Each well gives at most its first sample of this fluorophor, so a well with two
                // samples of one dye still yields one curve.
                WellSample[] samples = plate.AllWells().SelectMany(w => w.WellSamples.Where(s => Fluorophor.IsNamed(s.Fluor, fluor.FluorName)).Take(1)).ToArray();
                Series[] series = Array.ConvertAll(samples, s => new Series
                {
                    WellSample = s,
                    TimebaseVector = new ScalarVector(cycles),
                    AmplitudeVector = new ScalarVector(TakeOffBaseline(core, cycles, baseline, reads.Select(r => (double)r.GetWellAvg(calibration.Channel, s.PlateIndex)).ToArray())),
                    WellColor = dataAccessHelper.GetWellDataAnalysisParams(null, fluor.FluorId, s.PlateIndex).WellColor
                });
                // The deviation is pooled over every well's baseline residuals: if each well's
                // residuals are +1 and -1, the deviation is 1 and the threshold 10. With no
                // baseline cycles the threshold is 0.
                double threshold = 10 * StandardDeviation(series, baseline);
                foreach (Series curve in series)
                {
                    curve.Ct = CrossingCycle(cycles, curve.AmplitudeVector.ScalarArray, threshold);
                }
                data.Add(new PCRData { Fluorophor = fluor, FluorID = fluor.FluorId, NumberCycles = cycles.Length, Threshold = threshold, WellSamples = samples, SeriesArray = series });
            }
            m_Data = data.ToArray();
            WellGroupPlateSetup = plate;

            EventHandler<DataChangedEventArgs> handler = DataUpdatedEvent;
            if (handler != null)
            {
                handler(this, new DataChangedEventArgs());
            }
        }

        private static double[] TakeOffBaseline(CoreAnalysis core, double[] cycles, int[] baseline, double[] values)
        {
            // If no baseline correction scenario has set a mode, or there are fewer than two
            // baseline cycles, the raw reads are returned unchanged.
            if (core.BaselineMode == null || baseline.Length < 2)
            {
                return values;
            }
            double meanCycle = baseline.Average(i => cycles[i]);
            double meanValue = baseline.Average(i => values[i]);
            // Example: baseline cycles 3, 4 and 5 with values 2, 4 and 6 give a mean cycle of 4, a
            // mean value of 4 and a slope of 2, so each corrected value there is 0.
            double slope = baseline.Sum(i => (cycles[i] - meanCycle) * (values[i] - meanValue)) / baseline.Sum(i => (cycles[i] - meanCycle) * (cycles[i] - meanCycle));
            return Enumerable.Range(0, values.Length).Select(i => values[i] - meanValue - slope * (cycles[i] - meanCycle)).ToArray();
        }

        private static double StandardDeviation(Series[] series, int[] baseline)
        {
            double[] deviations = series.SelectMany(s =>
            {
                double[] values = s.AmplitudeVector.ScalarArray;
                double mean = baseline.Length == 0 ? 0 : baseline.Average(i => values[i]);
                return baseline.Select(i => values[i] - mean);
            }).ToArray();
            return deviations.Length == 0 ? 0 : Math.Sqrt(deviations.Sum(d => d * d) / deviations.Length);
        }

        private static double CrossingCycle(double[] cycles, double[] values, double threshold)
        {
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i - 1] < threshold && values[i] >= threshold)
                {
                    // Only the first upward crossing counts. With threshold 10, cycle 20 at 6 and
                    // cycle 21 at 14, the result is 20 + 4/8 = 20.5.
                    return cycles[i - 1] + (threshold - values[i - 1]) / (values[i] - values[i - 1]) * (cycles[i] - cycles[i - 1]);
                }
            }
            return double.NaN;
        }

        private class PCRData : IPCRData
        {
            public Fluorophor Fluorophor { get; set; }
            public int FluorID { get; set; }
            public int NumberCycles { get; set; }
            public double Threshold { get; set; }
            public WellSample[] WellSamples { get; set; }
            public ISeries[] SeriesArray { get; set; }
        }

        private class Series : ISeries
        {
            public int WellPlateIndex { get { return WellSample.PlateIndex; } }
            public WellSample WellSample { get; set; }
            public ScalarVector TimebaseVector { get; set; }
            public ScalarVector AmplitudeVector { get; set; }
            public double Ct { get; set; }
            public Color WellColor { get; set; }
        }
    }
}
