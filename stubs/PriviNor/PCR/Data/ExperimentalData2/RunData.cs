// Stand-in for the run data and plate reads of the CFX Manager assemblies
// (PriviNor.PCR.Data.ExperimentalData2).
using System.Collections.Generic;
using PriviNor.WinCE.PCR.InstrumentData;

namespace PriviNor.PCR.Data.ExperimentalData2
{
    public class RunData
    {
        public CalibrationCollection Calibrations { get; set; }
        public List<PlateRead> PlateReadsData { get; set; }
        public int ChannelsCount { get; set; }
        public int WellsCount { get; set; }
        public PlateThermalCyclerStatusVector ThermalCyclerStatusVector { get; set; }
    }

    /// <summary>
    /// One plate read: the value of each well in each channel, channel by channel.
    /// </summary>
    public class PlateRead
    {
        public PlateRead()
        {
        }

        public PlateRead(IO.PlateReadDataBundle bundle)
        {
            StepNumber = bundle.StepNumber;
            CycleNumber = bundle.CycleNumber;
            ChannelCount = bundle.ChannelCount;
            WellsCount = bundle.WellsCount;
            Values = bundle.Values;
        }

        public int StepNumber { get; set; }
        public int CycleNumber { get; set; }
        public int ChannelCount { get; set; }
        public int WellsCount { get; set; }
        public float[] Values { get; set; }

        public float GetWellAvg(int channel, int well)
        {
            return Values[channel * WellsCount + well];
        }

        /// <summary>
        /// A read for the cycle, on the straight line between the nearest reads of the step before
        /// and after it; with reads on one side only, a copy of the nearest one.
        /// </summary>
        public static PlateRead CreateInterpolatedPlateRead(int cycleNumber, List<PlateRead> stepReads)
        {
            PlateRead before = null;
            PlateRead after = null;
            foreach (PlateRead read in stepReads)
            {
                if (read.CycleNumber < cycleNumber && (before == null || read.CycleNumber > before.CycleNumber))
                {
                    before = read;
                }
                if (read.CycleNumber > cycleNumber && (after == null || read.CycleNumber < after.CycleNumber))
                {
                    after = read;
                }
            }
            PlateRead from = before ?? after;
            PlateRead to = after ?? before;
            float weight = from == to ? 0f : (float)(cycleNumber - from.CycleNumber) / (to.CycleNumber - from.CycleNumber);

            PlateRead plateRead = new PlateRead { StepNumber = from.StepNumber, CycleNumber = cycleNumber, ChannelCount = from.ChannelCount, WellsCount = from.WellsCount };
            plateRead.Values = new float[from.Values.Length];
            for (int i = 0; i < plateRead.Values.Length; i++)
            {
                plateRead.Values[i] = from.Values[i] + weight * (to.Values[i] - from.Values[i]);
            }
            return plateRead;
        }
    }
}
