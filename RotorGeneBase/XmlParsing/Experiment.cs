using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    /// <summary>
    /// A Rotor-Gene run file (.rex): the rotor, the auto-gain, the samples, the raw channels with
    /// their readings and the analyses. The parts of the file not modelled here (the profile, the
    /// channel types, the times, the traces...) are kept as read and saved back in their place, so
    /// a saved file is still a whole Rotor-Gene file.
    /// </summary>
    public class Experiment
    {
        private XElement file = new XElement("Experiment");

        // Channel type ID to its channel name, e.g. "1" to "Green".
        private readonly Dictionary<string, string> channelTypes = new Dictionary<string, string>();

        public Experiment()
        {
            Analyses = new List<Quantitate>();
            RawChannels = new List<RawChannel>();
        }

        public int? Rotor { get; set; }

        public AutoGain AutoGain { get; set; }

        public SamplesDescription Samples { get; set; }

        public List<Quantitate> Analyses { get; private set; }

        public List<RawChannel> RawChannels { get; private set; }

        public static Experiment LoadFrom(string path)
        {
            var experiment = new Experiment();
            experiment.ReadXml(XDocument.Load(path).Root);
            return experiment;
        }

        public void Save(string path)
        {
            var experiment = new XElement("Experiment");
            WriteXml(experiment);
            new XDocument(experiment).Save(path);
        }

        public string GetChannelNameByChannelTypeRef(string channelTypeRef)
        {
            string channelName;
            return channelTypeRef != null && channelTypes.TryGetValue(channelTypeRef, out channelName) ? channelName : null;
        }

        /// <summary>
        /// The channel of the raw channel of that name, e.g. "Green" for "Cycling A.Green"; null if
        /// there is none.
        /// </summary>
        public string GetChannelNameByRawChannelRef(string rawChannelRef)
        {
            var rawChannel = RawChannels.FirstOrDefault(o => o.Name == rawChannelRef);
            return rawChannel == null ? null : GetChannelNameByChannelTypeRef(rawChannel.ChannelTypeRef);
        }

        /// <summary>
        /// The name of the first raw channel of the channel, e.g. "Cycling A.Green" for "Green"; null
        /// if there is none.
        /// </summary>
        public string GetRawChannelRefByName(string channelName)
        {
            var rawChannel = RawChannels.FirstOrDefault(o => GetChannelNameByChannelTypeRef(o.ChannelTypeRef) == channelName);
            return rawChannel == null ? null : rawChannel.Name;
        }

        public void ReadXml(XContainer experiment)
        {
            if (experiment == null)
            {
                return;
            }
            file = new XElement("Experiment", experiment.Elements());
            Rotor = experiment.GetElementIntValue("Rotor");
            // AutoGain and Samples stay null when the file has none.
            var autoGainElement = experiment.GetElementByName("AutoGain");
            if (autoGainElement != null)
            {
                AutoGain = new AutoGain();
                AutoGain.ReadXml(autoGainElement);
            }
            var samplesElement = experiment.GetElementByName("Samples");
            if (samplesElement != null)
            {
                Samples = new SamplesDescription();
                Samples.ReadXml(samplesElement);
            }
            foreach (var rawChannelElement in experiment.GetElementsByName("RawChannels").Elements("RawChannel"))
            {
                var rawChannel = new RawChannel();
                rawChannel.ReadXml(rawChannelElement);
                RawChannels.Add(rawChannel);
            }
            foreach (var quantitateElement in experiment.GetElementsByName("Analyses").Elements("Quantitate"))
            {
                var quantitate = new Quantitate();
                quantitate.ReadXml(quantitateElement);
                Analyses.Add(quantitate);
            }
            foreach (var channelTypeElement in experiment.GetElementsByName("ChannelTypes").Elements("ChannelType"))
            {
                channelTypes[channelTypeElement.GetElementStringValue("ID")] = channelTypeElement.GetElementStringValue("Name");
            }
        }

        public void WriteXml(XContainer experiment)
        {
            if (experiment == null)
            {
                return;
            }

            var written = new XElement(file);
            written.SetElementValue("Rotor", Rotor);
            if (AutoGain != null)
            {
                var autoGainElement = new XElement("AutoGain");
                AutoGain.WriteXml(autoGainElement);
                Put(written, autoGainElement);
            }
            if (Samples != null)
            {
                var samplesElement = new XElement("Samples");
                Samples.WriteXml(samplesElement);
                Put(written, samplesElement);
            }
            var rawChannelsElement = new XElement("RawChannels");
            foreach (var rawChannel in RawChannels)
            {
                var rawChannelElement = new XElement("RawChannel");
                rawChannelsElement.Add(rawChannelElement);
                rawChannel.WriteXml(rawChannelElement);
            }
            Put(written, rawChannelsElement);
            // Analyses of other kinds than Quantitate are kept as read, in the order read.
            var analysesElement = new XElement("Analyses");
            foreach (var quantitate in Analyses)
            {
                var quantitateElement = new XElement("Quantitate");
                analysesElement.Add(quantitateElement);
                quantitate.WriteXml(quantitateElement);
            }
            analysesElement.KeepUnmodelled(written.GetElementsByName("Analyses").Elements());
            Put(written, analysesElement);
            experiment.Add(written.Elements());
        }

        /// <summary>
        /// Puts the element in the place of the one of its name that was read, else at the end; an
        /// empty list that the file did not have is left out.
        /// </summary>
        private static void Put(XElement experiment, XElement element)
        {
            var read = experiment.GetElementByName(element.Name.LocalName);
            if (read != null)
            {
                read.ReplaceWith(element);
            }
            else if (element.HasElements)
            {
                experiment.Add(element);
            }
        }
    }

    /// <summary>
    /// A run template (.ret): an experiment without readings that the program starts a run from.
    /// </summary>
    public class ExperimentTemplate : Experiment
    {
        public new static ExperimentTemplate LoadFrom(string path)
        {
            var template = new ExperimentTemplate();
            template.ReadXml(XDocument.Load(path).Root);
            return template;
        }
    }
}
