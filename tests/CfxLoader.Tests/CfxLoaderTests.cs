/*
 * Tests of the CFX96 driver loader, each run in a fresh CFX Manager folder. xUnit builds the class
 * once per test, so each test owns a CfxFolder whose Dispose stops the loader, unloads its
 * AppDomain and deletes the folder. DataFile writes a run folder of plate setup, protocol,
 * calibrations and 40 plate reads, then globs it into a .pcrd file; the read, open and analysis
 * tests use that file. StartRun writes a plate setup and protocol and starts a run on the
 * simulated instrument. Work that must happen inside the loader's domain is passed to DoCallBack
 * as a static method, and event tests poll a Listener with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalculationLib;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using Cfx96DriverLoader.Emulation;
using DeviceDriverLib.RunInfos;
using PriviNor.Common.Xml;
using PriviNor.Persistence;
using PriviNor.PCR.Analysis;
using PriviNor.PCR.Data;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.Glob;
using PriviNor.PCR.Machine;
using PriviNor.PCR.RunControl;
using PriviNor.WinCE.PCR.InstrumentData;
using Xunit;
using SampleType = PriviNor.PCR.Data.PlateSetups.PlateSetupConventions.SampleType;

public partial class CfxLoaderTests : IDisposable
{
    /// <summary>
    /// Built before the constructor body runs, so each test starts with its own folder, domain and
    /// loader, and nothing is shared between tests.
    /// </summary>
    readonly CfxFolder m_Cfx = new CfxFolder();

    public void Dispose()
    {
        // Stops the loader, and any instrument server it started, before the domain is unloaded
        // and the folder deleted.
        m_Cfx.Dispose();
    }

    // A data file globbed from a run folder: FAM in A1 (standard), A2 (unknown) and A3 (no template),
    // HEX in A1 and A3; 40 cycles of reads at step 2 with a rising background, a little noise, and a
    // curve of 1000 RFU rising at the given cycle in the wells that amplify.
    string DataFile()
    {
        // The rip folder sits inside the test folder, so Dispose removes it along with everything
        // else.
        string rip = Directory.CreateDirectory(Path.Combine(m_Cfx.Folder, "rip")).FullName;
        Fluorophor fam = new Fluorophor { FluorName = "FAM", Color = Color.Lime.ToArgb() };
        Fluorophor hex = new Fluorophor { FluorName = "HEX", Color = Color.Yellow.ToArgb() };
        PlateSetup2 plate = new PlateSetup2 { RowsCount = 8, ColumnsCount = 12, Fluors = new[] { fam, hex }, WellGroups = new List<WellGroup> { new WellGroup { Name = "Samples" } } };
        Experiment experiment = new Experiment { Fluors = plate.Fluors };
        plate.Experiments.Add(experiment);
        // Each tuple is (plate index, fluor, sample type, sample id); indexes 0 and 2 appear
        // twice, once for FAM and once for HEX.
        foreach (var sample in new[] { Tuple.Create(0, fam, SampleType.Std, "S1"), Tuple.Create(1, fam, SampleType.Unknown, "U1"), Tuple.Create(2, fam, SampleType.Nac, "NTC"), Tuple.Create(0, hex, SampleType.Std, "S1"), Tuple.Create(2, hex, SampleType.Nac, "NTC") })
        {
            // A well is created only for the first sample at an index, so A1 and A3 each hold two
            // samples instead of becoming two wells.
            Well well = experiment.Wells.Find(w => w.PlateIndex == sample.Item1);
            if (well == null)
            {
                experiment.AddWell(well = plate.CreateWell(sample.Item1, sample.Item1));
            }
            WellSample wellSample = plate.CreateWellSample(1, sample.Item2, sample.Item1, sample.Item1, sample.Item3);
            wellSample.SampleId = sample.Item4;
            well.AddWellSample(wellSample);
        }
        PersistenceUtility.PersistableDataStoreWrite(plate, Path.Combine(rip, "plate.pltd"), false, typeof(PlateSetup2));
        // This is the same run definition that StartRun's tests use, with 39 for the GOTO; the
        // reads below are tagged step 2, the step that holds PLATEREAD.
        PersistenceUtility.PersistableDataStoreWrite(Protocol2.UnserilizeRunDefinition("TEMP 95,10;TEMP 60,30;PLATEREAD;GOTO 1,39;END;"), Path.Combine(rip, "qpcr.prcl"), false, typeof(Protocol2));
        for (int channel = 0; channel < 2; channel++)
        {
            // One calibration per channel, named after its fluor, with the channel number equal to
            // the fluor's position in plate.Fluors.
            PersistenceUtility.PersistableDataStoreWrite(new CalibrationData { FluorName = plate.Fluors[channel].FluorName, RowsCount = 8, ColumnsCount = 12, ChannelsCount = 2, Channel = channel }, Path.Combine(rip, plate.Fluors[channel].FluorName + ".Dcal"), false, typeof(CalibrationData));
        }
        // rise[channel, well] is the cycle where a curve centres, for wells 0 to 2: FAM A1 at 25,
        // A2 at 28, A3 flat; HEX A1 at 30. A 0 means the well does not amplify.
        double[,] rise = { { 25, 28, 0 }, { 30, 0, 0 } };
        for (int cycle = 1; cycle <= 40; cycle++)
        {
            // Values is channel-major: index i is channel i / 96 and well i % 96, so 192 values
            // cover two channels of 96 wells.
            IO.PlateReadDataBundle bundle = new IO.PlateReadDataBundle { StepNumber = 2, CycleNumber = cycle, ChannelCount = 2, WellsCount = 96, Values = new float[192] };
            for (int i = 0; i < 192; i++)
            {
                // Only the first three wells of each channel look up a rise; for i = 97 (HEX, A2),
                // rise[1, 1] is 0, so the well stays flat.
                double c0 = i % 96 < 3 ? rise[i / 96, i % 96] : 0;
                // Worked example for FAM A1 (i = 0) at cycle 25: the background is 100 + 12.5, the
                // noise is (175 % 5 - 2) * 0.4 = -0.8, and the logistic is 1000 / (1 + e^0) = 500,
                // giving 611.7. The noise stays within ±0.8.
                bundle.Values[i] = (float)(100 + 0.5 * cycle + ((cycle * 7 + i) % 5 - 2) * 0.4 + (c0 > 0 ? 1000 / (1 + Math.Exp((c0 - cycle) / 1.5)) : 0));
            }
            // Cycles are zero-padded to five digits, so cycle 7 is written to Read00007.Plateread.
            IO.PlateReadFileSerialize(Path.Combine(rip, "Read" + cycle.ToString("00000") + ".Plateread"), bundle);
        }
        string dataFile = Path.Combine(m_Cfx.Folder, "run.pcrd");
        // Globbing reads the folder as a C1000 run folder; if it fails, the test fails here rather
        // than in the code that uses the file.
        Assert.True(Glob.CreateDatafileFromRIPFolder(rip, dataFile, Glob.RIPFolderInstrumentType.C1000).IsSuccess());
        return dataFile;
    }

    [Fact]
    public void Start_ConnectsToTheSimulatedInstrument_AndStopEndsTheServer()
    {
        Listener listener = new Listener();
        // The monitor is subscribed before Start, so the connection message logged during Start is
        // captured.
        m_Cfx.CreateMonitor().NeedLog += listener.OnLog;

        Assert.True(m_Cfx.Loader.Start(true, null));
        Assert.True(m_Cfx.Loader.IsDeviceConnected);
        Assert.Equal(1, m_Cfx.Loader.GetConnectedMachinesCount());
        Assert.Contains("PriviNorCfx96DriverLoader: Connected to device with serial number \"CFX96-SIM00\".", listener.Log);
        Assert.True(m_Cfx.IsServerRunning());
        // A second Start throws rather than returning false, and the message is checked exactly.
        Assert.Equal("Already started", Assert.Throws<InvalidOperationException>(() => m_Cfx.Loader.Start(true, null)).Message);

        Stopwatch stopwatch = Stopwatch.StartNew();
        m_Cfx.Loader.Stop();
        // Stop itself has to return within 5 s; the server process is then given the rest of that
        // time to leave /proc.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));
        while (m_Cfx.IsServerRunning() && stopwatch.Elapsed < TimeSpan.FromSeconds(5))
        {
            Thread.Sleep(100);
        }
        Assert.False(m_Cfx.IsServerRunning());
    }

    [Fact]
    public void Start_ReportsAFailure_WhenTheInstrumentServerCannotBeStarted()
    {
        // Without the server executable, Start reports failure through its return value and no
        // device counts as connected.
        File.Delete(Path.Combine(m_Cfx.Folder, "FlagshipServer.exe"));

        Assert.False(m_Cfx.Loader.Start(true, null));
        Assert.False(m_Cfx.Loader.IsDeviceConnected);
    }

    [Fact]
    public void Start_InEmulation_ConnectsInAHostWhoseConfigurationDoesNotSetSimulation()
    {
        // A host whose configuration names no "simulation", as the device model's; the loader's
        // domain reads the file when it first needs it.
        File.WriteAllText(Path.Combine(m_Cfx.Folder, "CfxBridgeUtil3.exe.config"), "<configuration/>");

        Assert.True(m_Cfx.Loader.Start(true, null));
        Assert.True(m_Cfx.Loader.IsDeviceConnected);
    }

    [Fact]
    public void Start_WaitsOnItsSecondTryToo_ForAnInstrumentSwitchedOnLate()
    {
        Listener listener = new Listener();
        m_Cfx.CreateMonitor().NeedLog += listener.OnLog;
        // Creates Instruments/Simulated and keeps the path of its parent; the file is later copied
        // from there into the Enumerated sibling.
        string instruments = Directory.CreateDirectory(Path.Combine(m_Cfx.Folder, "Instruments", "Simulated")).Parent.FullName;
        // Runs in the loader's domain and writes the simulated instrument files into the Simulated
        // folder.
        m_Cfx.Domain.DoCallBack(WriteSimulatedInstruments);
        // Start blocks while it waits for the named instrument, so it runs on a worker thread
        // while this thread controls when the instrument appears.
        Task<bool> start = Task.Run(() => m_Cfx.Loader.Start(false, "CFX96-SIM00"));

        // The instrument server lists the instrument a little after the first try's 10 s.
        listener.WaitFor(() => listener.Log.Any(line => line.Contains("Try №2")));
        // The file is copied 2 s after the second try begins, so the instrument appears only
        // partway through that try.
        Thread.Sleep(2000);
        File.Copy(Path.Combine(instruments, "Simulated", "connected_instruments.flagship"), Path.Combine(instruments, "Enumerated", "connected_instruments.flagship"));

        // Result blocks until Start returns; true shows that the second try kept waiting long
        // enough to see the instrument.
        Assert.True(start.Result);
        Assert.True(m_Cfx.Loader.IsDeviceConnected);
    }

    [Fact]
    public void Emulation_WritesAMiniOpticonBesideTheCfx96()
    {
        string simulated = Directory.CreateDirectory(Path.Combine(m_Cfx.Folder, "Instruments", "Simulated")).FullName;
        m_Cfx.Domain.DoCallBack(WriteSimulatedInstruments);

        // Both instruments added by WriteSimulatedInstruments end up in the Simulated folder, one
        // file per instrument kind.
        Assert.Contains("MO-SIM01", File.ReadAllText(Path.Combine(simulated, "connected_instruments.miniopticon")));
        Assert.Contains("CFX96-SIM00", File.ReadAllText(Path.Combine(simulated, "connected_instruments.flagship")));
    }

    /// <summary>
    /// Static, so DoCallBack can run it in the other domain without carrying a test instance
    /// across.
    /// </summary>
    static void WriteSimulatedInstruments()
    {
        EmulationBuilder builder = new EmulationBuilder();
        builder.RootNodes.Add(new TreeNode { NodeType = NodeTypes.MO, Text = "MO-SIM01" });
        builder.AddCfx96Instrument("CFX96-SIM00");
        builder.WriteSimulatedConnectedInstruments();
    }

    [Fact]
    public void ReadExperimentData_GivesEachFluorsSamplesWithTheirCurvesBaselinesOffAndCts()
    {
        PriviNorCfx96ExperimentData data = m_Cfx.Loader.ReadExperimentData(DataFile());

        Assert.Equal(8, data.RowCount);
        Assert.Equal(12, data.ColumnCount);
        Assert.Equal(new[] { "FAM", "HEX" }, data.Fluors.Select(f => f.FluorName));
        PriviNorCfx96FluorExperimentData fam = data.Fluors[0];
        // Each fluor lists only the wells that carry it, in plate order.
        Assert.Equal(new[] { "S1:0:Std", "U1:1:Unknown", "NTC:2:Nac" }, fam.Samples.Select(s => s.SampleId + ":" + s.PlateIndex + ":" + s.SampleType));
        Assert.Equal(new[] { "S1:0:Std", "NTC:2:Nac" }, data.Fluors[1].Samples.Select(s => s.SampleId + ":" + s.PlateIndex + ":" + s.SampleType));

        // Background 100 + 0.5 per cycle comes off: the early cycles lie about 0, the plateau about 1000.
        Assert.All(fam.Samples, s => Assert.Equal(40, s.FluorValues.Length));
        // For cycles 1 to 15 even the earliest curve (rise 25) adds at most 1000 / (1 + e^6.7),
        // about 1.3, so a baseline taken off the 100 + 0.5 * cycle background leaves averages near
        // 0.
        Assert.All(fam.Samples, s => Assert.InRange(s.FluorValues.Take(15).Average(), -1, 1));
        // At cycle 40 the A1 curve is 1000 / (1 + e^-10), about 1000, so the value at index 39
        // sits on the plateau once the background is removed.
        Assert.InRange(fam.Samples[0].FluorValues[39], 990, 1010);
        Assert.InRange(fam.Samples[2].FluorValues.Max(), -2, 2);

        // Each curve crosses the fluor's threshold at its Ct; the NTC never does.
        Assert.InRange(fam.Threashold, 1, 20);
        foreach (PriviNorCfx96SampleExperimentData sample in fam.Samples.Take(2))
        {
            // FluorValues[k] is cycle k + 1, so a Ct of 17.4 checks indexes 16 and 17: cycle 17
            // below the threshold and cycle 18 at or above it.
            Assert.True(sample.FluorValues[(int)sample.Ct - 1] < fam.Threashold && sample.FluorValues[(int)sample.Ct] >= fam.Threashold, sample.SampleId + " Ct " + sample.Ct);
        }
        Assert.InRange(fam.Samples[0].Ct, 15, 25);
        // The curves rise at cycles 25 and 28 with the same shape, so their Cts should differ by
        // about 3.
        Assert.InRange(fam.Samples[1].Ct - fam.Samples[0].Ct, 2.5, 3.5);
        Assert.True(double.IsNaN(fam.Samples[2].Ct));
        // The colour is the fluor's ARGB written as #AARRGGBB: Lime gives #FF00FF00 and Yellow
        // gives #FFFFFF00.
        Assert.Equal("#FF00FF00", fam.Samples[0].Color);
        Assert.Equal("#FFFFFF00", data.Fluors[1].Samples[0].Color);
    }

    [Fact]
    public void UpdateDataFileForOpen_NamesThePositionsWellsAndSelectsThem()
    {
        string dataFile = DataFile();
        // Position 1 has both a FullId and a reagent name, while position 3 has only a reagent
        // name; position 2 is not given.
        m_Cfx.Loader.UpdateDataFileForOpen(dataFile, new List<DTMPosition>
        {
            new DTMPosition { PositionNum = 1, FullId = "P-1", ReagentName = "R-1" },
            new DTMPosition { PositionNum = 3, ReagentName = "R-3" }
        });

        ExperimentalData2 edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(dataFile, typeof(ExperimentalData2));
        // PositionNum is 1-based and PlateIndex 0-based: position 1 names well 0 with its FullId
        // ahead of its reagent, position 3 names well 2 with its reagent, and well 1 stays
        // unnamed.
        Assert.Equal(new[] { "0:P-1", "1:", "2:R-3" }, edo2.PlateSetup2Data.Experiments.Single().Wells.Select(w => w.PlateIndex + ":" + w.WellName));
        AnalysisSelection selection = (AnalysisSelection)edo2.ViewSettings["selections"];
        // Only the named wells are selected, across every fluor of the plate.
        Assert.Equal(new[] { 0, 2 }, selection.FluorWellSelection.Wells);
        Assert.Equal(edo2.PlateSetup2Data.Fluors.Select(f => f.FluorId), selection.FluorWellSelection.FluorIds);
        Assert.Equal(6, ((PersistableData)edo2.ViewSettings["controls"]).Count);
    }

    [Fact]
    public void StandAloneAnalyzeFile_QuantifiesTheFile_AndCountsTheStepsThatFail()
    {
        string dataFile = DataFile();
        // GetFileType accepts an extension with or without its dot, and any other extension gives
        // Unassigned.
        Assert.Equal(PriviNorCfx96StandaloneAnalyzeEngine.FileType.PCRD, PriviNorCfx96StandaloneAnalyzeEngine.GetFileType(Path.GetExtension(dataFile)));
        Assert.Equal(PriviNorCfx96StandaloneAnalyzeEngine.FileType.OPD, PriviNorCfx96StandaloneAnalyzeEngine.GetFileType("OPD"));
        Assert.Equal(PriviNorCfx96StandaloneAnalyzeEngine.FileType.Unassigned, PriviNorCfx96StandaloneAnalyzeEngine.GetFileType(".txt"));
        Assert.Equal("PCRD", PriviNorCfx96StandaloneAnalyzeEngine.GetFileExtension(PriviNorCfx96StandaloneAnalyzeEngine.FileType.PCRD));
        object edo = PriviNorCfx96StandaloneAnalyzeEngine.LoadEdo(dataFile);
        Assert.Equal(PriviNorCfx96StandaloneAnalyzeEngine.FileType.PCRD, PriviNorCfx96StandaloneAnalyzeEngine.GetFileType(edo));
        // The type can also be read from a loaded object: ExperimentalData2 maps to PCRD and
        // ExperimentalData to OPD.
        Assert.Equal(PriviNorCfx96StandaloneAnalyzeEngine.FileType.OPD, PriviNorCfx96StandaloneAnalyzeEngine.GetFileType(new ExperimentalData()));

        // The generated plate has exactly one well group, and Single fails the test if there is
        // any other number.
        string wellGroup = new DataAccessHelper(edo).WellGroupGuidStrings.Single();
        // Starting at -1 shows that the call overwrites the count rather than leaving it
        // unchanged.
        int errors = -1;
        DataAnalysisEngine engine = PriviNorCfx96StandaloneAnalyzeEngine.StandAloneAnalyzeFile(dataFile, wellGroup, 2, -1, ref errors);
        Assert.Equal(0, errors);
        Assert.False(((PCRQuant)engine["MyPCRQuant1"]).IsValidDataEmpty);

        // The other third and fourth arguments give two failed steps and leave the quantification
        // empty, while the engine is still returned.
        engine = PriviNorCfx96StandaloneAnalyzeEngine.StandAloneAnalyzeFile(dataFile, wellGroup, 3, 2, ref errors);
        Assert.Equal(2, errors);
        Assert.True(((PCRQuant)engine["MyPCRQuant1"]).IsValidDataEmpty);
    }

    [Fact]
    public void Monitor_RelaysTheLoadersEventsAcrossTheAppDomain_AndAVirtualRunFinishesAtOnce()
    {
        Listener listener = new Listener();
        PriviNorCfx96DriverMonitor monitor = m_Cfx.CreateMonitor();
        monitor.RunFinished += listener.OnRunFinished;

        // RunFinished has arrived by the time StartVirtualRun returns, so no WaitFor is needed; it
        // carries success and empty info.
        m_Cfx.Loader.StartVirtualRun();

        Assert.Equal("True:", listener.Finished);
    }

    // A run on the simulated instrument: a plate setup of 8 x 12 wells with FAM and HEX, a protocol of the
    // run definition, and a run info naming positions 1, 2 and 96; through the loader or the manager given.
    string StartRun(string runDefinition, string results, ICfxDriverManager manager = null)
    {
        // The fluor ids 1 and 3 are set explicitly; the data file later lists fluors for every
        // well.
        PlateSetup2 plate = new PlateSetup2 { RowsCount = 8, ColumnsCount = 12, WellGroups = new List<WellGroup> { new WellGroup { Name = "All", Guid = "wg" } } };
        plate.Fluors = new[] { new Fluorophor { FluorName = "FAM", FluorId = 1 }, new Fluorophor { FluorName = "HEX", FluorId = 3 } };
        plate.Experiments.Add(new Experiment { Fluors = plate.Fluors });
        string plateSetup = Path.Combine(m_Cfx.Folder, "plate.pltd");
        string protocol = Path.Combine(m_Cfx.Folder, "qpcr.prcl");
        PersistenceUtility.PersistableDataStoreWrite(plate, plateSetup, false, typeof(PlateSetup2));
        PersistenceUtility.PersistableDataStoreWrite(Protocol2.UnserilizeRunDefinition(runDefinition), protocol, false, typeof(Protocol2));
        PlateRunInfo info = new PlateRunInfo { RunId = 7 };
        // Positions 1, 2 and 96 become plate indexes 0, 1 and 95 in the results file.
        info.Points.AddRange(new[] { new PointInfo { Position = 1, Name = "S1" }, new PointInfo { Position = 2, Name = "S2" }, new PointInfo { Position = 96, Name = "S96" } });
        // Returns null when the run starts, or the reason it was refused.
        return (manager ?? m_Cfx.Loader).StartRun(info, protocol, plateSetup, results);
    }

    [Fact]
    public void StartRun_RunsTheProtocol_ReportingStatusLiveCurvesAndTheDataFile()
    {
        Listener listener = m_Cfx.Listen();
        Assert.True(m_Cfx.Loader.Start(true, null));
        string results = Path.Combine(m_Cfx.Folder, "run.pcrd");

        // GOTO 1,29 gives 30 cycles, matching the plate reads 1 to 30 asserted below.
        Assert.Null(StartRun("TEMP 95,10;TEMP 60,30;PLATEREAD;GOTO 1,29;END;", results));
        listener.WaitFor(() => listener.Finished != null);

        Assert.Equal("True:" + results, listener.Finished);
        List<string> log = listener.Log;
        // 61 lines: RunStarted plus one status for each of the 2 steps in each of the 30 cycles.
        Assert.Equal(61, log.Count);
        // The last field counts down from 30 cycles × 40 s = 00:20:00: it drops 10 s after step 1
        // and 40 s after the whole of cycle 1.
        Assert.Equal(new[] { "RunStarted", "Status 3;1;30;1;00:00:10;00:20:00", "Status 3;2;30;1;00:00:30;00:19:50", "Status 3;1;30;2;00:00:10;00:19:20" }, log.Take(4));
        Assert.Equal("Status 3;2;30;30;00:00:30;00:00:30", log.Last());
        PriviNorCfx96MeasureData measured = listener.Measured;
        // 192 series, one for each fluor and well, named fluor_well from FAM_A1 through HEX_H12,
        // each with one point per cycle read so far.
        Assert.Equal(192, measured.Series.Count);
        Assert.Equal(new[] { "FAM_A1", "HEX_H12" }, new[] { measured.Series[0].Description, measured.Series[191].Description });
        Assert.All(measured.Series, serie => Assert.Equal(measured.CyclesCount, serie.Points.Count));

        ExperimentalData2 edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(results, typeof(ExperimentalData2));
        // Only the three wells named in the run info carry names in the results file.
        Assert.Equal(new[] { "0:S1", "1:S2", "95:S96" }, edo2.PlateSetup2Data.Experiments[0].Wells.Where(w => w.WellName != null).Select(w => w.PlateIndex + ":" + w.WellName));
        Assert.Equal(Enumerable.Range(1, 30), edo2.RunData.PlateReadsData.Select(r => r.CycleNumber));

        // The named wells rise, each at its own cycle; an unnamed well stays flat.
        PriviNorCfx96FluorExperimentData fam = m_Cfx.Loader.ReadExperimentData(results).Fluors[0];
        // Plate index 2 has no name in the run info, so its curve stays flat and its Ct is NaN.
        double[] cts = new[] { 0, 1, 2 }.Select(i => fam.Samples.Single(s => s.PlateIndex == i).Ct).ToArray();
        Assert.InRange(cts[0], 18, 30);
        Assert.InRange(cts[1], 18, 30);
        Assert.NotEqual(cts[0], cts[1]);
        Assert.True(double.IsNaN(cts[2]));
    }

    [Fact]
    public void PauseResumeAndStopRun_AreAnsweredByTheInstrument()
    {
        Listener listener = m_Cfx.Listen();
        Assert.True(m_Cfx.Loader.Start(true, null));
        string results = Path.Combine(m_Cfx.Folder, "run.pcrd");
        // 40 cycles keep the run going long enough to pause, resume and stop it.
        Assert.Null(StartRun("TEMP 95,10;TEMP 60,30;PLATEREAD;GOTO 1,39;END;", results));

        // A null return only means the request was accepted; the matching event arrives later, so
        // each step waits for it.
        Assert.Null(m_Cfx.Loader.PauseRun());
        listener.WaitFor(() => listener.Log.Contains("RunPaused"));
        Assert.Null(m_Cfx.Loader.ResumeRun());
        listener.WaitFor(() => listener.Log.Contains("RunResumed"));
        Assert.Null(m_Cfx.Loader.StopRun());
        listener.WaitFor(() => listener.Finished != null);

        // A stopped run finishes with success false but still names the results file.
        Assert.Equal("False:" + results, listener.Finished);
    }

    [Fact]
    public void ExperimentWatcher_StoppedAndThenDisposed_StopsOnce()
    {
        // The watcher is built for the first connected machine, so the instrument must be
        // connected first.
        Assert.True(m_Cfx.Loader.Start(true, null));

        m_Cfx.Domain.DoCallBack(StopAndDisposeAWatcher);
    }

    static void StopAndDisposeAWatcher()
    {
        ExperimentWatcher watcher = new ExperimentWatcher(new PrepareRunInstrumentParameters { Machine = MachineCollection.Instance.GetAllConnectedMachines()[0].Machine });
        watcher.StartWatch();
        // StopWatch followed by Dispose must not fail when Dispose stops the watcher again; any
        // exception in the domain fails the test.
        watcher.StopWatch();
        watcher.Dispose();
    }

    [Fact]
    public void StartRun_IsRefused_WithTheLidOpenOrTheDataFileInUse_AndStartsNothing()
    {
        Listener listener = m_Cfx.Listen();
        Assert.True(m_Cfx.Loader.Start(true, null));
        string results = Path.Combine(m_Cfx.Folder, "run.pcrd");

        // The lid flag is set on the simulated machine inside the loader's domain, and StartRun
        // answers with the instrument's lid message.
        m_Cfx.Domain.DoCallBack(OpenLid);
        Assert.Equal("Lid Open...", StartRun("TEMP 60,30;PLATEREAD;END;", results));
        m_Cfx.Domain.DoCallBack(CloseLid);
        // The exclusive stream, opened with FileShare.None, holds the results file, so StartRun
        // refuses it with its file-in-use message.
        using (new FileStream(results, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal("Файл данных уже используется.", StartRun("TEMP 60,30;PLATEREAD;END;", results));
        }
        // Neither refused start raised any monitor event.
        Assert.Empty(listener.Log);

        // Nothing was left behind: the next run starts.
        Assert.Null(StartRun("TEMP 60,30;PLATEREAD;END;", results));
    }

    static void OpenLid()
    {
        // Index 0 assumes that Start has already connected the simulated machine.
        MachineCollection.Instance.GetAllConnectedMachines()[0].Machine.CyclerStatus.IsLidOpen = true;
    }

    static void CloseLid()
    {
        MachineCollection.Instance.GetAllConnectedMachines()[0].Machine.CyclerStatus.IsLidOpen = false;
    }
}
