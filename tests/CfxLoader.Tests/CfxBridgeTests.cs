/*
 * These tests run the CFX driver bridge against its helper process and check the results against
 * the loader's own answers. Bridge() builds each bridge: its log goes to m_BridgeLog, and a new
 * CfxBridgeMonitor reports into m_BridgeRun. Data read through the bridge is compared with the
 * loader's by serializing both to XML, so any field that differs shows up as a string mismatch.
 * The run tests wait on m_BridgeRun for status, pause, resume and finish reports. Tests that call
 * Start end with Stop and then poll with Gone until the helper has exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Cfx96DriverBridge;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using DeviceDriverLib.RunInfos;
using PriviNor.Persistence;
using PriviNor.PCR.Data.ExperimentalData2;
using Xunit;

// The bridge and its monitor as the device model creates them for CFX Manager 3, on the CFX Manager
// folder of CfxFolder, which holds the files the bridge's PrepareFiles would copy there.
public partial class CfxLoaderTests
{
    /// <summary>
    /// m_BridgeLog gathers NeedLog messages from every bridge a test builds. m_BridgeRun is
    /// replaced on each Bridge() call, so it follows only the latest bridge's monitor.
    /// </summary>
    readonly Listener m_BridgeLog = new Listener();
    Listener m_BridgeRun;

    CfxDriverBridge Bridge()
    {
        // The folder is passed with a trailing backslash. The tests expect a bridge of this
        // version to start CfxBridgeUtil3.exe.
        CfxDriverBridge bridge = new CfxDriverBridge(CfxVersion.Unknown3, m_Cfx.Folder + "\\");
        bridge.NeedLog += m_BridgeLog.OnLog;
        // The monitor is attached before the bridge is returned, so it is in place before any
        // Start or run and the waits below can see every report.
        m_BridgeRun = m_Cfx.Listen(new CfxBridgeMonitor(bridge));
        return bridge;
    }

    /// <summary>
    /// Serializing the whole object graph turns two separately built results into comparable
    /// strings, because the data objects are otherwise compared by reference.
    /// </summary>
    static string Xml(PriviNorCfx96ExperimentData data)
    {
        StringWriter writer = new StringWriter();
        new XmlSerializer(typeof(PriviNorCfx96ExperimentData)).Serialize(writer, data);
        return writer.ToString();
    }

    /// <summary>
    /// Polls every 100 ms for up to 10 s. The answer comes from a last check after the loop, so a
    /// process that is still running at the deadline gives false.
    /// </summary>
    bool Gone(string program)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (m_Cfx.IsServerRunning(program) && stopwatch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(100);
        }
        return !m_Cfx.IsServerRunning(program);
    }

    [Fact]
    public void Bridge_StartConnectsThroughTheHelper_AndStopEndsIt()
    {
        CfxDriverBridge bridge = Bridge();

        Assert.True(bridge.Start(false, null));
        Assert.True(bridge.IsDeviceConnected);
        Assert.Contains(" No need to run batch file.", m_BridgeLog.Log);
        Assert.True(m_Cfx.IsServerRunning("CfxBridgeUtil3.exe"));
        Assert.True(m_Cfx.IsServerRunning());

        // Both processes end asynchronously after Stop, so the test waits for each rather than
        // checking once.
        bridge.Stop();
        Assert.True(Gone("CfxBridgeUtil3.exe"));
        Assert.True(Gone("FlagshipServer.exe"));
    }

    [Fact]
    public void Bridge_ReadExperimentData_GivesWhatTheLoaderReads()
    {
        string dataFile = DataFile();

        Assert.Equal(Xml(m_Cfx.Loader.ReadExperimentData(dataFile)), Xml(Bridge().ReadExperimentData(dataFile)));
    }

    [Fact]
    public void Bridge_ReadExperimentData_OfAMissingFile_ThrowsFileNotFound()
    {
        string missing = Path.Combine(m_Cfx.Folder, "missing.pcrd");

        // The exception must name the requested path in FileName, not just be of the right type.
        Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => Bridge().ReadExperimentData(missing)).FileName);
    }

    [Fact]
    public void Bridge_ReadExperimentData_ThroughItsStartedHelper_GivesWhatTheLoaderReads_AndOfAMissingFileThrows()
    {
        string dataFile = DataFile();
        CfxDriverBridge bridge = Bridge();
        Assert.True(bridge.Start(false, null));

        Assert.Equal(Xml(m_Cfx.Loader.ReadExperimentData(dataFile)), Xml(bridge.ReadExperimentData(dataFile)));
        // The read runs on a task while WaitFor waits on the monitor. A failed Assert.Throws
        // inside the task surfaces as read.Exception, which must be null.
        Task read = Task.Run(() => Assert.Throws<FileNotFoundException>(() => bridge.ReadExperimentData(Path.Combine(m_Cfx.Folder, "missing.pcrd"))));
        m_BridgeRun.WaitFor(() => read.IsCompleted);
        Assert.Null(read.Exception);
        bridge.Stop();
        Assert.True(Gone("CfxBridgeUtil3.exe"));
    }

    [Fact]
    public void Bridge_UpdateDataFileForOpen_NamesThePositionsWells()
    {
        string dataFile = DataFile();

        // Positions 1 and 3 are given, and the expected wells are "0:P-1", "1:" and "2:R-3". So a
        // one-based position maps to a zero-based plate index, and the gap at position 2 stays an
        // unnamed well. A position with no FullId takes its ReagentName.
        Bridge().UpdateDataFileForOpen(dataFile, new List<DTMPosition> { new DTMPosition { PositionNum = 1, FullId = "P-1" }, new DTMPosition { PositionNum = 3, ReagentName = "R-3" } });

        ExperimentalData2 edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(dataFile, typeof(ExperimentalData2));
        Assert.Equal(new[] { "0:P-1", "1:", "2:R-3" }, edo2.PlateSetup2Data.Experiments.Single().Wells.Select(w => w.PlateIndex + ":" + w.WellName));
    }

    [Fact]
    public void Bridge_RunsThroughTheHelper_ReportingThroughTheMonitor_AndAStoppedRunFinishesNotCompleted()
    {
        CfxDriverBridge bridge = Bridge();
        Assert.True(bridge.Start(false, null));
        string results = Path.Combine(m_Cfx.Folder, "run.pcrd");

        // A null return means the run was accepted. The assertions below expect six status
        // reports, 192 series with one point per cycle, and plate reads saved in the results file
        // for cycles 1, 2 and 3.
        Assert.Null(StartRun("TEMP 95,10;TEMP 60,30;PLATEREAD;GOTO 1,2;END;", results, bridge));
        m_BridgeRun.WaitFor(() => m_BridgeRun.Finished != null);
        Assert.Equal("True:", m_BridgeRun.Finished);
        Assert.Contains("RunStarted", m_BridgeRun.Log);
        Assert.Equal(new[] { "Status 3;1;3;1;00:00:10;00:02:00", "Status 3;2;3;1;00:00:30;00:01:50", "Status 3;1;3;2;00:00:10;00:01:20", "Status 3;2;3;2;00:00:30;00:01:10", "Status 3;1;3;3;00:00:10;00:00:40", "Status 3;2;3;3;00:00:30;00:00:30" }, m_BridgeRun.Log.Where(l => l != "RunStarted"));
        Assert.Equal(192, m_BridgeRun.Measured.Series.Count);
        Assert.All(m_BridgeRun.Measured.Series, serie => Assert.Equal(m_BridgeRun.Measured.CyclesCount, serie.Points.Count));
        Assert.Equal(new[] { 1, 2, 3 }, ((ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(results, typeof(ExperimentalData2))).RunData.PlateReadsData.Select(r => r.CycleNumber));

        // After a run, the helper's refusal of the next one is the answer.
        Assert.NotNull(bridge.StartRun(new PlateRunInfo(), Path.Combine(m_Cfx.Folder, "missing.prcl"), Path.Combine(m_Cfx.Folder, "missing.pltd"), results));
        Assert.Single(m_BridgeRun.Log, "RunStarted");

        // This run is paused, resumed and then stopped, so its finish report must read "False:"
        // rather than "True:".
        Assert.Null(StartRun("TEMP 95,10;TEMP 60,30;PLATEREAD;GOTO 1,39;END;", results, bridge));
        Assert.Null(bridge.PauseRun());
        Assert.Null(bridge.ResumeRun());
        Assert.Null(bridge.StopRun());
        m_BridgeRun.WaitFor(() => m_BridgeRun.Finished == "False:");
        // Skip(1) drops the first run's RunStarted, leaving the second run's events in the order
        // they were raised.
        Assert.Equal(new[] { "RunStarted", "RunPaused", "RunResumed" }, m_BridgeRun.Log.Where(l => !l.StartsWith("Status")).Skip(1));

        bridge.Stop();
        Assert.True(Gone("CfxBridgeUtil3.exe"));
    }

    [Fact]
    public void Bridge_RunGoesOn_WhenAStatusSubscriberThrows()
    {
        CfxDriverBridge bridge = Bridge();
        // This subscriber throws on every status change. The test passes only if the run still
        // finishes as completed.
        bridge.RunStatusChanged += status => { throw new InvalidOperationException(status.ToString()); };
        Assert.True(bridge.Start(false, null));

        Assert.Null(StartRun("TEMP 95,10;PLATEREAD;END;", Path.Combine(m_Cfx.Folder, "run.pcrd"), bridge));
        m_BridgeRun.WaitFor(() => m_BridgeRun.Finished != null);
        Assert.Equal("True:", m_BridgeRun.Finished);
        bridge.Stop();
        Assert.True(Gone("CfxBridgeUtil3.exe"));
    }

    [Fact]
    public void Bridge_WhoseHelperEnds_IsNoLongerConnected_AndRefusesARun()
    {
        CfxDriverBridge bridge = Bridge();
        Assert.True(bridge.Start(false, null));

        // The helper ends (here by its id) as when it fails or is closed.
        ((Process)typeof(CfxDriverBridge).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge)).Kill();
        m_BridgeRun.WaitFor(() => !bridge.IsDeviceConnected);
        // StartRun runs on a task while WaitFor waits. The disconnected bridge must return a
        // non-null refusal, and the task must complete without an exception.
        Task run = Task.Run(() => Assert.NotNull(StartRun("TEMP 95,10;PLATEREAD;END;", Path.Combine(m_Cfx.Folder, "run.pcrd"), bridge)));
        m_BridgeRun.WaitFor(() => run.IsCompleted);
        Assert.Null(run.Exception);
    }
}
