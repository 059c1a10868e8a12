// Stand-in for the Line-Gene 9600 software's experiment model (not the vendor's code): an experiment
// with its detectors, 96-well plate, samples, gains, thermal program, readings and run state.
// Files are this stand-in's own XML (see ExperimentFileHelper).
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.Models
{
    public enum AssayTaskType { Unknown, Std }
    public enum GainType { Auto, User }
    public enum RunStatus { Idle, Running, Completed, Error }

    public class Experiment
    {
        public List<Detector> Detectors = new List<Detector>();
        public Plate Plate = new Plate();
        public List<Sample> Samples = new List<Sample>();
        public Calibration Calibration = new Calibration();
        public RunInfo RunInfo = new RunInfo();
        public RuntimeInfo RuntimeInfo = new RuntimeInfo();
        public RunStatus RunState;

        /// <summary>The channel (dye) is the name of the detector that holds the assay.</summary>
        public string ChannelOf(string assay) => Detectors.First(d => d.Assays.Any(a => a.Name == assay)).Name;
    }

    public class Detector { public string Name; public List<Assay> Assays = new List<Assay>(); }
    public class Assay { public string Name; }

    public class Sample
    {
        public Sample() { }
        public Sample(string sampleId) { SampleId = sampleId; }
        public string SampleId;
    }

    /// <summary>Wells in plate order: index 0 is A1, 11 is A12, 95 is H12.</summary>
    public class Plate { public List<Well> Wells = new List<Well>(); }

    public class Well
    {
        public string SampleId;
        public AssayTasks Tasks = new AssayTasks();
        public List<Fluorescence> Readings = new List<Fluorescence>();
    }

    public class AssayTasks : List<AssayTask>
    {
        /// <summary>A well has one task per assay: adding an assay it already has changes nothing.</summary>
        public void AddAssayTask(Assay assay, AssayTaskType type = AssayTaskType.Unknown, double quantity = 0)
        {
            if (!Exists(t => t.Assay == assay.Name)) Add(new AssayTask { Assay = assay.Name, Type = type, Quantity = quantity });
        }
    }

    public class AssayTask { public string Assay; public AssayTaskType Type; public double Quantity; }

    /// <summary>One reading per read cycle of a well in one channel.</summary>
    public class Fluorescence { public string Channel; public List<double> Values = new List<double>(); }

    public class Calibration { public CaliGain Gain = new CaliGain(); }
    public class CaliGain { public GainType GainType; public byte[] Gains; }

    public class RunInfo { public RunProgram Program = new RunProgram(); }
    public class RunProgram { public List<Stage> Stages = new List<Stage>(); }
    public class Stage { public int CycleCount; public List<Step> Steps = new List<Step>(); }
    /// <summary>A hold at a temperature; Read takes a plate reading at its end.</summary>
    public class Step { public float Temperature; public int Seconds; public bool Read; }

    /// <summary>Stage, cycle and step are zero-based; the cycle counts within the stage.</summary>
    public class RuntimeInfo
    {
        public int RunStage, RunCycle, RunStep, RunSeconds, LeaveRunSeconds;
        public float RealTemp, TargetTemp, CoverTemp;
    }
}
