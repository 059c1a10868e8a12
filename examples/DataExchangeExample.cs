/*
 * Builds one device task in memory, writes it to a file with XmlSerializer, reads it back and
 * prints fields of the copy that was read. The task holds one methodic, and the methodic holds the
 * sample, the reagent and the result. The result's IdTask, IdTaskMethodic and IdReagentRepeat
 * repeat the Ids given to the task (1), the methodic (10) and the reagent (200).
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DeviceTaskDescriptionLib.ExportImport;

namespace Examples
{
    /// <summary>
    /// Data exchange: writes a device task with its device, a methodic, a sample, a reagent
    /// and a result to an XML file, then reads it back: dataexchange [FILE].
    /// </summary>
    internal static class DataExchangeExample
    {
        public static void Run(string[] args)
        {
            // args[0] is the example name that Program chose this example by, so the file path is
            // args[1]; with none, task.xml in the current folder is used.
            var path = args.Length > 1 ? args[1] : "task.xml";
            var task = new DeviceTaskDescription { Id = 1, Name = "Run 1", DeviceModelName = "CFX96", LaunchDate = DateTime.Now };
            task.Device = new DeviceDescription { Id = 1, Name = "CFX96 #1", IdModel = 2 };
            var methodic = new DeviceTaskMethodicDescription { Id = 10, IdTask = 1, MethodicShortName = "HPV" };
            methodic.Samples.Add(new DeviceTaskSampleDescription { Id = 100, Prefix = "S", Number = "0001" });
            methodic.Reagents.Add(new DeviceTaskReagentRepeatDescription { Id = 200, ReagentName = "Mix A" });
            var result = new RunResultDescription { Id = 300, IdTask = 1, IdTaskMethodic = 10, IdReagentRepeat = 200 };
            result.Values.Add(new RunResultSetDescription { IdTest = 5, ResultValue = "23.4" });
            methodic.RunResults.Add(result);
            task.Methodics.Add(methodic);

            var serializer = new XmlSerializer(typeof(DeviceTaskDescription));
            // File.Create overwrites any existing file, and the using closes it before it is
            // opened again for reading.
            using (var file = File.Create(path))
                serializer.Serialize(file, task);
            DeviceTaskDescription read;
            using (var file = File.OpenRead(path))
                read = (DeviceTaskDescription)serializer.Deserialize(file);

            // The indexes expect the read task to hold the one methodic, result and value written.
            var m = read.Methodics[0];
            Console.WriteLine("{0}: task {1} on {2}, methodic {3}: {4} sample(s), {5} reagent(s), test {6} = {7}",
                path, read.Name, read.Device.Name, m.MethodicShortName, m.Samples.Count, m.Reagents.Count,
                m.RunResults[0].Values[0].IdTest, m.RunResults[0].Values[0].ResultValue);
        }
    }
}
