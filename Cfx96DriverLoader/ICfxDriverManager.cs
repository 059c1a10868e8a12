using Cfx96DriverLoader.DataExchange;
using DeviceDriverLib;
using DeviceDriverLib.RunInfos;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Cfx96DriverLoader
{
    /// <summary>
    /// The events a caller subscribes to, matching those exposed by ICfxDriverManager.
    /// </summary>
    public interface ICfxDriverMonitor
    {
        event System.Action<string> NeedLog;
        event System.Action<bool, string> RunFinished;
        event System.EventHandler RunPaused;
        event System.EventHandler RunResumed;
        event System.EventHandler RunStarted;
        event System.Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;
        event System.Action<PriviNorCfx96MeasureData> MeasureDataChanged;
        /// <summary>
        /// Lets the driver ask the host to show a message box and then acts on the button the user
        /// chooses.
        /// </summary>
        event System.Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;
    }

    /// <summary>
    /// The CFX 96 Driver API
    /// </summary>
    public interface ICfxDriverManager
    {
        /// <summary>
        /// Flag indicating whether a device is currently connected
        /// </summary>
        bool IsDeviceConnected { get;  }

        /// <summary>
        /// Loads results from a saved run file into a grid of fluor and sample data.
        /// </summary>
        PriviNorCfx96ExperimentData ReadExperimentData(string filePath);

        /// <summary>
        /// Initialise the driver: application specific connection, instrument autostart and sets initial plate setup
        /// </summary>
        /// <param name="isInEmulationMode"></param>
        /// <param name="deviceSerialNumber">The virtual instrument Product ID to connect to</param>
        /// <returns></returns>
        bool Start(bool isInEmulationMode, string deviceSerialNumber);

        event System.Action<bool, string> RunFinished;
        event System.EventHandler RunPaused;
        event System.EventHandler RunResumed;
        event System.EventHandler RunStarted;
        event System.Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;
        event System.Action<PriviNorCfx96MeasureData> MeasureDataChanged;
        event System.Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;
        event System.Action<string> NeedLog;

        void Stop();

        /// <summary>
        /// runInfo, protocolPath, plateSetupPath, pathToResults
        /// </summary>
        /// <param name="runInfo"></param>
        /// <param name="protocolPath"></param>
        /// <param name="plateSetupPath"></param>
        /// <param name="pathToResults"></param>
        /// <returns></returns>
        string StartRun(PlateRunInfo runInfo, string protocolPath, string plateSetupPath, string pathToResults);

        /// <summary>
        /// Each run-control call returns a string, which it is up to the implementation to fill.
        /// </summary>
        string NextCycle();

        string NextStep();

        string PauseRun();

        string ResumeRun();

        void StartVirtualRun();

        string StopRun();

        void UpdateDataFileForOpen(string filePath, List<DTMPosition> usingPositions);
    }
}
