/*
 * A command-line bridge: on startup App opens a size-capped log beside the executable, logs the
 * arguments, and acts on the second argument. EXPORT with four arguments loads an experiment,
 * gives every well every detector assay and writes raw-data results to a text file. IMPORT with
 * five arguments loads an experiment, clears wells and samples, assigns samples from a well/sample
 * list and saves to a new path. RUN with six arguments shows a modal run window. The shared logger
 * lives in the static App.Logger, which OnStartup creates before any other call.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace LG9600Connector
{
    /// <summary>
    /// Appends timestamped lines to one log file, each tagged with the machine's available RAM in
    /// megabytes.
    /// </summary>
    public class LGLogger
    {
        private String _logPath;

        /// <summary>
        /// When false, Log still reads the RAM counter but writes nothing; the constructor's header
        /// is written regardless of this flag.
        /// </summary>
        public Boolean LoggingEnabled = true;

        public LGLogger(String logPath)
        {
            _logPath = logPath;
            FileInfo fi = new FileInfo(logPath);

            Boolean deleted = false;

            // Integer division truncates to whole megabytes, so a file of exactly 1500 MB
            // (1,572,864,000 bytes) is kept and deletion starts at 1501 MB. The flag is needed
            // because fi keeps its earlier Exists value after File.Delete.
            if(fi.Exists && ((fi.Length / 1024)/1024 > 1500)) { File.Delete(logPath); deleted = true;  }
            // WriteAllLines creates the file with a header, both for a new log and for one just
            // deleted.
            if(!fi.Exists || deleted) File.WriteAllLines(_logPath, new List<String>() { $" Log created at {DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()}", " ---------------------------------------" });
            Log($" -------- LG9600 Connector opened at {DateTime.Now.ToString()} --------");
            if (deleted) Log(" Previous log deleted (>1500 MB).");
        }

        public void Log(String info)
        {
            // Serialises writers so lines from different threads don't interleave. The lock is
            // reentrant, which the overload below relies on when it calls this method while
            // holding the lock.
            lock (this)
            {
                // The counter is read before the LoggingEnabled check, so every call pays for it
                // even when logging is off.
                PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                float availableMb = ramCounter.NextValue();
                ramCounter.Dispose();
                if (LoggingEnabled)
                {
                    // Opens in append mode on each call, so the file is not held open between
                    // entries.
                    using (StreamWriter w = new StreamWriter(_logPath, true))
                    {
                        w.WriteLine($" {DateTime.Now.ToString()} [Total {availableMb.ToString()} MB of RAM available]: {info}");
                        w.Close();
                    }
                }
            }

           
        }

        public void Log(String description, IEnumerable<String> info)
        {
            // Holding the lock across the header and the item lines keeps the whole group together
            // in the file.
            lock (this)
            {
                Log(description);
                if (LoggingEnabled)
                {
                    using (StreamWriter w = new StreamWriter(_logPath, true))
                    {
                        foreach (String item in info) w.WriteLine($"   {item}");
                        w.Close();
                    }
                }
            }

            
        }
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Null until OnStartup runs.
        /// </summary>
        public static LGLogger Logger;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Logger = new LGLogger(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LG9600Connector.log"));
            // Element 0 is the executable path, so "EXPORT src dst" gives a count of 4.
            String[] args = Environment.GetCommandLineArgs();
            Logger.Log(" Command line arguments: ", args);
            #region if args.count <= 2
            // Two or fewer elements means at most one user argument: an information box is shown
            // and the process exits with code 0.
            if (args.Count() <= 2)
            {
                MessageBox.Show("Драйвер Bioer Line-Gene 9600 используется программой FRT Manager версии 2.1 и выше! Нажмите ОК для завершения работы.", "Line-Gene 9600", MessageBoxButton.OK, MessageBoxImage.Information);
                Logger.Log(" Args count <=2, showed alert and completed.");
                Environment.Exit(0);
            }
            #endregion
            if (args.Any())
            {
                #region if args[1] = "EXPORT"
                // ToUpper makes the verb case-insensitive. With the wrong argument count the
                // branch is skipped and control falls through to the later checks.
                if (args[1].ToUpper() == "EXPORT" && args.Count() == 4)
                {
                    try
                    {
                        string sourceFileName = args[2];
                        string destFileName = args[3];
                        Logger.Log($" Total args count is 4, Args[1] is EXPORT, started export from {sourceFileName} to {destFileName}.");
                        IModelFile<Experiment> experimentModel = ExperimentFileHelper.GetFile(sourceFileName);
                        Experiment exper = experimentModel.Load();
                        Logger.Log(" Loaded experiment file to memory.");

                        #region Make sure that all wells contain all tasks (copy-pasted from BIOER run code =:/)
                        // Adds every assay of every detector to every well before exporting.
                        foreach (var well in exper.Plate.Wells)
                            foreach (var detector in exper.Detectors)
                                foreach (var assay in detector.Assays)
                                    well.Tasks.AddAssayTask(assay);
                        #endregion

                        Logger.Log(" Processed Wells.");


                        // A single selection, Results labelled "Raw Data", goes to the exporter
                        // along with the destination path.
                        var selected = new List<ExperExportSelectItem>();
                        var selectedItem = new ExperExportSelectItem(ExperExportItems.Results, "Raw Data", true);
                        selectedItem.FileName = destFileName;
                        var exporter = new ExperExportToTextService(false);
                        selected.Add(selectedItem);
                        exporter.Export(exper, selected, destFileName);
                        Logger.Log($" File exported to {destFileName}.");

                    }
                    catch (Exception ex)
                    {
                        // Logs the message, stack trace and source, then exits with code 1.
                        Logger.Log($" ERROR EXPORTING TO FILE! Details: {ex.Message}");
                        Logger.Log($"{ex.StackTrace}");
                        Logger.Log($"{ex.Source}");
                        Environment.Exit(1);
                    }
                    finally
                    {
                        // The process exits whether the export succeeds or fails, so none of the
                        // later branches run. A failure exits with 1 in the catch above, where
                        // this finally does not run.
                        Environment.Exit(0);
                    }
                }
                #endregion
                #region if args[1] = "IMPORT"
                // args[2] is the experiment to load, args[3] the well/sample list and args[4] the
                // output path.
                if (args[1].ToUpper() == "IMPORT" && args.Count() == 5)
                {
                    string sourceFileName = args[2];
                    IModelFile<Experiment> experimentModel = ExperimentFileHelper.GetFile(sourceFileName);
                    Logger.Log($" Total arguments count is 5, Args[1] is IMPORT, started import from{sourceFileName}.");

                    Experiment exper = experimentModel.Load();
                    Logger.Log("Loaded experiment file.");
                    #region Clear Data
                    // Because all tasks are cleared first, any well not named in the list ends up
                    // with no tasks.
                    foreach (var well in exper.Plate.Wells)
                        well.Tasks.Clear();
                    exper.Samples.Clear();
                    Logger.Log(" Cleared data from cells and samples.");
                    #endregion

                    var data = File.ReadAllLines(args[3]);
                    Logger.Log($" Parsed data from FRT Manager using file {args[3]}.");

                    foreach (var line in data)
                    {
                        // Each line is "well sampleId" separated by a space, and the well number
                        // is 1-based. For example, "1 S1" puts sample S1 into the first well.
                        // A blank line or one without a sample id is skipped.
                        var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length < 2) continue;
                        #region Add Sample Id
                        // A sample is created only for a new id, so the same id listed for several
                        // wells shares one Sample.
                        if (exper.Samples.All(o => o.SampleId != fields[1]))
                        {
                            var sample = new Sample(fields[1]);
                            exper.Samples.Add(sample);
                            Logger.Log($" Added sample {fields[1]} to well {fields[0]}.");
                        }
                        #endregion
                        #region Add Assay Task
                        foreach (var detector in exper.Detectors)
                            foreach (var assay in detector.Assays)
                            {
                                // The 1-based well number becomes a 0-based index: "3 S7" gives
                                // ElementAt(2). SampleId is set inside the assay loop, so if the
                                // experiment has no detectors or assays the well's SampleId stays
                                // unset.
                                exper.Plate.Wells.ElementAt(Convert.ToInt32(fields[0]) - 1)
                                     .Tasks.AddAssayTask(assay);
                                exper.Plate.Wells.ElementAt(Convert.ToInt32(fields[0]) - 1)
                                    .SampleId = fields[1];
                                Logger.Log($" Added assay tasks for well {Convert.ToInt32(fields[0])} for sample {fields[1]}.");

                            }

                        #endregion
                    }
                    // The output file model is obtained the same way as the source model, then
                    // saved with the edited experiment.
                    experimentModel = ExperimentFileHelper.GetFile(args[4]);
                    experimentModel.Save(exper);
                    Logger.Log($" Exported experiment to {args[4]}");
                }
                #endregion
                #region if args[1] = "RUN"
                // The whole argument array goes to the view model.
                if (args[1].ToUpper() == "RUN" && args.Count() == 6)
                {
                    Logger.Log(" Total arguments count is 6, Args[1] is RUN, started run.");
                    viewRunWindow v = new viewRunWindow();
                    vmRunWindow vm = new vmRunWindow(args);
                    v.DataContext = vm;
                    v.ShowInTaskbar = false;
                    // ShowDialog blocks until the window closes, and then the process exits with
                    // code 0.
                    v.ShowDialog();
                    Environment.Exit(0);
                }
                #endregion
            }
            // Reached after IMPORT completes, or when no verb and argument count match.
            Logger.Log(" Done.");
            Environment.Exit(0);
        }
    }
}
