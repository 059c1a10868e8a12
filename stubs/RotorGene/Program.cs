// Stand-in for the Rotor-Gene program (Rotor-Gene.exe), the vendor's program that runs the
// Rotor-Gene instrument, as RotorGene6000LowerDriver starts it. A console program: it holds the
// "RotorGene" mutex while it runs, says "Rotor-Gene ready" on its standard output and takes one
// command a line on its standard input, fields separated by tabs, until its input closes:
//   run <template> <results> <rotor index>   runs the template (.ret) on a simulated rotor, writes
//                                            the results (.rex) after each cycle and its log
//                                            ("Log Archive\<run>\rot.log" beside the program)
//   open <results>                           keeps the results open for editing until it is closed
//   export <results> <Ct file> <fluorescence file>   writes the Ct and fluorescence tables
// "Rotor-Gene.exe install" records its folder in the registry, as the program's installer does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

static class Program
{
    const int CycleTime = 100;

    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    static void Main(string[] args)
    {
        RunAsRotorGene(args);
        if (args.Length > 0 && args[0] == "install")
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rotor-Gene\Settings"))
            {
                key.SetValue("Path", Folder);
                key.SetValue("Virtual Machine", "Yes");
            }
            return;
        }
        using (new Mutex(true, "RotorGene"))
        {
            Console.WriteLine("Rotor-Gene ready");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] command = line.Split('\t');
                switch (command[0])
                {
                    case "run":
                        Run(command[1], command[2], command[3]);
                        break;
                    case "open":
                        Open(command[1]);
                        break;
                    case "export":
                        Export(command[1], command[2], command[3]);
                        break;
                }
            }
        }
    }

    // Under Mono the process is the runtime's, and the driver looks for the program's log beside
    // the process's main module. So the stand-in goes on in the same process under a copy of the
    // runtime named Rotor-Gene in its own folder.
    static void RunAsRotorGene(string[] args)
    {
        string runtime = Process.GetCurrentProcess().MainModule.FileName;
        if (Environment.OSVersion.Platform != PlatformID.Unix || Path.GetFileNameWithoutExtension(runtime) == "Rotor-Gene")
        {
            return;
        }
        string copy = Path.Combine(Folder, "Rotor-Gene");
        if (!File.Exists(copy))
        {
            string temp = copy + "." + Process.GetCurrentProcess().Id;
            File.Copy(runtime, temp);
            try
            {
                File.Move(temp, copy);
            }
            catch (IOException)
            {
                File.Delete(temp);
            }
        }
        var argv = new List<string> { copy, typeof(Program).Assembly.Location };
        argv.AddRange(args);
        argv.Add(null);
        execv(copy, argv.ToArray());
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    static void Run(string templatePath, string resultsPath, string rotorIndex)
    {
        XDocument results = XDocument.Load(templatePath);
        XElement experiment = results.Root;
        string runLog = Path.Combine(Folder, "Log Archive", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff"));
        Directory.CreateDirectory(runLog);
        runLog = Path.Combine(runLog, "rot.log");
        Log(runLog, "Run started: " + templatePath + ", rotor " + rotorIndex);

        Dictionary<string, string> channelNames = experiment.Elements("ChannelTypes").Elements("ChannelType")
            .ToDictionary(o => (string)o.Element("ID"), o => (string)o.Element("Name"));
        List<XElement> tubes = experiment.Elements("Samples").Elements("Page").Take(1).Elements("Sample")
            .OrderBy(o => (int)o.Element("TubePosition")).ToList();
        var rawChannels = new XElement("RawChannels");
        experiment.Elements("RawChannels").Remove();
        experiment.Add(rawChannels);
        experiment.SetElementValue("StartTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        experiment.SetElementValue("FinishTime", "");

        // Each cycle that acquires gives a raw channel per channel it reads: "Cycling A.Green"...
        char letter = 'A';
        foreach (XElement cycle in experiment.Elements("Profile").Elements("Cycle"))
        {
            List<string> channelTypeRefs = cycle.Elements("NormalCyclePoint").Elements("AcquireTo").Elements("ChannelTypeRef")
                .Select(o => o.Value).Distinct().ToList();
            if (channelTypeRefs.Count == 0)
            {
                continue;
            }
            int repeatCount = (int)cycle.Element("RepeatCount");
            List<XElement> channels = channelTypeRefs.Select(o => new XElement("RawChannel",
                new XElement("Name", "Cycling " + letter + "." + channelNames[o]),
                new XElement("StartX", 1), new XElement("StepX", 1), new XElement("MinXPoints", repeatCount),
                new XElement("XAxisLabel", "Cycle"), new XElement("YAxisLabel", "Fluorescence"), new XElement("ExternalSource"),
                tubes.Select(tube => new XElement("Reading", "")),
                new XElement("UserChannel", "False"), new XElement("Hidden", "False"), new XElement("ChannelTypeRef", o))).ToList();
            rawChannels.Add(channels);
            for (int cycleNumber = 1; cycleNumber <= repeatCount; cycleNumber++)
            {
                Thread.Sleep(CycleTime);
                for (int channel = 0; channel < channels.Count; channel++)
                {
                    List<XElement> readings = channels[channel].Elements("Reading").ToList();
                    for (int tube = 0; tube < tubes.Count; tube++)
                    {
                        readings[tube].Value += Fluorescence(tubes[tube], channel, cycleNumber, repeatCount).ToString("0.###", CultureInfo.InvariantCulture) + " ";
                    }
                }
                Save(results, resultsPath);
            }
            letter++;
        }

        Log(runLog, "Run stopped");
        experiment.SetElementValue("FinishTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Save(results, resultsPath);
        Log(runLog, "Finished saving");
    }

    // A tube with a sample amplifies from a cycle that its position and the channel set, between
    // 40% and 80% of the cycles; an empty tube (type 0) gives the background alone.
    static double Fluorescence(XElement sample, int channel, int cycle, int cycles)
    {
        int tube = (int)sample.Element("TubePosition");
        double background = 1 + 0.5 * channel + 0.01 * tube;
        if (((int?)sample.Element("Type") ?? 0) == 0)
        {
            return background;
        }
        double ct = cycles * (0.4 + 0.04 * ((7 * tube + 3 * channel) % 10));
        return background + 10 / (1 + Math.Exp(ct - cycle));
    }

    static void Open(string resultsPath)
    {
        using (File.Open(resultsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        {
            while (Console.ReadLine() != null)
            {
            }
        }
    }

    // Per raw channel a block "Quantitative analysis of <raw channel> (Page 1)", "Raw Data", then a
    // table by tube: the Ct at the threshold of the channel's analysis, or the readings.
    static void Export(string resultsPath, string ctPath, string fluorescencePath)
    {
        XElement experiment = XDocument.Load(resultsPath).Root;
        var ct = new StringBuilder();
        var fluorescence = new StringBuilder();
        foreach (XElement rawChannel in experiment.Elements("RawChannels").Elements("RawChannel"))
        {
            string name = (string)rawChannel.Element("Name");
            double threshold;
            bool hasThreshold = double.TryParse(experiment.Elements("Analyses").Elements("Quantitate")
                .Where(o => (string)o.Element("RawChannelRef") == name).Select(o => (string)o.Element("Threshold")).FirstOrDefault(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out threshold);
            List<double[]> readings = rawChannel.Elements("Reading").Select(o => o.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray()).ToList();
            string header = "Quantitative analysis of " + name + " (Page 1)" + Environment.NewLine + "Raw Data";
            ct.AppendLine(header).AppendLine("No.,Ct");
            fluorescence.AppendLine(header).AppendLine("No.," + string.Join(",", Enumerable.Range(1, readings.Max(o => o.Length))));
            for (int tube = 0; tube < readings.Count; tube++)
            {
                ct.AppendLine((tube + 1) + "," + (hasThreshold ? Ct(readings[tube], threshold) : ""));
                fluorescence.AppendLine((tube + 1) + "," + string.Join(",", readings[tube].Select(o => o.ToString(CultureInfo.InvariantCulture))));
            }
            ct.AppendLine();
            fluorescence.AppendLine();
        }
        Write(ctPath, ct.ToString());
        Write(fluorescencePath, fluorescence.ToString());
    }

    // The cycle, between two readings, at which the reading less the first one reaches the
    // threshold; empty if it never does.
    static string Ct(double[] reading, double threshold)
    {
        for (int i = 1; i < reading.Length; i++)
        {
            double before = reading[i - 1] - reading[0], after = reading[i] - reading[0];
            if (before < threshold && after >= threshold)
            {
                return (i + (threshold - before) / (after - before)).ToString("0.##", CultureInfo.InvariantCulture);
            }
        }
        return "";
    }

    // Written whole, then put in place, so that the driver never reads half a file.
    static void Save(XDocument results, string path)
    {
        results.Save(path + ".tmp");
        Replace(path + ".tmp", path);
    }

    static void Write(string path, string text)
    {
        File.WriteAllText(path + ".tmp", text);
        Replace(path + ".tmp", path);
    }

    static void Replace(string temp, string path)
    {
        if (File.Exists(path))
        {
            File.Replace(temp, path, null);
        }
        else
        {
            File.Move(temp, path);
        }
    }

    static void Log(string path, string text)
    {
        File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
    }
}
