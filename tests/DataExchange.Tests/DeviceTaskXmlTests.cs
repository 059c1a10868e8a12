/*
 * Round-trips a DeviceTaskDescription tree through XmlSerializer. The test builds a task with a
 * device and two methodics, and gives the first a sample with a patient, a position and a result,
 * a reagent sharing that position, a run result and an additional result. It writes the task to
 * XML, reads it back and writes it again; equal strings show that reading loses nothing that was
 * written. The field asserts then check values deep in the tree, that a set IdDeviceModel reads
 * back as 0, and that empty collections read back empty.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DeviceTaskDescriptionLib.ExportImport;
using Xunit;

namespace DataExchange.Tests
{
    public class DeviceTaskXmlTests
    {
        /// <summary>
        /// A single serializer is used for both writes and the read.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(DeviceTaskDescription));

        private static string Write(DeviceTaskDescription task)
        {
            var writer = new StringWriter();
            Serializer.Serialize(writer, task);
            return writer.ToString();
        }

        [Fact]
        public void DeviceTaskIsWrittenAndReadBackAsXml()
        {
            var task = new DeviceTaskDescription { Id = 1, Name = "Run 1", IdDeviceModel = 7, DeviceModelName = "CFX96",
                LaunchDate = new DateTime(2024, 3, 1, 10, 30, 0), Device = new DeviceDescription { Id = 2, Name = "CFX96 #1", IdModel = 7 } };
            var first = new DeviceTaskMethodicDescription { Id = 10, IdTask = 1, MethodicShortName = "HPV" };
            // The same position object is added to both the sample and the reagent, so it is
            // written under each of them.
            var position = new DeviceTaskMethodicPositionDescription { PositionNum = 1, RowIndex = 0, ColumnIndex = 3 };
            var sample = new DeviceTaskSampleDescription { Id = 100, Prefix = "S", Number = "0001",
                Patient = new PatientDescription { Info = "Doe J." }, SampleOrder = new SampleOrderDescription { SampleResult = new SampleResultDescription() } };
            sample.Positions.Add(position);
            sample.SampleOrder.SampleResult.Values.Add(new SampleResultSetDescription { TestName = "Ct", ResultValue = "23.4" });
            first.Samples.Add(sample);
            var reagent = new DeviceTaskReagentRepeatDescription { Id = 200, ReagentName = "Mix A" };
            reagent.Positions.Add(position);
            first.Reagents.Add(reagent);
            var result = new RunResultDescription { IdTask = 1, IdTaskMethodic = 10, IdReagentRepeat = 200 };
            result.Values.Add(new RunResultSetDescription { IdTest = 5, ResultValue = "positive", IdEnum = 3 });
            first.RunResults.Add(result);
            first.AdditionalResults.Add(new AdditionalResultDescription { IdDeviceTaskMethodic = 10, IdSample = 100, Value = "1.5" });
            var second = new DeviceTaskMethodicDescription { Id = 11, IdTask = 1, MethodicShortName = "HBV" };
            // The second methodic has a sample without positions and no reagents; after reading,
            // both read back as empty collections.
            second.Samples.Add(new DeviceTaskSampleDescription { Id = 101, Number = "0002" });
            task.Methodics.Add(first);
            task.Methodics.Add(second);

            var xml = Write(task);
            var read = (DeviceTaskDescription)Serializer.Deserialize(new StringReader(xml));

            // Compares the second write with the first, so only fields that the XML carries are
            // checked by this assert.
            Assert.Equal(xml, Write(read));
            // IdDeviceModel was set to 7 but reads back as 0, so the XML does not carry it.
            Assert.Equal(0, read.IdDeviceModel);
            Assert.Equal("CFX96 #1", read.Device.Name);
            Assert.Equal("23.4", read.Methodics[0].Samples[0].SampleOrder.SampleResult.Values[0].ResultValue);
            Assert.Equal(3, read.Methodics[0].RunResults[0].Values[0].IdEnum);
            Assert.Empty(read.Methodics[1].Reagents);
            Assert.Empty(read.Methodics[1].Samples[0].Positions);
        }
    }
}
