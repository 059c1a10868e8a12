using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalculationLib;
using Cfx96;
using Cfx96.CalculationSettings;
using CommonLib;
using DeviceDriverLib;
using RotorGene6000;
using RotorGeneBase.CalculationSettings;

namespace Examples
{
    /// <summary>
    /// The device models (CFX96, Rotor-Gene 6000) as the main program drives them: devices TEMPLATE.
    /// A .ret template runs on the Rotor-Gene 6000, any other (a zip of protocol and plate setup) on the
    /// CFX96; the run's results go to run.rex / run.pcrd and the methodic's data folder "data" in the
    /// current folder. The models are WPF-bound: this runs on Windows only.
    /// </summary>
    internal static class DeviceModelHost
    {
        public static void Run(string[] args)
        {
            string template = Path.GetFullPath(args[1]);
            if (Path.GetExtension(template).ToLowerInvariant() == ".ret")
            {
                var rotorGene = new RotorGene_6000();
                Host(rotorGene, (info, results) => rotorGene.StartRun(info, 0, rotorGene.Units[0].Capacity, template, results),
                    Path.GetFullPath("run.rex"), "Green", new RotorGeneCalculationSettings());
            }
            else
            {
                var cfx = new PriviNorCfx96Lower { IsInEmulationMode = false };
                Host(cfx, (info, results) => cfx.StartRun(info, 0, cfx.Units[0].Capacity, template, results),
                    Path.GetFullPath("run.pcrd"), "FAM", new PriviNorCfx96CalculationSettings());
            }
        }

        static void Host(DeviceModel model, Func<RunInfo, string, bool> startRun, string results, string channel, CalculationSettings settings)
        {
            model.Initialize(ApplicationLogger.Logger);
            try
            {
                if (!model.IsInitialized)
                {
                    Console.WriteLine("{0}: not initialised", model.Name);
                    return;
                }
                RunInfo info = model.CreateRunInfo(0);
                info.RunId = 1;
                for (int position = 1; position <= 4; position++)
                    info.Points.Add(new PointInfo
                    {
                        Position = position,
                        PositionName = position.ToString(),
                        Name = position < 4 ? "S" + position : "NTC",
                        PointType = position < 4 ? E_PointType.Sample : E_PointType.Ntc,
                        Color = "#FF00A000"
                    });

                // The Rotor-Gene returns when the run is over; the CFX96 when it has started, and its
                // data file is there when it is over.
                if (!startRun(info, results))
                {
                    Console.WriteLine("{0}: the run did not start", model.Name);
                    return;
                }
                while (!File.Exists(results))
                    Thread.Sleep(1000);

                string data = Directory.CreateDirectory("data").FullName;
                model.CreateSourceData(data, results);
                model.FillSrcRunResults(data, info);

                // The methodic's settings of a channel are the XML text of the model's calculation settings.
                settings.ThreasholdNtc = 1;
                settings.IsCalculateThreasholdNtc = true;
                settings.ProcessingParams.CuttedPointsMaxCount = 3;
                var methodic = new MethodicProcessingSettings
                {
                    Id = 1,
                    SrcDataFolderPath = data,
                    Positions = info.Points.Select(o => o.Position).ToList(),
                    ChannelProcessingSettings = new[] { new MethodicChannelProcessingSettings { ChannelName = channel, CalculationSettings = settings.ToText() } }
                };
                Dictionary<long, RunInfo> processed = model.GetProcessedRunResults(results, new[] { methodic }, false, info);

                foreach (PointInfo point in processed[methodic.Id].Points)
                    foreach (KeyValuePair<string, ChannelContext> result in point.PointResults.Channels)
                        Console.WriteLine("{0} {1} {2}: Ct {3}", point.PositionName, point.Name, result.Key, result.Value.Values[ResultNames.Ct]);
            }
            finally
            {
                model.Dispose();
            }
        }
    }
}
