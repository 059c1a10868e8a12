using System.Linq;
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    /// <summary>
    /// A quantitation analysis of one raw channel, with its threshold. Its other settings (e.g. the
    /// normalisation) are kept as read, in their places.
    /// </summary>
    public class Quantitate
    {
        private XElement[] read = new XElement[0];

        public Quantitate() {}

        public long? ID { get; set; }

        /// <summary>
        /// The name of the raw channel analysed, e.g. "Cycling A.Green".
        /// </summary>
        public string RawChannelRef { get; set; }

        public double? Threshold { get; set; }

        public void ReadXml(XContainer quantitate)
        {
            if (quantitate == null)
            {
                return;
            }
            ID = quantitate.GetElementLongValue("ID");
            RawChannelRef = quantitate.GetElementStringValue("RawChannelRef");
            Threshold = quantitate.GetElementDoubleValue("Threshold");
            read = quantitate.Elements().ToArray();
        }

        public void WriteXml(XContainer quantitate)
        {
            if (quantitate == null)
            {
                return;
            }

            quantitate.Add(new XElement("ID", ID));
            quantitate.Add(new XElement("RawChannelRef", RawChannelRef));
            quantitate.Add(new XElement("Threshold", Threshold));
            quantitate.KeepUnmodelled(read);
        }
    }
}
