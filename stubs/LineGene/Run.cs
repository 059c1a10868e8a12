// Stand-in for the Line-Gene 9600 instrument and its run control (not the vendor's code): a simulated
// instrument that runs the experiment's thermal program step by step and reads the plate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Qualero.LineGene.Models;
using Qualero.LineGene.Presenters;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.Services
{
    public class PcrInstrument
    {
        public static PcrInstrument Current { get; } = new PcrInstrument();

        public bool IsConnected;
        public string LastConnectedPortName;
        public string SerialNo;
        public RunExperimentContext RunContext;

        public void Connect()
        {
            LastConnectedPortName = "SIM";
            SerialNo = "9600-SIM";
            IsConnected = true;
        }

        /// <summary>
        /// Reads each well that has tasks in the channel of each of its assays. A well with a sample
        /// amplifies, with a threshold cycle that follows from the sample id and the channel; an
        /// empty well stays at the background.
        /// </summary>
        internal void ReadPlate(Experiment experiment)
        {
            lock (experiment)
                foreach (var well in experiment.Plate.Wells)
                    foreach (string channel in well.Tasks.Select(t => experiment.ChannelOf(t.Assay)).Distinct())
                    {
                        var reading = well.Readings.FirstOrDefault(r => r.Channel == channel);
                        if (reading == null) well.Readings.Add(reading = new Fluorescence { Channel = channel });
                        double signal = 0;
                        if (!string.IsNullOrEmpty(well.SampleId))
                        {
                            int hash = 0;
                            foreach (char c in well.SampleId + channel) hash = unchecked(hash * 31 + c);
                            signal = 1000 / (1 + Math.Exp((18 + (hash & 0x7FFFFFFF) % 15 - reading.Values.Count - 1) / 1.5));
                        }
                        reading.Values.Add(Math.Round(100 + signal, 1));
                    }
        }
    }
}

namespace Qualero.LineGene.Services.Configs
{
    public class GenericAppConfig
    {
        public GenericAppConfig(string directory) { Directory = directory; }

        public readonly string Directory;
    }

    public static class AppHelper
    {
        public static GenericAppConfig Config;
    }
}

namespace Qualero.LineGene.Presenters
{
    public class RunExperimentContext
    {
        public Experiment Experiment;
    }
}

namespace Qualero.LineGene.View.Controllers
{
    public class RunExperimentController
    {
        // Real time the simulated instrument spends on a step, so the run window sees each step.
        const int StepMilliseconds = 500;
        volatile bool _stop, _skip;

        public RunExperimentController(Experiment experiment)
        {
            RunExperimentContext = new RunExperimentContext { Experiment = experiment };
        }

        public RunExperimentContext RunExperimentContext { get; }

        public bool IsConnected => PcrInstrument.Current.IsConnected;

        public void Connect()
        {
            PcrInstrument.Current.Connect();
            PcrInstrument.Current.RunContext = RunExperimentContext;
        }

        /// <summary>Runs the program stage by stage, cycle by cycle, step by step; returns when done or stopped.</summary>
        public void Run()
        {
            var experiment = RunExperimentContext.Experiment;
            var info = experiment.RuntimeInfo;
            var stages = experiment.RunInfo.Program.Stages;
            if (!IsConnected) { experiment.RunState = RunStatus.Error; return; }
            experiment.RunState = RunStatus.Running;
            for (int s = 0; s < stages.Count && !_stop; s++, _skip = false)
                for (int c = 0; c < stages[s].CycleCount && !_stop && !_skip; c++)
                    for (int t = 0; t < stages[s].Steps.Count && !_stop && !_skip; t++)
                    {
                        var step = stages[s].Steps[t];
                        info.RunStage = s;
                        info.RunCycle = c;
                        info.RunStep = t;
                        info.TargetTemp = info.RealTemp = step.Temperature;
                        info.CoverTemp = 105;
                        info.LeaveRunSeconds = SecondsLeft(stages, s, c, t);
                        Thread.Sleep(StepMilliseconds);
                        info.RunSeconds += step.Seconds;
                        info.LeaveRunSeconds -= step.Seconds;
                        if (step.Read) PcrInstrument.Current.ReadPlate(experiment);
                    }
            experiment.RunState = RunStatus.Completed;
        }

        /// <summary>Programmed seconds from the start of step t of cycle c of stage s to the end.</summary>
        static int SecondsLeft(List<Stage> stages, int s, int c, int t)
        {
            int left = -stages[s].Steps.Take(t).Sum(x => x.Seconds);
            for (int i = s; i < stages.Count; i++)
                left += stages[i].Steps.Sum(x => x.Seconds) * (stages[i].CycleCount - (i == s ? c : 0));
            return left;
        }

        public void Stop() { _stop = true; }

        public void SkipCurrentRunStage() { _skip = true; }

        public void PlusCycle() { CurrentStage.CycleCount++; }

        /// <summary>The cycle under way is always finished.</summary>
        public void MinusCycle()
        {
            if (CurrentStage.CycleCount > RunExperimentContext.Experiment.RuntimeInfo.RunCycle + 1) CurrentStage.CycleCount--;
        }

        Stage CurrentStage => RunExperimentContext.Experiment.RunInfo.Program.Stages[RunExperimentContext.Experiment.RuntimeInfo.RunStage];
    }
}
