/*
 * Maps one raw channel of a run: its name, x-axis start and step, MinXPoints, axis labels, an
 * external source, user and hidden flags, a channel type reference and a list of Reading elements
 * that carry the sample values. ReadXml fills the properties through named lookups, builds one
 * Reading per Reading child, and then stores every child element. WriteXml writes the modelled
 * children and then hands that stored array to KeepUnmodelled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Utilities;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    /// <summary>
    /// Maps one raw channel element of the run file; WriteXml emits the same child names in the
    /// same order that ReadXml looks them up, and keeps the other children as read, in their places.
    /// </summary>
    public class RawChannel
    {
        /// <summary>
        /// Holds every child element from the last ReadXml. It is empty before any read, so
        /// WriteXml also works on a channel built in code.
        /// </summary>
        private XElement[] read = new XElement[0];

        public RawChannel()
        {
            Readings = new List<Reading>();
        }

        public string Name { get; set; }

        public int? StartX { get; set; }

        public int? StepX { get; set; }

        // ReSharper disable once InconsistentNaming
        public int? MinXPoints { get; set; }

        public string XAxisLabel { get; set; }

        public string YAxisLabel { get; set; }

        public string ExternalSource { get; set; }

        public List<Reading> Readings { get; private set; }

        public bool? UserChannel { get; set; }

        public bool? Hidden { get; set; }

        public string ChannelTypeRef { get; set; }

        /// <summary>
        /// A null container leaves the channel unchanged. Readings are appended to the current
        /// list, so reading twice into one instance doubles them.
        /// </summary>
        public void ReadXml(XContainer rawChannel)
        {
            if (rawChannel == null)
            {
                return;
            }

            Name = rawChannel.GetElementStringValue("Name");
            StartX = rawChannel.GetElementIntValue("StartX");
            StepX = rawChannel.GetElementIntValue("StepX");
            MinXPoints = rawChannel.GetElementIntValue("MinXPoints");
            XAxisLabel = rawChannel.GetElementStringValue("XAxisLabel");
            YAxisLabel = rawChannel.GetElementStringValue("YAxisLabel");
            ExternalSource = rawChannel.GetElementStringValue("ExternalSource");
            foreach (var readingElement in rawChannel.GetElementsByName("Reading"))
            {
                var reading = new Reading();
                reading.ReadXml(readingElement);
                Readings.Add(reading);
            }
            // Both flags use the same token pair as HoldCycle, and WriteXml uses the same
            // converter.
            UserChannel = rawChannel.GetElementBoolValue("UserChannel", Utils.TrueValue, Utils.FalseValue);
            Hidden = rawChannel.GetElementBoolValue("Hidden", Utils.TrueValue, Utils.FalseValue);
            ChannelTypeRef = rawChannel.GetElementStringValue("ChannelTypeRef");
            // The array is captured after the Reading loop, so it includes the Reading elements as
            // well as the named ones.
            read = rawChannel.Elements().ToArray();
        }

        public void WriteXml(XContainer rawChannel)
        {
            if (rawChannel == null)
            {
                return;
            }

            rawChannel.Add(new XElement("Name", Name));
            rawChannel.Add(new XElement("StartX", StartX));
            rawChannel.Add(new XElement("StepX", StepX));
            rawChannel.Add(new XElement("MinXPoints", MinXPoints));
            rawChannel.Add(new XElement("XAxisLabel", XAxisLabel));
            rawChannel.Add(new XElement("YAxisLabel", YAxisLabel));
            rawChannel.Add(new XElement("ExternalSource", ExternalSource));
            // Each Reading element is attached first, and its values are then written into it as
            // text.
            foreach (var reading in Readings)
            {
                var readingElement = new XElement("Reading");
                rawChannel.Add(readingElement);
                reading.WriteXml(readingElement);
            }
            rawChannel.Add(new XElement("UserChannel", UserChannel.ConvertBoolToRotorGene3000String()));
            rawChannel.Add(new XElement("Hidden", Hidden.ConvertBoolToRotorGene3000String()));
            rawChannel.Add(new XElement("ChannelTypeRef", ChannelTypeRef));
            rawChannel.KeepUnmodelled(read);
        }
    }
}
