using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Cfx96DriverBridge;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using PriviNor.Persistence;
using PriviNor.PCR.Data.ExperimentalData2;
using Xunit;

// The bridge and its monitor as the device model creates them for CFX Manager 3, on the CFX Manager
// folder of CfxFolder, which holds the files the bridge's PrepareFiles would copy there.
public partial class CfxLoaderTests
{
    readonly Listener m_BridgeLog = new Listener();

    CfxDriverBridge Bridge()
    {
        CfxDriverBridge bridge = new CfxDriverBridge(CfxVersion.Unknown3, m_Cfx.Folder + "\\");
        bridge.NeedLog += m_BridgeLog.OnLog;
        new CfxBridgeMonitor(bridge);
        return bridge;
    }

    static string Xml(PriviNorCfx96ExperimentData data)
    {
        StringWriter writer = new StringWriter();
        new XmlSerializer(typeof(PriviNorCfx96ExperimentData)).Serialize(writer, data);
        return writer.ToString();
    }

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

        Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => Bridge().ReadExperimentData(missing)).FileName);
    }

    [Fact]
    public void Bridge_UpdateDataFileForOpen_NamesThePositionsWells()
    {
        string dataFile = DataFile();

        Bridge().UpdateDataFileForOpen(dataFile, new List<DTMPosition> { new DTMPosition { PositionNum = 1, FullId = "P-1" }, new DTMPosition { PositionNum = 3, ReagentName = "R-3" } });

        ExperimentalData2 edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(dataFile, typeof(ExperimentalData2));
        Assert.Equal(new[] { "0:P-1", "1:", "2:R-3" }, edo2.PlateSetup2Data.Experiments.Single().Wells.Select(w => w.PlateIndex + ":" + w.WellName));
    }
}
