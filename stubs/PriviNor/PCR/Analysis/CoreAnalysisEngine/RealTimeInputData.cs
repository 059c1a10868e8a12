// Stand-in for PriviNor.PCR.Analysis.CoreAnalysisEngine.RealTimeInputData of the CFX Manager
// assemblies: the experiment of a running instrument, from its run folder, for the core scenario.
// The instrument type is Glob's (PriviNor.PCR.Glob builds on this assembly, so it is taken as an
// Enum here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.WinCE.PCR.InstrumentData;

namespace PriviNor.PCR.Analysis.CoreAnalysisEngine
{
    public class RealTimeInputData
    {
        public RealTimeInputData(string ripDirectory, ref ExperimentalData2 edo2, Enum instrumentType)
        {
            RipDirectory = ripDirectory;
            Edo = edo2;
            InstrumentType = instrumentType;
        }

        public string RipDirectory { get; private set; }
        public ExperimentalData2 Edo { get; private set; }
        public Enum InstrumentType { get; private set; }

        /// <summary>
        /// The experiment, its plate reads now those of the run folder in step and cycle order; a
        /// read still being written is left for the next time.
        /// </summary>
        public ExperimentalData2 LoadPlateReads()
        {
            List<PlateRead> reads = new List<PlateRead>();
            foreach (string file in Directory.GetFiles(RipDirectory, "*" + Shared.c_DefaultPlateReadExtension))
            {
                IO.PlateReadDataBundle bundle;
                string error;
                if (IO.PlateReadFileDeserialize(file, out bundle, out error))
                {
                    reads.Add(new PlateRead(bundle));
                }
            }
            Edo.RunData.PlateReadsData = reads.OrderBy(r => r.StepNumber).ThenBy(r => r.CycleNumber).ToList();
            return Edo;
        }
    }
}
