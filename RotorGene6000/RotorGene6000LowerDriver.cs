using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using RotorGeneBase;

namespace RotorGene6000
{
    /// <summary>
    /// Drives the Rotor-Gene program (Rotor-Gene.exe in the folder that the registry value
    /// HKLM\SOFTWARE\Rotor-Gene\Settings\Path names). The program writes a line when it is ready,
    /// then takes one command a line on its standard input, fields separated by tabs: "run",
    /// template, results, rotor index; "open", results; "export", results, Ct file, fluorescence
    /// file. It closes when its input closes.
    /// </summary>
    public class RotorGene6000LowerDriver : RotorGeneLowerDriverBase
    {
        private const string ProgramFileName = "Rotor-Gene.exe";

        private const int PollInterval = 300;

        public RotorGene6000LowerDriver() : this(RotorGeneDeviceType.RotorGene6000)
        {
        }

        public RotorGene6000LowerDriver(RotorGeneDeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        public RotorGeneDeviceType DeviceType { get; private set; }

        /// <summary>
        /// Starts the program and waits until it is ready; false when the registry names no program
        /// folder or the program ends at once.
        /// </summary>
        protected override bool Load()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rotor-Gene\Settings") ??
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Rotor-Gene\Settings");
            string folder = key == null ? null : key.GetValue("Path") as string;
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            process = Process.Start(new ProcessStartInfo(Path.Combine(folder, ProgramFileName))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder,
            });
            return process.StandardOutput.ReadLine() != null;
        }

        /// <summary>
        /// Hands the template to the program and returns when the run is over: its log tells so and
        /// the results file holds the finish time and every cycle's readings.
        /// </summary>
        public override void StartRun(string pathToTemplate, string pathToResults, int rotorIndex)
        {
            SaveLogsPath();
            Send("run", pathToTemplate, pathToResults, rotorIndex.ToString());
            RaiseAnalisysStarted();
            WaitFor(() => CheckIsAnalysisFinished() && File.Exists(pathToResults) &&
                CheckIsAnalysisFinishTime(pathToResults) && CheckIsAnalysisFinishedExtended(pathToResults));
        }

        /// <summary>
        /// Opens the results in the program for the user to edit; the edit ends when the program
        /// is closed.
        /// </summary>
        public override void OpenRun(string pathToResults)
        {
            Send("open", pathToResults);
        }

        /// <summary>
        /// Has the program export the Ct and the fluorescence tables of the results and reads them.
        /// </summary>
        public override void FillValues(string pathToFile, Dictionary<string, Dictionary<int, double>> ctValues,
            Dictionary<string, Dictionary<int, List<double>>> fluorescenceValues, out string ctValuesFilePath, out string fluorValuesFilePath)
        {
            string ctPath = ctValuesFilePath = Path.GetTempFileName();
            string fluorPath = fluorValuesFilePath = Path.GetTempFileName();
            File.Delete(ctPath);
            File.Delete(fluorPath);
            Send("export", pathToFile, ctPath, fluorPath);
            WaitFor(() => File.Exists(ctPath) && File.Exists(fluorPath));
            GetCtValuesFromExportedFile(ctPath, ctValues, false, ',');
            GetFluorescenseValuesFromExportedFile(fluorPath, fluorescenceValues, false, ',');
        }

        public override void Shutdown()
        {
            if (process != null && !process.HasExited)
            {
                process.StandardInput.Close();
                process.WaitForExit();
            }
        }

        private void Send(params string[] command)
        {
            process.StandardInput.WriteLine(string.Join("\t", command));
            process.StandardInput.Flush();
        }

        private void WaitFor(Func<bool> done)
        {
            while (!done())
            {
                if (process.HasExited)
                {
                    throw new RotorGeneControlException("Программа Rotor-Gene завершила работу.", this);
                }
                Thread.Sleep(PollInterval);
            }
        }
    }
}
