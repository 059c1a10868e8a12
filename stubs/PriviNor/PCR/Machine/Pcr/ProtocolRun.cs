// Stand-in for a run on the simulated instrument of the CFX Manager assemblies: the instrument runs
// the protocol's steps one a tick. Its run folder holds, from the start, the protocol, the plate
// setup and a calibration for each fluorophor of the plate (its channel is the fluorophor's place
// on the plate). At each step it posts the cycler status (step, cycle, the protocol time left)
// with its run folder; a step with a plate read first writes the read there (Read<n>.Plateread),
// computed from the plate: each well reads 100 in each channel, give or take a little noise, and in
// a named well a sample other than a no-template or negative control adds its product, which
// doubles every cycle up to a plateau of 1000 and is half-way at a cycle from 26 to 30 that follows
// from the well's name (so it stays negligible through the baseline cycles). Each tick it also
// answers the requests left in its run folder: RequestPauseRun and ResumePausedRun are sent back,
// StopRun cancels the run. At the end it writes the data file and posts the run state with the data
// file's name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PriviNor.Persistence;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.RunControl;
using PriviNor.WinCE.PCR.InstrumentData;

namespace PriviNor.PCR.Machine.Pcr
{
    internal class ProtocolRun : IDisposable
    {
        private const int c_TickMilliseconds = 100;

        private readonly PcrMachine m_Machine;
        private readonly PrepareRunInstrumentParameters m_Parameters;
        private readonly PlateSetup2 m_Plate;
        private readonly Fluorophor[] m_Fluors;
        private readonly List<Step> m_Steps = new List<Step>();
        private readonly List<Step> m_Ticks = new List<Step>();
        private readonly List<CalibrationData> m_Calibrations = new List<CalibrationData>();
        private readonly List<PlateRead> m_Reads = new List<PlateRead>();
        private volatile bool m_Running = true;

        public ProtocolRun(PcrMachine machine, PrepareRunInstrumentParameters parameters)
        {
            m_Machine = machine;
            m_Parameters = parameters;
            m_Plate = parameters.Plate as PlateSetup2;
            m_Fluors = m_Plate == null ? new Fluorophor[0] : m_Plate.Fluors;
            ReadSteps(parameters.Protocol.RunDefinition);

            string folder = Directory.CreateDirectory(machine.RipDirectory).FullName;
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
            PersistenceUtility.PersistableDataStoreWrite(parameters.Protocol, Path.Combine(folder, "run." + PersistenceUtility.ProtocolFileExtension), false, typeof(Protocol2));
            if (m_Plate != null)
            {
                PersistenceUtility.PersistableDataStoreWrite(m_Plate, Path.Combine(folder, "run." + PersistenceUtility.PlateSetupFileExtension), false, typeof(PlateSetup2));
            }
            for (int channel = 0; channel < m_Fluors.Length; channel++)
            {
                CalibrationData calibration = new CalibrationData { FluorName = m_Fluors[channel].FluorName, PlateTypeName = m_Plate.PlateTypeName, RowsCount = m_Plate.RowsCount, ColumnsCount = m_Plate.ColumnsCount, ChannelsCount = m_Fluors.Length, Channel = channel };
                m_Calibrations.Add(calibration);
                PersistenceUtility.PersistableDataStoreWrite(calibration, Path.Combine(folder, calibration.FluorName + DyeFolderManager.c_CalibrationFileExtension), false, typeof(CalibrationData));
            }
            new Thread(Run) { IsBackground = true }.Start();
        }

        public bool IsRunning
        {
            get { return m_Running; }
        }

        /// <summary>
        /// The run definition's steps: "TEMP °C,s" holds, "PLATEREAD" reads the plate at the end of
        /// the step before it, "GOTO step,n" runs the steps from that one (1-based) n more times,
        /// "END" ends. Then the steps in the order they run, each with its cycle in its loop.
        /// </summary>
        private void ReadSteps(string runDefinition)
        {
            foreach (string item in runDefinition.Split(';'))
            {
                string[] words = item.Trim().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0] == "END")
                {
                    break;
                }
                if (words[0] == "TEMP")
                {
                    m_Steps.Add(new Step { Number = m_Steps.Count, Hold = float.Parse(words[2], CultureInfo.InvariantCulture) });
                }
                else if (words[0] == "PLATEREAD")
                {
                    m_Steps[m_Steps.Count - 1].PlateRead = true;
                }
                else if (words[0] == "GOTO")
                {
                    m_Steps.Add(new Step { Number = m_Steps.Count, GotoStep = int.Parse(words[1]), Repeats = int.Parse(words[2]) });
                }
            }
            int[] left = Enumerable.Repeat(-1, m_Steps.Count).ToArray();
            for (int i = 0; i < m_Steps.Count; )
            {
                Step step = m_Steps[i];
                if (step.GotoStep > 0)
                {
                    if (left[i] < 0)
                    {
                        left[i] = step.Repeats;
                    }
                    i = left[i]-- > 0 ? step.GotoStep - 1 : i + 1;
                    continue;
                }
                int loop = m_Steps.FindIndex(i + 1, s => s.GotoStep > 0 && s.GotoStep - 1 <= i);
                m_Ticks.Add(new Step { Number = i, Hold = step.Hold, PlateRead = step.PlateRead, Cycle = loop < 0 || left[loop] < 0 ? 1 : m_Steps[loop].Repeats - left[loop] + 1, Cycles = loop < 0 ? 1 : m_Steps[loop].Repeats + 1 });
                i++;
            }
        }

        private void Run()
        {
            CyclerStatus status = m_Machine.CyclerStatus;
            MachineRunState.RunState end = MachineRunState.RunState.Completed;
            try
            {
                for (int t = 0; ; )
                {
                    Thread.Sleep(c_TickMilliseconds);
                    if (!m_Running)
                    {
                        return;
                    }
                    if (Take(MessageNameTag.StopRun))
                    {
                        end = MachineRunState.RunState.Cancelled;
                        break;
                    }
                    if (Take(MessageNameTag.RequestPauseRun))
                    {
                        status.IsPaused = true;
                        m_Machine.OnMachineData(new MachineMessage(MessageNameTag.RequestPauseRun));
                    }
                    if (Take(MessageNameTag.ResumePausedRun))
                    {
                        status.IsPaused = false;
                        m_Machine.OnMachineData(new MachineMessage(MessageNameTag.ResumePausedRun));
                    }
                    if (status.IsPaused)
                    {
                        continue;
                    }
                    if (t == m_Ticks.Count)
                    {
                        break;
                    }
                    Step tick = m_Ticks[t++];
                    if (tick.PlateRead)
                    {
                        ReadPlate(tick);
                    }
                    status.NumberSteps = m_Steps.Count;
                    status.StepNumber = tick.Number;
                    status.CycleNumber = tick.Cycle;
                    status.NumberCycles = tick.Cycles;
                    status.TemperatureStepDuration = tick.Hold;
                    status.IsPlateReadStep = tick.PlateRead;
                    status.RemainingEstProtocolTime = m_Ticks.Skip(t - 1).Sum(s => s.Hold);
                    MachineMessage message = new MachineMessage(MessageNameTag.ExperimentStateChanged);
                    message.Parts[MessagePartTag.CyclerStatus] = status;
                    message.Parts[MessagePartTag.InstrumentDirtyRealTimeRIP] = m_Machine.RipDirectory;
                    m_Machine.OnMachineData(message);
                }
                WriteDataFile();
            }
            catch (Exception)
            {
                end = MachineRunState.RunState.Failed;
            }
            m_Running = false;
            status.IsPaused = false;
            MachineMessage finished = new MachineMessage(MessageNameTag.ExperimentStateChanged);
            finished.Parts[MessagePartTag.MachineRunState] = new MachineRunState { PreviousState = MachineRunState.RunState.Running, CurrentState = end };
            finished.Parts[MessagePartTag.ExperimentFilename] = m_Parameters.DataFileName;
            m_Machine.OnMachineData(finished);
        }

        private bool Take(string request)
        {
            string marker = Path.Combine(m_Machine.RipDirectory, request);
            if (!File.Exists(marker))
            {
                return false;
            }
            File.Delete(marker);
            return true;
        }

        private void ReadPlate(Step tick)
        {
            int wells = m_Plate.WellsCount;
            IO.PlateReadDataBundle bundle = new IO.PlateReadDataBundle { StepNumber = tick.Number + 1, CycleNumber = tick.Cycle, ChannelCount = m_Fluors.Length, WellsCount = wells, Values = new float[m_Fluors.Length * wells] };
            for (int i = 0; i < bundle.Values.Length; i++)
            {
                bundle.Values[i] = 100 + ((tick.Cycle * 7 + i) % 5 - 2) * 0.4f;
            }
            foreach (Well well in m_Plate.AllWells().Where(w => !string.IsNullOrEmpty(w.WellName)))
            {
                double product = Math.Pow(2, tick.Cycle - 26 - well.WellName.Sum(c => c) % 5);
                foreach (WellSample sample in well.WellSamples)
                {
                    int channel = Array.FindIndex(m_Fluors, f => Fluorophor.IsNamed(f, sample.Fluor.FluorName));
                    if (channel >= 0 && sample.WellSampleType != PlateSetupConventions.SampleType.Nac && sample.WellSampleType != PlateSetupConventions.SampleType.Neg)
                    {
                        bundle.Values[channel * wells + sample.PlateIndex] += (float)(1000 * product / (product + 1));
                    }
                }
            }
            m_Reads.Add(new PlateRead(bundle));
            IO.PlateReadFileSerialize(Path.Combine(m_Machine.RipDirectory, "Read" + m_Reads.Count.ToString("00000") + Shared.c_DefaultPlateReadExtension), bundle);
        }

        /// <summary>
        /// The data file holds the plate and protocol that ran, the calibrations and the reads made.
        /// </summary>
        private void WriteDataFile()
        {
            ExperimentalData2 edo2 = new ExperimentalData2
            {
                Header = PersistenceUtility.CreateStaticPersistableHeader(string.Empty, m_Parameters.DataFileName, PersistenceUtility.GetEDOVersion(PersistenceUtility.PersistenceVersion.EDO2), PersistenceUtility.GetEDOTag()),
                PlateSetup2Data = m_Plate,
                Protocol2Data = m_Parameters.Protocol,
                RunData = new RunData { Calibrations = new CalibrationCollection(m_Calibrations, null), PlateReadsData = m_Reads, ChannelsCount = m_Fluors.Length, WellsCount = m_Plate == null ? 0 : m_Plate.WellsCount }
            };
            PersistenceUtility.PersistableDataStoreWrite(edo2, m_Parameters.DataFileName, true, typeof(ExperimentalData2));
        }

        public void Dispose()
        {
            m_Running = false;
        }

        /// <summary>
        /// A protocol step (0-based number, hold in seconds), or a step as it runs, in its cycle.
        /// </summary>
        private class Step
        {
            public int Number;
            public float Hold;
            public bool PlateRead;
            public int GotoStep;
            public int Repeats;
            public int Cycle;
            public int Cycles;
        }
    }
}
