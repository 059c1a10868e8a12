/*
 * Declares the contract for controlling a device, either real or in emulation mode. Start takes an
 * emulation flag and a device serial number, the run-control methods act on a run, and events
 * report run start, pause, resume, finish, status, measurement data, log text and message-box
 * requests.
 */
namespace Cfx96DriverLoader
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    using Cfx96DriverLoader.DataExchange;

    using DeviceDriverLib.PlateSetups;
    using DeviceDriverLib.ProtocolInfos;
    using DeviceDriverLib.RunInfos;

    public interface ICfxDriverManager
    {
        bool IsDeviceConnected { get; }

        PriviNorCfx96ExperimentData ReadExperimentData(string filePath);

        bool Start(bool isInEmulationMode, string deviceSerialNumber);

        event Action<bool, string> RunFinished;

        event EventHandler RunPaused;

        event EventHandler RunResumed;

        event EventHandler RunStarted;

        event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;

        event Action<PriviNorCfx96MeasureData> MeasureDataChanged;

        /// <summary>
        /// A handler shows the text with the given buttons and icon, and its DialogResult goes back
        /// to the code that raised the event.
        /// </summary>
        event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;

        event Action<string> NeedLog;

        void Stop();

        string StartRun(PlateRunInfo runInfo, string protocolPath, string plateSetupPath, string pathToResults);

        string NextCycle();

        string NextStep();

        string PauseRun();

        string ResumeRun();

        void StartVirtualRun();

        string StopRun();

        void UpdateDataFileForOpen(string filePath, List<DTMPosition> usingPositions);
    }
}
