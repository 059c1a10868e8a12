// The helper program that the CFX96 bridge (Cfx96DriverBridge.CfxDriverBridge) starts in the CFX
// Manager folder. It creates the loader (cfxDataExchange3) and its monitor in an AppDomain based in
// that folder and serves the bridge through its arguments, standard input and output and files:
//   start "<folder>"   connects (to the simulated instrument when the configuration has the
//                      "simulation" setting), answers "<-" and then reads one command a line, each
//                      after a "->" prompt: run|<PlateRunInfo.dat>|<protocol>|<plate setup>|<results>
//                      export|<data file>|<xml>  pauserun  resumerun  stoprun  exit
//   export "<folder>" "<data file>" "<xml>"                    the file's experiment data as XML
//   UPDATEDATAFILE "<folder>" "<data file>" "<positions xml>"   the positions' names into the file
// The one-shot forms exit with 0 when done.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using DeviceDriverLib.RunInfos;

namespace CfxBridgeUtil3
{
    public class Program : MarshalByRefObject
    {
        readonly PriviNorCfx96DriverLoader _loader;

        Program(string folder)
        {
            var domain = AppDomain.CreateDomain("CFX Manager", null, new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            });
            string assembly = typeof(PriviNorCfx96DriverLoader).Assembly.FullName;
            _loader = (PriviNorCfx96DriverLoader)domain.CreateInstanceAndUnwrap(assembly, typeof(PriviNorCfx96DriverLoader).FullName);
            var monitor = (PriviNorCfx96DriverMonitor)domain.CreateInstanceAndUnwrap(assembly, typeof(PriviNorCfx96DriverMonitor).FullName,
                false, 0, null, new object[] { _loader }, null, null);
            monitor.RunStatusChanged += OnRunStatusChanged;
            monitor.MeasureDataChanged += OnMeasureDataChanged;
            monitor.RunFinished += OnRunFinished;
        }

        static int Main(string[] args)
        {
            // The bridge reads this output as Windows-1251.
            Console.OutputEncoding = Encoding.GetEncoding(1251);
            var program = new Program(args[1]);
            switch (args[0])
            {
                case "start":
                    return program.Serve();
                case "export":
                    program.Export(args[2], args[3]);
                    return 0;
                case "UPDATEDATAFILE":
                    List<DTMPosition> positions;
                    using (var stream = File.OpenRead(args[3]))
                        positions = (List<DTMPosition>)new XmlSerializer(typeof(List<DTMPosition>)).Deserialize(stream);
                    program._loader.UpdateDataFileForOpen(args[2], positions);
                    return 0;
            }
            return 1;
        }

        int Serve()
        {
            if (!_loader.Start(ConfigurationManager.AppSettings["simulation"] != null, null))
            {
                _loader.Stop();
                return 1;
            }
            Console.WriteLine("<- STARTED");
            while (true)
            {
                Console.WriteLine("->");
                string[] command = (Console.ReadLine() ?? "exit").Split('|');
                try
                {
                    switch (command[0])
                    {
                        case "run":
                            PlateRunInfo runInfo;
                            using (var stream = File.OpenRead(command[1]))
                                runInfo = (PlateRunInfo)new BinaryFormatter().Deserialize(stream);
                            string error = _loader.StartRun(runInfo, command[2], command[3], command[4]);
                            Console.WriteLine(error == null ? "<- OK" : "<- Error:" + error);
                            break;
                        case "export":
                            Export(command[1], command[2]);
                            Console.WriteLine("<- EXPORTED DATA SUCCESSFULLY");
                            break;
                        case "pauserun":
                            _loader.PauseRun();
                            break;
                        case "resumerun":
                            _loader.ResumeRun();
                            break;
                        case "stoprun":
                            _loader.StopRun();
                            break;
                        case "exit":
                            _loader.Stop();
                            return 0;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("<- Error:" + ex.Message);
                }
            }
        }

        void Export(string filePath, string xmlPath)
        {
            PriviNorCfx96ExperimentData data = _loader.ReadExperimentData(filePath);
            using (var stream = File.Create(xmlPath))
                new XmlSerializer(typeof(PriviNorCfx96ExperimentData)).Serialize(stream, data);
        }

        public void OnRunStatusChanged(PriviNorCfx96ExperimentStatusData status)
        {
            Console.WriteLine("UPDATE STATUS DATA>" + status);
        }

        // The bridge reads the measure data's XML from the rest of the line.
        public void OnMeasureDataChanged(PriviNorCfx96MeasureData data)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text))
                new XmlSerializer(typeof(PriviNorCfx96MeasureData)).Serialize(writer, data);
            Console.WriteLine("UPDATE MEASURE DATA>" + text);
        }

        public void OnRunFinished(bool completed, string dataFile)
        {
            Console.WriteLine(completed ? "RUN COMPLETED" : "RUN CANCELLED");
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
