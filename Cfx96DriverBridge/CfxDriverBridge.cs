/*
 * Connects a host application to an external console helper executable that sits in the instrument
 * software folder, and raises events with what the helper reports. PrepareFiles copies the
 * libraries and the helper into that folder through an elevated batch file when their file
 * versions differ. In real mode, Start launches the helper on a background thread and keeps it
 * alive. Commands go to the helper's standard input as '|'-separated lines. Its output lines are
 * matched for a "->" prompt, "<-" replies and data markers, and these set the flags
 * _canSendCommand, _canImportResults, _isRunning and _canProceedRun, which the caller's threads
 * poll with short sleeps. Start must run before StartRun or the console form of
 * ReadExperimentData. ReadExperimentData uses a one-shot helper process when no helper is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using DeviceDriverLib.RunInfos;
using CommonLib;
using Cfx96DriverBridge.Properties;

namespace Cfx96DriverBridge
{
    public class CfxDriverBridge : MarshalByRefObject, ICfxDriverManager
    {
        /// <summary>
        /// Backing delegate for RunFinished, combined and removed by the explicit accessors. The
        /// output handler invokes it with true only for a "RUN COMPLETED" line, and StartVirtualRun
        /// always passes true.
        /// </summary>
        private event Action<bool, string> m_RunFinished;

        public event Action<bool, string> RunFinished
        {
            add { m_RunFinished = (Action<bool, string>)Delegate.Combine(m_RunFinished, value); }
            remove { m_RunFinished = (Action<bool, string>)Delegate.Remove(m_RunFinished, value); }
        }

        /// <summary>
        /// Raised by PauseRun as soon as the pause command is written, not on a reply from the
        /// helper.
        /// </summary>
        private event EventHandler m_RunPaused;

        public event EventHandler RunPaused
        {
            add { m_RunPaused = (EventHandler)Delegate.Combine(m_RunPaused, value); }
            remove { m_RunPaused = (EventHandler)Delegate.Remove(m_RunPaused, value); }
        }

        /// <summary>
        /// Raised by ResumeRun as soon as the resume command is written, not on a reply from the
        /// helper.
        /// </summary>
        private event EventHandler m_RunResumed;

        public event EventHandler RunResumed
        {
            add { m_RunResumed = (EventHandler)Delegate.Combine(m_RunResumed, value); }
            remove { m_RunResumed = (EventHandler)Delegate.Remove(m_RunResumed, value); }
        }

        /// <summary>
        /// Raised by StartRun only after the helper has answered the run command with "&lt;- OK".
        /// </summary>
        private event EventHandler m_RunStarted;

        public event EventHandler RunStarted
        {
            add { m_RunStarted = (EventHandler)Delegate.Combine(m_RunStarted, value); }
            remove { m_RunStarted = (EventHandler)Delegate.Remove(m_RunStarted, value); }
        }

        /// <summary>
        /// Invoked from the output handler, on the process's output-reading thread, with status
        /// parsed from "UPDATE STATUS DATA&gt;" lines while a run is active.
        /// </summary>
        private event Action<PriviNorCfx96ExperimentStatusData> m_RunStatusChanged;

        public event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged
        {
            add { m_RunStatusChanged = (Action<PriviNorCfx96ExperimentStatusData>)Delegate.Combine(m_RunStatusChanged, value); }
            remove { m_RunStatusChanged = (Action<PriviNorCfx96ExperimentStatusData>)Delegate.Remove(m_RunStatusChanged, value); }
        }

        /// <summary>
        /// Invoked with measure data deserialized from the XML that follows "UPDATE MEASURE
        /// DATA&gt;" on a single output line, only while a run is active.
        /// </summary>
        private event Action<PriviNorCfx96MeasureData> m_MeasureDataChanged;

        public event Action<PriviNorCfx96MeasureData> MeasureDataChanged
        {
            add { m_MeasureDataChanged = (Action<PriviNorCfx96MeasureData>)Delegate.Combine(m_MeasureDataChanged, value); }
            remove { m_MeasureDataChanged = (Action<PriviNorCfx96MeasureData>)Delegate.Remove(m_MeasureDataChanged, value); }
        }

        private event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> m_NeedMessageShow;

        public event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow
        {
            add { m_NeedMessageShow = (Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult>)Delegate.Combine(m_NeedMessageShow, value); }
            remove { m_NeedMessageShow = (Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult>)Delegate.Remove(m_NeedMessageShow, value); }
        }

        /// <summary>
        /// Every log message passes through this delegate, and most calls invoke it without a null
        /// check, so a handler must be attached before any method runs. The output handlers also
        /// lock on the current delegate instance so that lines from the two streams are logged one
        /// at a time.
        /// </summary>
        private event Action<string> m_NeedLog;

        public event Action<string> NeedLog
        {
            add { m_NeedLog = (Action<string>)Delegate.Combine(m_NeedLog, value); }
            remove { m_NeedLog = (Action<string>)Delegate.Remove(m_NeedLog, value); }
        }

        /// <summary>
        /// Start calls this when the version is Unknown. It reads the file version of the manager
        /// executable in the instrument folder and shows it in a modal error box formatted from a
        /// resource string.
        /// </summary>
        public void ShowNotSupportedMessage()
        {
            m_NeedLog(" Not supported PriviNor software version. Terminated. Driver was not loaded.");
            FileVersionInfo priviNorCfxVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(_privinorPath, @"PrivinorCFXManager.exe"));

            MessageBox.Show(string.Format(Resources.NotSupportedMessage, priviNorCfxVersionInfo.FileVersion)
                , "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        /// <summary>
        /// Selects behaviour: Unknown makes Start refuse and ReadExperimentData return empty data;
        /// Unknown3 is the only value that exports run files through the helper.
        /// </summary>
        private CfxVersion _version;
        /// <summary>
        /// Instrument software folder, kept without a trailing backslash; files are copied into it
        /// and the helper is launched from it.
        /// </summary>
        private string _privinorPath;
        /// <summary>
        /// Set by Start and cleared when the helper exits or no device is found; while it is false,
        /// WriteCommand drops commands and StartRun stops waiting.
        /// </summary>
        private bool _started;
        private string _deviceSerialNumber;
        private bool _isInEmulationMode;

        /// <summary>
        /// True from StartRun's command until a completion, cancellation or error line arrives; the
        /// output handler reads run replies and data updates only while it is true.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Three states for the last run-related reply: null while waiting, true after "&lt;- OK",
        /// false after "&lt;- Error".
        /// </summary>
        private bool? _canProceedRun = null;
        /// <summary>
        /// Text taken from the last "&lt;- Error" line; StartRun returns it when the run cannot
        /// proceed.
        /// </summary>
        private string _runErrorText = "";

        /// <summary>
        /// Set when the helper prints its export-success line, or by the one-shot export path after
        /// the process exits.
        /// </summary>
        private bool _canImportResults = false;
        /// <summary>
        /// Set whenever an output line contains the "-&gt;" prompt, and cleared by WriteCommand on
        /// every send, so each command waits for a new prompt.
        /// </summary>
        private bool _canSendCommand = false;

        /// <summary>
        /// Standard input of the long-lived helper, with AutoFlush on so that each command line
        /// reaches the helper at once.
        /// </summary>
        private StreamWriter _inputStream;
        /// <summary>
        /// Runs PrepareFiles, launches the helper and waits for it to exit; _process is assigned on
        /// this thread, not on the caller's.
        /// </summary>
        private Thread _processThread;
        private Process _process;

        /// <summary>
        /// Trims exactly one trailing backslash, so "C:\App\" becomes "C:\App". Without the trim, a
        /// quoted argument such as "C:\App\" would end in an escaped quote under the usual Windows
        /// argument rules. An empty path throws IndexOutOfRangeException at the index check.
        /// </summary>
        public CfxDriverBridge(CfxVersion version, string privinorPath)
        {
            _version = version;
            _privinorPath = privinorPath;
            if (privinorPath[privinorPath.Length - 1] == '\\')
                _privinorPath = privinorPath.Remove(privinorPath.Length - 1, 1);
        }

        /// <summary>
        /// Appends a copy line only when the source exists and the destination is missing or has a
        /// different FileVersion string. Equal versions skip the copy even if the contents differ.
        /// A file with no version information on either side compares equal, so it is copied only
        /// while it is absent from the destination.
        /// </summary>
        private void AddBatchLineForFile(StringBuilder sb, string path, string destName)
        {
            if (!File.Exists(path))
                return;

            string destPath = Path.Combine(_privinorPath, destName);
            bool needUpdate = true;
            if (File.Exists(destPath))
            {
                string sourceVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
                string destVersion = FileVersionInfo.GetVersionInfo(destPath).FileVersion;
                if (sourceVersion == destVersion)
                    needUpdate = false;
            }
            if (needUpdate)
                sb.AppendLine(String.Format("copy \"{0}\" \"{1}\"", path, destPath));
        }

        /// <summary>
        /// Finds the three library assemblies through types they define and the other three files
        /// beside this assembly, collects the copy lines they need, and runs them as one elevated
        /// batch. Returns true when nothing needs copying or the batch exits with 0. Returns false
        /// on a nonzero exit code or on any exception, which is logged with the source and
        /// destination folders.
        /// </summary>
        public bool PrepareFiles()
        {
            var assemblyFolder = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);

            var asmCommonLib = Assembly.GetAssembly(typeof(CommonLib.ISimpleLogger));
            var asmDeviceDriverLib = Assembly.GetAssembly(typeof(PlateRunInfo));
            var asmCalculationLib = Assembly.GetAssembly(typeof(CalculationLib.RunInfo));

            try
            {

                StringBuilder sb = new StringBuilder();

                AddBatchLineForFile(sb, asmCommonLib.Location, "CommonLib.dll");
                AddBatchLineForFile(sb, asmDeviceDriverLib.Location, "DeviceDriverLib.dll");
                AddBatchLineForFile(sb, asmCalculationLib.Location, "CalculationLib.dll");
                AddBatchLineForFile(sb, Path.Combine(assemblyFolder, "CfxBridgeUtil3.exe"), "CfxBridgeUtil3.exe");
                AddBatchLineForFile(sb, Path.Combine(assemblyFolder, "cfxDataExchange3.dll"), "cfxDataExchange3.dll");
                AddBatchLineForFile(sb, Path.Combine(assemblyFolder, "FRTMCfxDriver.config"), "FRTMCfxDriver.config");

                // An empty builder means every file is already current, so no batch file is
                // written and no elevation prompt appears.
                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    m_NeedLog(string.Format(" Batch file generated: {0}", sb.ToString()));
                    var tempBatName = Path.Combine(Path.GetTempPath(), string.Format("FRTM_CFX_{0}.bat", Guid.NewGuid()));
                    File.WriteAllText(tempBatName, sb.ToString());
                    m_NeedLog(string.Format("Save batch file for execution: {0}, executing", tempBatName));
                    var bProc = new Process();
                    // The "runas" verb takes effect only with UseShellExecute set to true, and it
                    // may bring up an elevation prompt. If the user declines it, Process.Start
                    // throws, and the outer catch returns false.
                    ProcessStartInfo psi = new ProcessStartInfo(tempBatName) { UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden, Verb = "runas" };
                    bProc.StartInfo = psi;
                    bProc.Start();
                    bProc.WaitForExit();
                    m_NeedLog(String.Format(" Batch file execution completed, exit code {0}, exit time {1}.", bProc.ExitCode, bProc.ExitTime));
                    // Failure to delete the temporary batch file is only logged; the result still
                    // depends on the exit code.
                    try
                    {
                        File.Delete(tempBatName);
                    }
                    catch
                    {
                        m_NeedLog(" Could not delete temporary batch file.");
                    }
                    if (bProc.ExitCode != 0)
                        return false;
                }
                else
                    m_NeedLog(" No need to run batch file.");

            }
            catch (Exception ex)
            {
                m_NeedLog("CFX 96 BRIDGE : Error updating files in " + _privinorPath + " from " + assemblyFolder);
                m_NeedLog(ex.Message);
                m_NeedLog(ex.StackTrace);
                m_NeedLog(ex.Source);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Has the run file exported to XML in this assembly's folder, named after the input file
        /// plus ".xml" ("D:\runs\a.run" gives "&lt;assembly folder&gt;\a.run.xml"), then
        /// deserializes that XML. For Unknown3, a live helper is sent an export command; otherwise
        /// a one-shot helper process does the export. Returns empty data for Unknown or when
        /// deserialization fails, and throws FileNotFoundException when the export produces no
        /// file.
        /// </summary>
        public PriviNorCfx96ExperimentData ReadExperimentData(string filePath)
        {
            m_NeedLog(" CFX96  BRIDGE: Started reading experiment data from file " + filePath + ".");
            var assemblyFolder = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);

            var expPath = "";
            if (_version == CfxVersion.Unknown3)
            {

                // Console path: the long-lived helper is still running, so the export goes through
                // its standard input.
                if (_process != null && !_process.HasExited)
                {
                    m_NeedLog($" Can send command = {_canSendCommand}, is running ={_isRunning}");

                    // Waits for a prompt with no time limit before the export file is prepared.
                    while (_canSendCommand == false)
                        Thread.Sleep(100);

                    // Cleared so that only this export's success line, or the appearance of its
                    // file, lets the import go ahead.
                    _canImportResults = false;
                    expPath = Path.Combine(assemblyFolder,
                        Path.GetFileName(filePath) + ".xml");
                    // A leftover file from an earlier export is deleted, so the file appearing
                    // again marks this export.
                    if (File.Exists(expPath))
                        File.Delete(expPath);

                    // The console command is separated by '|', which a Windows path cannot hold.
                    var consoleCommand = "export|" + filePath + "|" + expPath;
                    WriteCommand(consoleCommand);

                }
                else
                {
                    // One-shot path: runs the helper with the quoted arguments export "<folder>"
                    // "<run file>" "<xml file>" and waits for it to exit.
                    var exportProcess = new Process();

                    char quote = '"';
                    StringBuilder argumentsSb = new StringBuilder();

                    argumentsSb.Append("export ");
                    argumentsSb.Append(quote);
                    argumentsSb.Append(_privinorPath);
                    argumentsSb.Append(quote);
                    argumentsSb.Append(" ");
                    argumentsSb.Append(quote);
                    argumentsSb.Append(filePath);
                    argumentsSb.Append(quote);
                    argumentsSb.Append(" ");
                    argumentsSb.Append(quote);
                    argumentsSb.Append(Path.Combine(assemblyFolder,
                        Path.GetFileName(filePath) + ".xml"));

                    argumentsSb.Append(quote);
                    m_NeedLog(" Starting CfxBridgeUtil3.exe with arguments <" + argumentsSb.ToString() + ">");
                    // Output and errors are redirected and decoded with code page 1251, so the
                    // helper's lines can be logged.
                    exportProcess.StartInfo = new ProcessStartInfo(
                        Path.Combine(_privinorPath, "CfxBridgeUtil3.exe"),
                        argumentsSb.ToString())
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.GetEncoding(1251),
                        CreateNoWindow = true
                    };

                    exportProcess.Start();

                    // Handlers are attached before BeginErrorReadLine and BeginOutputReadLine, and
                    // asynchronous reading starts only with those calls, so no line is lost.
                    exportProcess.OutputDataReceived += (s, e) =>
                    {
                        lock (m_NeedLog)
                            if (e.Data != null)
                                m_NeedLog(" CFX BRIDGE OUTPUT STREAM: " + e.Data);
                    };
                    exportProcess.ErrorDataReceived += (s, e) =>
                    {
                        lock (m_NeedLog)
                            if (e.Data != null)
                                m_NeedLog(" CFX BRIDGE OUTPUT STREAM: ERROR - " + e.Data);
                    };

                    exportProcess.BeginErrorReadLine();
                    exportProcess.BeginOutputReadLine();

                    exportProcess.WaitForExit();
                    m_NeedLog(" CfxBridgeUtil3.exe returned exit code " + exportProcess.ExitCode);
                    // The import flag is set whatever the exit code; a nonzero code then throws
                    // FileNotFoundException for the run file.
                    _canImportResults = true;
                    if (exportProcess.ExitCode != 0)
                        throw new FileNotFoundException("File not found!", filePath);
                }
            }
            // For Unknown, nothing is exported or read, and an empty data object is returned.
            if (_version == CfxVersion.Unknown)
            {
                return new PriviNorCfx96ExperimentData();
            }

            m_NeedLog(" Can import results = " + _canImportResults);
            // Spins without sleeping until the export file appears, the console handler sets the
            // flag, or the helper prompts again after answering the export with an error; the
            // 100 ms sleep after the file appears gives the writer a moment before opening.
            while (!_canImportResults && !_canSendCommand)
            {
                if (File.Exists(expPath))
                {
                    Thread.Sleep(100);
                    m_NeedLog(String.Format(" File exists <{0}>", expPath));
                    // Both flags are set once the file exists, so the helper counts as free for
                    // the next command and the import goes ahead.
                    _canSendCommand = true;
                    _canImportResults = true;
                    break;
                }
            }

            FileStream fileStream = null;
            bool isLocked = true;
            // Retries every 100 ms until the file can be opened, while the helper still holds it;
            // a file that the export never wrote is reported as the one-shot path reports it.
            while (isLocked)
            {
                try
                {
                    fileStream = new FileStream(
                        Path.Combine(assemblyFolder, Path.GetFileName(filePath) + ".xml"),
                        FileMode.Open);

                    Thread.Sleep(1000);
                    isLocked = false;
                }
                catch
                {
                    // The open failed. A missing file ends the call with FileNotFoundException; an
                    // existing one is treated as still locked and retried.
                    if (!File.Exists(Path.Combine(assemblyFolder, Path.GetFileName(filePath) + ".xml")))
                        throw new FileNotFoundException("File not found!", filePath);
                    m_NeedLog(String.Format(" File {0} is locked. Waiting.",
                        Path.Combine(assemblyFolder, Path.GetFileName(filePath) + ".xml")));
                    Thread.Sleep(100);
                }

            }
            // On a deserialization failure the error is logged and empty data is returned instead
            // of null; the finally block still closes the stream.
            PriviNorCfx96ExperimentData retData = null;
            try
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(PriviNorCfx96ExperimentData));
                    retData = (PriviNorCfx96ExperimentData)serializer.Deserialize(fileStream);
                }
                catch (Exception ex)
                {
                    m_NeedLog("CFX96 BRIDGE: error deserializing data.");
                    m_NeedLog(ex.Message);
                    m_NeedLog(ex.StackTrace);
                    m_NeedLog(ex.Source);
                    return new PriviNorCfx96ExperimentData();
                }
            }
            finally
            {
                // Only expPath is deleted, and it is set only on the console path, so the XML
                // written by the one-shot path stays in the assembly folder.
                fileStream.Close();
                try
                {
                    if (!String.IsNullOrEmpty(expPath))
                    {
                        File.Delete(expPath);
                    }
                }
                catch
                {
                    m_NeedLog("CFX96  BRIDGE: error deleting data file. Skipped. ");
                }
                               
            }
            return retData;
        }


        /// <summary>
        /// Waits for the "-&gt;" prompt before writing, then clears the flag so the next command
        /// waits for a fresh prompt. If the helper has exited, the wait stops and the
        /// command is written anyway. When Start has not run, or the helper has ended since, the
        /// command is dropped without notice.
        /// </summary>
        void WriteCommand(string command)
        {
            if (_started)
            {
                while (!_canSendCommand)
                {
                    if (_process.HasExited)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
                _canSendCommand = false;
                _inputStream.WriteLine(command);
                m_NeedLog(" Sent command for CFX BRIDGE CONSOLE HUB: " + command);
            }
        }

        /// <summary>
        /// Returns false only for an unknown version or when the helper exits before it is ready.
        /// Emulation mode installs files and never starts the helper.
        /// </summary>
        public bool Start(bool isInEmulationMode, string deviceSerialNumber)
        {
            // Mode and serial number are stored before the version check, so every call records
            // them, even one that returns false.
            _isInEmulationMode = isInEmulationMode;
            _deviceSerialNumber = deviceSerialNumber;         

            // The version checks run only while not started, so a second call after a successful
            // Start skips them.
            if (!_started)
            {
                if(_version == CfxVersion.Unknown3)
                    m_NeedLog(" CFX96 driver bridge started. Bridge driver version is " + "3");
                if (_version == CfxVersion.Unknown)
                {
                    m_NeedLog(" CFX96 driver bridge started. Bridge driver version is " + "1");
                    ShowNotSupportedMessage();                
                    return false; // Do not start when incorrect software           
                }  
            }

            _started = true;
            if (_isInEmulationMode)
            {
                m_NeedLog(" CFX96 BRIDGE: Started for EMULATION mode.");
                
                // Emulation returns the PrepareFiles result directly. IsDeviceConnected is not
                // updated on this path, and _started stays true even when the copy fails.
                return PrepareFiles();
            }

            if (!_isInEmulationMode)
            {
                // Local flag shared by the thread lambda and the output handler. It is set by the
                // first line containing "<-" while no run is active, or when the helper exits.
                // Start polls it every 100 ms.
                bool finishInit = false;
                _processThread = new Thread(() =>
                 {
                     // The files are prepared on the background thread just before the helper is
                     // launched; the result of PrepareFiles does not stop the launch.
                     PrepareFiles();
                     m_NeedLog(" Starting CFX BRIDGE for REAL mode.");
                     char quote = '"';
                     StringBuilder argumentsSb = new StringBuilder();
                     argumentsSb.Append("start ");
                     argumentsSb.Append(quote);
                     argumentsSb.Append(_privinorPath);
                     argumentsSb.Append(quote);
                     _process = new Process();
                     m_NeedLog(" Starting CfxBridgeUtil3.exe with arguments <" + argumentsSb.ToString() + ">");
                     _process.StartInfo = new ProcessStartInfo(
                        Path.Combine(_privinorPath, "CfxBridgeUtil3.exe"),
                        argumentsSb.ToString())
                     {
                         UseShellExecute = false,
                         RedirectStandardOutput = true,
                         RedirectStandardError = true,
                         RedirectStandardInput = true,
                         StandardOutputEncoding = Encoding.GetEncoding(1251),
                         CreateNoWindow = true
                     }; 

                     _process.Start();

                     
                     // Standard input is taken with AutoFlush on before any command is written, so
                     // WriteCommand's lines are not held in a buffer.
                     _inputStream = _process.StandardInput;
                     _inputStream.AutoFlush = true;

                     // Runs once per output line on a thread-pool thread and checks, in order: the
                     // prompt, the startup marker, export success, then run replies and data while
                     // a run is active. One line can match several checks, for example "<- OK"
                     // during a run both sets _canProceedRun and, once running ends, no longer
                     // sets finishInit.
                     _process.OutputDataReceived += (s, e) =>
                     {
                             lock (m_NeedLog)
                             {

                                 if (e.Data != null)
                                 {
                                     if (e.Data.Contains("->"))
                                     {
                                         m_NeedLog(" >> Can send command now to console.");
                                         _canSendCommand = true;
                                     }

                                     // While no run is active, any line containing "<-" ends
                                     // Start's wait, including replies to later commands such as
                                     // the export success line.
                                     if (!_isRunning)
                                             if (e.Data.Contains("<-"))
                                             finishInit = true;

                                     if (e.Data.Contains("<- EXPORTED DATA SUCCESSFULLY"))
                                     {
                                         m_NeedLog(" Can import results now.");
                                         _canImportResults = true;
                                     }

                                     if (_isRunning)
                                     {
                                         if (e.Data.Contains("<- OK"))
                                             _canProceedRun = true;

                                         if (e.Data.Contains("<- Error"))
                                         {
                                             // Keeps the text between the first and second colon,
                                             // so "<- Error: lid open" gives " lid open".
                                             _runErrorText = e.Data.Split(':')[1];
                                             _canProceedRun = false;
                                             // Clearing _isRunning lets StartRun's wait return the
                                             // error, and later lines are no longer read as run
                                             // data.
                                             _isRunning = false;
                                         }

                                         if (e.Data.Contains("RUN COMPLETED") || e.Data.Contains("RUN CANCELLED"))
                                         {
                                             _isRunning = false;
                                             // A cancelled run is reported as not completed, as
                                             // the loader reports it.
                                             m_RunFinished(e.Data.Contains("RUN COMPLETED"), "");
                                             if (m_NeedLog != null)
                                                     m_NeedLog(e.Data);
                                         }

                                         if (e.Data.Contains("UPDATE MEASURE DATA>"))
                                         {
                                             try
                                             {
                                                 var serializer = new XmlSerializer(typeof(PriviNorCfx96MeasureData));
                                                 // Only the rest of this single line is deserialized,
                                                 // so an update spread over several output lines
                                                 // would not parse.
                                                 var str = e.Data.Replace("UPDATE MEASURE DATA>", "");
                                                 using (TextReader reader = new StringReader(str))
                                                 {
                                                     try
                                                     {
                                                         // An exception thrown by a MeasureDataChanged
                                                         // handler is caught by the inner catch as well and
                                                         // logged with the deserialization message.
                                                         var measureData = (PriviNorCfx96MeasureData)serializer.Deserialize(reader);

                                                         m_MeasureDataChanged(measureData);

                                                         if (m_NeedLog != null)
                                                                 m_NeedLog($"Cycles count: {measureData.CyclesCount}, measure data obtained.");
                                                     }
                                                     catch (Exception ex)
                                                     {
                                                         lock (m_NeedLog)
                                                         {
                                                             m_NeedLog("CFX96 BRIDGE: error deserializing data.");
                                                             m_NeedLog(ex.Message);
                                                             m_NeedLog(ex.StackTrace);
                                                             m_NeedLog(ex.Source);
                                                         }

                                                     }
                                                 }

                                             }
                                             catch (Exception ex)
                                             {
                                                 Console.WriteLine(ex.Message);
                                                 Console.WriteLine(ex.StackTrace);
                                                 Console.WriteLine(ex.Source);
                                                 // Any failure outside deserialization is logged;
                                                 // the host and the run go on.
                                                 m_NeedLog("CFX96 BRIDGE: error handling measure data. " + ex.Message);
                                             }
                                         }
                                         if (e.Data.Contains("UPDATE STATUS DATA>"))
                                         {
                                             try
                                             {
                                                 var str = e.Data.Replace("UPDATE STATUS DATA>", "");
                                                 // Parsing is done by FromString; a parse failure or
                                                 // an exception from a RunStatusChanged handler is
                                                 // written to the console and logged.
                                                 m_RunStatusChanged(PriviNorCfx96ExperimentStatusData.FromString(str));

                                             }
                                             catch (Exception ex)
                                             {
                                                 Console.WriteLine(ex.Message);
                                                 Console.WriteLine(ex.StackTrace);
                                                 Console.WriteLine(ex.Source);
                                                 m_NeedLog("CFX96 BRIDGE: error handling status data. " + ex.Message);
                                             }
                                         }
                                     }
                                 }

                             }
                     };


                     _process.ErrorDataReceived += (s, e) =>
                     {
                         lock (m_NeedLog)
                             if (e.Data != null)
                                 m_NeedLog(" CFX BRIDGE OUTPUT STREAM: ERROR - " + e.Data);
                     };

                     // Reading starts only after both handlers are attached, so the first prompt
                     // or startup line is not missed.
                     _process.BeginErrorReadLine();
                     _process.BeginOutputReadLine();

                     // With a time-out the wait ends when the helper does, without waiting, as
                     // WaitForExit() does, for the end of its output, which the instrument server
                     // it started holds open.
                     _process.WaitForExit(int.MaxValue);
                     // Set again after exit, so Start's wait ends even if the helper dies before
                     // printing any "<-" line.
                     finishInit = true;
                     m_NeedLog(" CfxBridgeUtil3.exe returned exit code " + _process.ExitCode);
                     // With the helper gone, commands are dropped and no run or device is left.
                     _started = _isRunning = false;
                     IsDeviceConnected = false;
                 });

                _processThread.Start();

                while (!finishInit)
                    Thread.Sleep(100);


                // After the wait, a helper that has already exited with a nonzero code is taken to
                // mean no device: a message box is shown and Start returns false.
                if (_process.HasExited)
                    if (_process.ExitCode != 0)
                    {
                        m_NeedLog(" No CFX devices found.");
                        MessageBox.Show(MessagesRes.DeviceNotFoundText, @" PriviNor CFX", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        _started = false;
                    }
                
            }

            // Mirrors _started for callers; the helper thread also clears it when the helper
            // exits.
            IsDeviceConnected = _started;

            return _started;
        }

        public bool IsDeviceConnected { get; private set; }

        /// <summary>
        /// In real mode, sends "exit", which waits for a prompt unless the helper has gone, and
        /// then aborts the thread that waits on the helper. Does nothing beyond logging if Start
        /// has not set _started.
        /// </summary>
        public void Stop()
        {
            m_NeedLog(" Stopping CFX 96 Driver bridge.");
            if (!_started)
                return;

            if (!_isInEmulationMode)
            {
                WriteCommand("exit");
            }
            if (_processThread != null)
                _processThread.Abort();
            m_NeedLog("CFX 96 bridge stopped.");
        }

        /// <summary>
        /// Serializes runInfo with BinaryFormatter to PlateRunInfo.dat in the instrument folder and
        /// sends "run|&lt;dat path&gt;|&lt;protocol&gt;|&lt;plate setup&gt;|&lt;results&gt;".
        /// Returns null when the helper answers "&lt;- OK", and the error text otherwise.
        /// </summary>
        public string StartRun(PlateRunInfo runInfo, string protocolPath, string plateSetupPath, string pathToResults)
        {
            m_NeedLog(" CFX 96 Bridge starting run..");
            var plateSetupInnerPath = Path.Combine(_privinorPath, "PlateRunInfo.dat");

            BinaryFormatter formatter = new BinaryFormatter();

            using (FileStream fileStream = new FileStream(plateSetupInnerPath, System.IO.FileMode.OpenOrCreate))
            {
                formatter.Serialize(fileStream, runInfo);
            }

            string runCommand = "run|" + plateSetupInnerPath + "|" + protocolPath + "|" + plateSetupPath +
                "|" + pathToResults;

            m_NeedLog(" Sent run command:" + runCommand);

            // Set before sending so the output handler already treats the "<- OK" or "<- Error"
            // reply as a run reply, and the wait below ends only on this run's reply.
            _canProceedRun = null;
            _isRunning = true;
            WriteCommand(runCommand);

            // Blocks until the helper answers the run command or has exited, with no timeout.
            while (_canProceedRun == null && _started)
            {
                Thread.Sleep(100);
            }

            // If the wait ended because the helper exited, the reply is still null and the last
            // error text is returned, which is empty if no error has arrived yet. The reply is
            // reset to null for the next command.
            if (_canProceedRun != true)
            {
                _canProceedRun = null;
                return _runErrorText;
            }

            m_RunStarted(this, EventArgs.Empty);
            return null;
        }

        /// <summary>
        /// Returns null, the no-error value used by the other run methods, and sends nothing to the
        /// helper.
        /// </summary>
        public string NextCycle()
        {
            return null;
        }

        public string NextStep()
        {
            return null;
        }

        /// <summary>
        /// Does nothing while no run is active. Otherwise it clears the reply state, sends
        /// "pauserun" and raises RunPaused at once, without waiting for the helper's answer. A null
        /// return means no error.
        /// </summary>
        public string PauseRun()
        {
            if (!_isRunning)
                return null;

            _canProceedRun = null;
            m_NeedLog(" Trying to stop run.");
            WriteCommand("pauserun");               

            m_RunPaused(this, EventArgs.Empty);
            return null;
        }

        /// <summary>
        /// Works like PauseRun with "resumerun" and RunResumed; the reply is not awaited, and a
        /// null return means no error.
        /// </summary>
        public string ResumeRun()
        {
            if (!_isRunning)
                return null;

            _canProceedRun = null;
            m_NeedLog(" Trying to stop run.");
            WriteCommand("resumerun");            

            m_RunResumed(this, EventArgs.Empty);
            return null;
        }

        /// <summary>
        /// Reports a completed run at once without contacting the helper; this is the only caller
        /// that checks RunFinished for null before invoking it.
        /// </summary>
        public void StartVirtualRun()
        {
            m_NeedLog(" CFX 96 started virtual run");
            if (m_RunFinished != null)
                m_RunFinished(true, "");
        }

        /// <summary>
        /// Sends "stoprun" only while a run is active and returns at once. The end of the run
        /// reaches RunFinished later, through the helper's "RUN CANCELLED" or "RUN COMPLETED" line.
        /// </summary>
        public string StopRun()
        {
            if (!_isRunning)
                return null;
            _canProceedRun = null;
            m_NeedLog(" Trying to stop run.");
            WriteCommand("stoprun");            
            return null;
        }

        /// <summary>
        /// Serializes the positions list to a new temporary file and runs a separate helper process
        /// with four quoted arguments: "UPDATEDATAFILE", the folder, the data file and the
        /// temporary file. It waits for that process to exit. Logging goes through
        /// ApplicationLogger, so this method does not need NeedLog subscribers.
        /// </summary>
        public void UpdateDataFileForOpen(string filePath, List<DTMPosition> usingPositions)
        {
            string outPath = Path.GetTempFileName();

            CommonLib.ApplicationLogger.Log(string.Format(" Trying to save positions to {0} to update source file.", outPath));
            XmlSerializer serializer;

            try
            {
                using (FileStream fileStream = new FileStream(outPath, FileMode.Create))
                {
                    serializer = new XmlSerializer(typeof(List<DTMPosition>));
                    serializer.Serialize(fileStream, usingPositions);

                    fileStream.Close();
                    CommonLib.ApplicationLogger.Log(string.Format(" Succesfully saved positions to {0}", filePath));
                }
            }
            catch (Exception ex)
            {
                // A serialization failure is only logged. The helper is still launched with the
                // temporary file, which Path.GetTempFileName created empty.
                ApplicationLogger.Log(string.Format(" Error saving to file", outPath));
                ApplicationLogger.Log(ex.ToString());
            }


            string exeToStart = Path.Combine(_privinorPath, "CfxBridgeUtil3.exe");
            // Without the helper executable in the instrument folder, the call logs and returns
            // without updating the data file.
            if (!File.Exists(exeToStart))
            {
                ApplicationLogger.Log(string.Format(" File not found {0}", exeToStart));
                return;
            }


            var updateProcess = new Process();
            updateProcess.StartInfo = new ProcessStartInfo()
            { 
                FileName = exeToStart,
                Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", "UPDATEDATAFILE", _privinorPath, filePath, outPath),
                UseShellExecute = false,
                CreateNoWindow = true
                
            };

            updateProcess.Start();
            CommonLib.ApplicationLogger.Log(string.Format(" Started process {0} with arguments {1}", updateProcess.StartInfo.FileName, updateProcess.StartInfo.Arguments));
            updateProcess.WaitForExit();
        }
    }
}
