// Stand-in for the Line-Gene 9600 software's file and export services (not the vendor's code):
// experiments are read and written as XML, and the text export writes tab-separated rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public interface IModelFile<T>
    {
        T Load();
        void Save(T model);
    }

    public static class ExperimentFileHelper
    {
        public static IModelFile<Experiment> GetFile(string path) => new XmlExperimentFile(path);

        public static void Save(string path, Experiment experiment) => GetFile(path).Save(experiment);

        class XmlExperimentFile : IModelFile<Experiment>
        {
            static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Experiment));
            readonly string _path;

            public XmlExperimentFile(string path) { _path = path; }

            public Experiment Load()
            {
                using (var stream = File.OpenRead(_path)) return (Experiment)Serializer.Deserialize(stream);
            }

            // The run adds readings while the run window saves, so both lock the experiment.
            public void Save(Experiment experiment)
            {
                lock (experiment)
                    using (var stream = File.Create(_path)) Serializer.Serialize(stream, experiment);
            }
        }
    }

    public enum ExperExportItems { RawData, Results }

    public class ExperExportSelectItem
    {
        public ExperExportSelectItem(ExperExportItems item, string title, bool isSelected)
        {
            Item = item;
            Title = title;
            IsSelected = isSelected;
        }

        public ExperExportItems Item;
        public string Title;
        public bool IsSelected;
        public string FileName;
    }

    public class ExperExportToTextService
    {
        readonly bool _withHeader;

        public ExperExportToTextService(bool withHeader) { _withHeader = withHeader; }

        /// <summary>
        /// Writes one row per task of each well: well name, sample id, assay, task type, quantity,
        /// cycles read, channel, then for RawData the reading of each cycle and for Results the
        /// threshold cycle (Ct; empty when the curve never crosses the threshold).
        /// </summary>
        public void Export(Experiment experiment, List<ExperExportSelectItem> items, string fileName)
        {
            var lines = new List<string>();
            lock (experiment)
                foreach (var item in items.Where(i => i.IsSelected))
                {
                    if (_withHeader)
                        lines.Add("#ExportToText.Well#\t#ExportToText.Sample#\t#ExportToText.Assay#\t#ExportToText.Type#\t#ExportToText.Quantity#\t#ExportToText.Cycles#\t#ExportToText.Channel#\t"
                            + (item.Item == ExperExportItems.RawData ? "#ExportToText.Readings#" : "#ExportToText.Ct#"));
                    var wells = experiment.Plate.Wells;
                    for (int i = 0; i < wells.Count; i++)
                        foreach (var task in wells[i].Tasks)
                        {
                            string channel = experiment.ChannelOf(task.Assay);
                            var values = wells[i].Readings.FirstOrDefault(r => r.Channel == channel)?.Values ?? new List<double>();
                            var row = new List<string> { (char)('A' + i / 12) + (i % 12 + 1).ToString(), wells[i].SampleId, task.Assay, task.Type.ToString(), task.Quantity.ToString(), values.Count.ToString(), channel };
                            if (item.Item == ExperExportItems.RawData) row.AddRange(values.Select(v => v.ToString()));
                            else row.Add(Ct(values));
                            lines.Add(string.Join("\t", row));
                        }
                }
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>The cycle (1-based, interpolated) where the reading first exceeds twice the first reading.</summary>
        static string Ct(List<double> values)
        {
            for (int i = 1; i < values.Count; i++)
                if (values[i] > 2 * values[0])
                    return Math.Round(i + (2 * values[0] - values[i - 1]) / (values[i] - values[i - 1]), 2).ToString();
            return "";
        }
    }
}
