using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using Xunit;

// A folder laid out as a CFX Manager install (the stand-in assemblies, the instrument server
// stand-in, the loader, the bridge's helper and this test assembly as its host), and the loader
// created in an AppDomain based there. The configuration of both hosts sets "simulation", which Mono
// will not let the loader set.
public sealed class CfxFolder : IDisposable
{
    static readonly string[] s_Files = { "PriviNor.dll", "PriviNor.PCR.Glob.dll", "ICSharpCode.SharpZipLib.dll", "CommonLib.dll", "CalculationLib.dll", "DeviceDriverLib.dll", "cfxDataExchange3.dll", "FlagshipServer.exe", "CfxBridgeUtil3.exe", "CfxLoader.Tests.dll" };

    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cfx." + Guid.NewGuid())).FullName;
    public readonly AppDomain Domain;
    public readonly PriviNorCfx96DriverLoader Loader;

    public CfxFolder()
    {
        foreach (string file in s_Files)
        {
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(CfxFolder).Assembly.Location), file), Path.Combine(Folder, file));
        }
        string config = Path.Combine(Folder, "CfxBridgeUtil3.exe.config");
        File.WriteAllText(config, "<configuration><appSettings><add key=\"simulation\" value=\"true\"/></appSettings></configuration>");
        Domain = AppDomain.CreateDomain("CFX Manager", null, new AppDomainSetup { ApplicationBase = Folder, ConfigurationFile = config });
        Loader = (PriviNorCfx96DriverLoader)Domain.CreateInstanceAndUnwrap("cfxDataExchange3", typeof(PriviNorCfx96DriverLoader).FullName);
    }

    public PriviNorCfx96DriverMonitor CreateMonitor()
    {
        return (PriviNorCfx96DriverMonitor)Domain.CreateInstanceAndUnwrap("cfxDataExchange3", typeof(PriviNorCfx96DriverMonitor).FullName, false, 0, null, new object[] { Loader }, null, null);
    }

    // A listener of all the run's events (of the loader's monitor, or of the one given).
    public Listener Listen(ICfxDriverMonitor monitor = null)
    {
        Listener listener = new Listener();
        monitor = monitor ?? CreateMonitor();
        monitor.RunStarted += listener.OnRunStarted;
        monitor.RunPaused += listener.OnRunPaused;
        monitor.RunResumed += listener.OnRunResumed;
        monitor.RunStatusChanged += listener.OnRunStatusChanged;
        monitor.MeasureDataChanged += listener.OnMeasureDataChanged;
        monitor.RunFinished += listener.OnRunFinished;
        return listener;
    }

    // Mono names every managed process "mono", so a server or the helper is found by its command line.
    public bool IsServerRunning(string program = "FlagshipServer.exe")
    {
        string server = Path.Combine(Folder, program);
        return Directory.GetDirectories("/proc").Any(dir =>
        {
            try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(server); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });
    }

    public void Dispose()
    {
        Loader.Stop();
        AppDomain.Unload(Domain);
        Directory.Delete(Folder, true);
    }
}

// The monitor's events as lines ("RunStarted", "Status <data>", ...), the last measure data and the finish.
public class Listener : MarshalByRefObject
{
    readonly List<string> m_Log = new List<string>();

    public List<string> Log { get { lock (m_Log) { return new List<string>(m_Log); } } }
    public string Finished { get; private set; }
    public PriviNorCfx96MeasureData Measured { get; private set; }

    public void OnLog(string line) { lock (m_Log) { m_Log.Add(line); } }
    public void OnRunFinished(bool success, string info) { Finished = success + ":" + info; }

    public void OnRunStarted(object sender, EventArgs e) { OnLog("RunStarted"); }
    public void OnRunPaused(object sender, EventArgs e) { OnLog("RunPaused"); }
    public void OnRunResumed(object sender, EventArgs e) { OnLog("RunResumed"); }
    public void OnRunStatusChanged(PriviNorCfx96ExperimentStatusData status) { OnLog("Status " + status); }
    public void OnMeasureDataChanged(PriviNorCfx96MeasureData data) { Measured = data; }

    public void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }
}
