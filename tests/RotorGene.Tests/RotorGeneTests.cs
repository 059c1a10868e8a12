/*
 * Exercises the instrument driver's experiment model and device model against the results.rex and
 * template.ret files in the working directory. The model tests load, save and reload an
 * experiment, checking that modelled values survive and unmodelled elements keep their text and
 * place; FillData is checked on a 36-position task. The device model tests start a run with a
 * registry key pointing at the test's folder, process results per channel, and try the finish
 * checks on complete, partial and unfinished files. Each instance works in its own temporary
 * folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CalculationLib;
using DeviceDriverLib;
using Microsoft.Win32;
using RotorGene6000;
using RotorGeneBase;
using RotorGeneBase.XmlParsing;
using Xunit;

public class RotorGeneTests : IDisposable
{
    readonly string m_Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rotorgene." + Guid.NewGuid())).FullName;

    public void Dispose()
    {
        Directory.Delete(m_Dir, true);
    }

    // The finish checks, which the driver keeps to itself.
    class Driver : RotorGene6000LowerDriver
    {
        public bool IsFinished(string results)
        {
            // A file counts as finished only when both checks pass.
            return CheckIsAnalysisFinishTime(results) && CheckIsAnalysisFinishedExtended(results);
        }
    }

    static RunTaskInfo Rotor36()
    {
        // Unit 0 has 36 tubes; the Yellow calibration position 5 shows up as an autogain tube
        // after FillData.
        var info = new RunTaskInfo { UnitIndex = 0, TotalPositionCount = 36 };
        info.CalibrationPositions.Add("Yellow", 5);
        return info;
    }

    [Fact]
    public void ExperimentKeepsWhatItLoadedWhenSaved()
    {
        string saved = Path.Combine(m_Dir, "saved.rex");
        // Saving a loaded experiment and loading it again puts every check below through one full
        // round trip.
        Experiment.LoadFrom("results.rex").Save(saved);
        Experiment experiment = Experiment.LoadFrom(saved);

        Sample control = experiment.Samples.Pages[0].Samples[2];
        // The name, type, colour, tube and selection of the third sample are compared in one go.
        Assert.Equal(new object[] { "PC", E_SampleType.PositiveControl, 16711680, 3, true },
            new object[] { control.Name, control.Type, control.Color, control.TubePosition, control.Selected });
        Assert.Equal(4, experiment.Samples.Pages[0].Samples.Count);
        Assert.Equal(1, experiment.Samples.IDFormat);
        Assert.Equal(2, experiment.Rotor);
        Assert.Equal("1", experiment.AutoGain.AutoGainChannels.Single().ChannelTypeRef);
        Assert.Equal(0.1, experiment.Analyses.Single(o => o.RawChannelRef == "Cycling A.Green").Threshold);
        // Each raw channel has four readings; the third reading of the first holds 12.5 at index
        // 9.
        Assert.Equal(new[] { 4, 4 }, experiment.RawChannels.Select(o => o.Readings.Count));
        Assert.Equal(12.5, experiment.RawChannels[0].Readings[2].Values[9]);
        Assert.Equal("Yellow", experiment.GetChannelNameByRawChannelRef("Cycling A.Yellow"));
        Assert.Equal("Cycling A.Green", experiment.GetRawChannelRefByName("Green"));
        Assert.Equal("Yellow", experiment.GetChannelNameByChannelTypeRef("2"));
        // What the model leaves alone stays in the file.
        XElement file = XDocument.Load(saved).Root;
        Assert.Equal("10", file.Element("Profile").Element("Cycle").Element("RepeatCount").Value);
        Assert.Equal("True", file.Element("Analyses").Element("Quantitate").Element("NormalisationSettings").Element("NormaliseEnabled").Value);
        Assert.Equal("WT", file.Element("Genotypes").Element("Genotype").Element("ShortName").Value);
        // Analyses stay in the order read; a sample's unmodelled child stays in its place.
        Assert.Equal(new[] { "Quantitate:1", "Quantitate:2", "Melt:3" }, file.Element("Analyses").Elements().Select(o => o.Name + ":" + o.Element("ID").Value));
        // Notes is not modelled, yet it stays between Name and Type in the second sample.
        Assert.Equal(new[] { "ID", "Name", "Notes", "Type" }, file.Element("Samples").Element("Page").Elements("Sample").ElementAt(1).Elements().Take(4).Select(o => o.Name.LocalName));
        Assert.Equal("repeat", file.Element("Samples").Element("Page").Elements("Sample").ElementAt(1).Element("Notes").Value);
    }

    [Fact]
    public void ProfileWithoutSharedDataIsWrittenBack()
    {
        var profile = new Profile();
        // Only the Cycle elements are taken from the template's Profile, so the profile is read
        // without the rest of its data.
        profile.ReadXml(new XElement("Profile", XDocument.Load("template.ret").Root.Element("Profile").Elements("Cycle")));
        var written = new XElement("Profile");
        profile.WriteXml(written);
        Assert.Equal("10", written.Element("Cycle").Element("RepeatCount").Value);
    }

    // Points need WPF (their colour goes through System.Windows.Media), so the run info has none.
    [Fact]
    public void FillDataSetsEveryTubeOfTheRotor()
    {
        ExperimentTemplate template = ExperimentTemplate.LoadFrom("template.ret");
        // This Rotor value is set before filling; FillData replaces it with 2 for this task.
        template.Rotor = 5;
        RotorGeneBaseHelper.FillData(template, Rotor36());

        Assert.Equal(Enumerable.Range(1, 36), template.Samples.Pages[0].Samples.Select(o => o.TubePosition));
        Assert.All(template.Samples.Pages[0].Samples, o => Assert.Equal(new object[] { o.TubePosition.ToString(), E_SampleType.Empty, false },
            new object[] { o.Name, o.Type, o.Selected }));
        Assert.Equal(2, template.Rotor);
        Assert.Equal((int)E_IDFormatType.Text, template.Samples.IDFormat);
        // Autogain goes to tubes 1 and 5, the latter the Yellow calibration position.
        Assert.Equal(new int?[] { 1, 5 }, template.AutoGain.AutoGainChannels.Select(o => o.TubePosition));
    }

    // Through the device model as the host starts a run; its Initialize reaches WPF, so the
    // program is started as for a second instance.
    [Fact]
    public void StartRunReturnsWithTheProgramsResultsAndLeavesNoTemplate()
    {
        // Mono keeps the registry in files; this one is the test's own.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_Dir, "registry"));
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rotor-Gene\Settings"))
        {
            // The Path value points at the test assembly's folder.
            key.SetValue("Path", Path.GetDirectoryName(typeof(RotorGeneTests).Assembly.Location));
        }
        string rex = Path.Combine(m_Dir, "run.rex");
        // The template files in the temp folder are recorded before the run; the same set must be
        // there after, so the run leaves no template behind.
        string[] templates = Directory.GetFiles(Path.GetTempPath(), "*.ret");

        var model = new RotorGene_6000();
        RunInfo info = model.CreateRunInfo(0);
        info.CalibrationPositions.Add("Yellow", 5);
        DeviceResultStatus? status = null;
        // The status arrives through AnalisysFinished, not through StartRun's return value.
        model.AnalisysFinished += (device, runInfo, result) => status = result;
        model.MainInstance.InitializeSecond();
        // StartRun runs on another task, so the wait below can give up after a minute.
        Task<bool> run = Task.Run(() => model.StartRun(info, 0, 36, "template.ret", rex));
        try
        {
            Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "the run did not end");
        }
        finally
        {
            // The model is disposed even when the wait times out.
            model.Dispose();
        }

        Assert.Equal(DeviceResultStatus.Success, status);
        Assert.Equal(templates, Directory.GetFiles(Path.GetTempPath(), "*.ret"));
        Experiment results = Experiment.LoadFrom(rex);
        Assert.Equal(new[] { "Cycling A.Green", "Cycling A.Yellow" }, results.RawChannels.Select(o => o.Name));
        // Every one of the 36 tubes has 10 values in each channel.
        Assert.All(results.RawChannels, o => Assert.Equal(Enumerable.Repeat(10, 36), o.Readings.Select(r => r.Values.Count)));
    }

    [Fact]
    public void StartRunWithoutATemplateFails()
    {
        var model = new RotorGene_6000();
        DeviceResultStatus? status = null;
        model.RunFinished += (device, runInfo, result) => status = result;

        // A template that does not exist makes StartRun return false and raise RunFinished with
        // Fault.
        Assert.False(model.StartRun(model.CreateRunInfo(0), 0, 36, Path.Combine(m_Dir, "none.ret"), Path.Combine(m_Dir, "run.rex")));
        Assert.Equal(DeviceResultStatus.Fault, status);
    }

    // Processed results of a methodic whose settings also hold channels without a name.
    [Fact]
    public void ProcessingLeavesOutChannelsWithoutAName()
    {
        XDocument results = XDocument.Load("results.rex");
        // The Color elements are dropped before the copy is saved into the folder the methodic
        // reads from.
        results.Descendants("Color").Remove(); // colours go through WPF
        results.Save(Path.Combine(m_Dir, "results.rex"));
        var methodic = new MethodicProcessingSettings { Id = 1, SrcDataFolderPath = m_Dir,
            ChannelProcessingSettings = new[] { "Green", "", null }.Select(o => new MethodicChannelProcessingSettings { ChannelName = o }).ToList() };

        var model = new RotorGene_6000();
        RunInfo processed = model.GetProcessedRunResults(null, new[] { methodic }, false, model.CreateRunInfo(0))[1];
        Assert.All(processed.Points, o => Assert.Equal(new[] { "Green" }, o.PointResults.Channels.Keys));
    }

    [Fact]
    public void FinishChecksTellAPartialFromACompleteResultsFile()
    {
        string complete = Path.Combine(m_Dir, "complete.rex"), partial = Path.Combine(m_Dir, "partial.rex");
        Experiment experiment = Experiment.LoadFrom("results.rex");
        experiment.Save(complete);
        // Removing index 9 from every reading leaves each reading one value short of the complete
        // file.
        experiment.RawChannels.ForEach(o => o.Readings.ForEach(r => r.Values.RemoveAt(9)));
        experiment.Save(partial);
        string noFinishTime = Path.Combine(m_Dir, "running.rex");
        // The third file differs from the complete one only by an empty FinishTime.
        File.WriteAllText(noFinishTime, File.ReadAllText(complete).Replace("<FinishTime>2024-01-01 11:10:00</FinishTime>", "<FinishTime></FinishTime>"));

        var driver = new Driver();
        Assert.True(driver.IsFinished(complete));
        // The program may still hold the results open.
        using (File.Open(complete, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        {
            // The checks still pass while another handle keeps the file open for writing and
            // shares it only for reading.
            Assert.True(driver.IsFinished(complete));
        }
        Assert.False(driver.IsFinished(partial));
        Assert.False(driver.IsFinished(noFinishTime));
    }
}
