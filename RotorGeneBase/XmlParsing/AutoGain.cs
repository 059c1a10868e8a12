/*
 * Maps an auto-gain element to and from LINQ to XML: AutoGain holds a temperature, a mode and a
 * list of per-channel AutoGainChannel entries. Each class has a ReadXml that fills its properties
 * from named child elements and a WriteXml that appends those children to a container the caller
 * has already created. The parent creates each AutoGainChannel element, attaches it, and hands it
 * to the child's WriteXml, so each level writes only its own contents. AutoGainChannel also keeps
 * the child elements it read and passes them to KeepUnmodelled after writing its own values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class AutoGain
    {
        /// <summary>
        /// The list is created here and its setter is private, so callers can rely on it being
        /// non-null.
        /// </summary>
        public AutoGain()
        {
            AutoGainChannels = new List<AutoGainChannel>();
        }

        public int? Temperature { get; set; }

        public int? Mode { get; set; }

        public List<AutoGainChannel> AutoGainChannels { get; private set; }

        /// <summary>
        /// A null container leaves every property as it was. Channels are appended to the existing
        /// list, so reading twice into one instance yields both sets of channels.
        /// </summary>
        public void ReadXml(XContainer autoGain)
        {
            if (autoGain == null)
            {
                return;
            }
            Temperature = autoGain.GetElementIntValue("Temperature");
            Mode = autoGain.GetElementIntValue("Mode");
            foreach (var autoGainChannelElement in autoGain.GetElementsByName("AutoGainChannel"))
            {
                var autoGainChannel = new AutoGainChannel();
                autoGainChannel.ReadXml(autoGainChannelElement);
                AutoGainChannels.Add(autoGainChannel);
            }
        }

        /// <summary>
        /// A null Temperature or Mode still produces an element, with no content, because XElement
        /// ignores null content.
        /// </summary>
        public void WriteXml(XContainer autoGain)
        {
            if (autoGain == null)
            {
                return;
            }

            autoGain.Add(new XElement("Temperature", Temperature));
            autoGain.Add(new XElement("Mode", Mode));
            foreach (var autoGainChannel in AutoGainChannels)
            {
                var autoGainChannelElement = new XElement("AutoGainChannel");
                autoGain.Add(autoGainChannelElement);
                autoGainChannel.WriteXml(autoGainChannelElement);
            }
        }
    }

    /// <summary>
    /// Gain limits for one channel at a tube position, linked to a channel type by ChannelTypeRef.
    /// Its other children are kept as read, in their places.
    /// </summary>
    public class AutoGainChannel
    {
        /// <summary>
        /// Holds every child element from the last ReadXml, modelled ones included. It starts
        /// empty, so WriteXml can pass it on for a channel that was never read.
        /// </summary>
        private XElement[] read = new XElement[0];

        public AutoGainChannel() {}

        public int? TubePosition { get; set; }

        public int? MaxReading { get; set; }

        public int? MinReading { get; set; }

        public string ChannelTypeRef { get; set; }

        public int? CalibrationMode { get; set; }

        public int? MinGain { get; set; }

        public int? MaxGain { get; set; }

        public void ReadXml(XContainer autoGainChannel)
        {
            if (autoGainChannel == null)
            {
                return;
            }
            TubePosition = autoGainChannel.GetElementIntValue("TubePosition");
            MaxReading = autoGainChannel.GetElementIntValue("MaxReading");
            MinReading = autoGainChannel.GetElementIntValue("MinReading");
            ChannelTypeRef = autoGainChannel.GetElementStringValue("ChannelTypeRef");
            CalibrationMode = autoGainChannel.GetElementIntValue("CalibrationMode");
            MinGain = autoGainChannel.GetElementIntValue("MinGain");
            MaxGain = autoGainChannel.GetElementIntValue("MaxGain");
            // This is taken after the named lookups and holds all children, not just the ones that
            // have no property.
            read = autoGainChannel.Elements().ToArray();
        }

        public void WriteXml(XContainer autoGainChannel)
        {
            if (autoGainChannel == null)
            {
                return;
            }

            autoGainChannel.Add(new XElement("TubePosition", TubePosition));
            autoGainChannel.Add(new XElement("MaxReading", MaxReading));
            autoGainChannel.Add(new XElement("MinReading", MinReading));
            autoGainChannel.Add(new XElement("ChannelTypeRef", ChannelTypeRef));
            autoGainChannel.Add(new XElement("CalibrationMode", CalibrationMode));
            autoGainChannel.Add(new XElement("MinGain", MinGain));
            autoGainChannel.Add(new XElement("MaxGain", MaxGain));
            autoGainChannel.KeepUnmodelled(read);
        }
    }
}
