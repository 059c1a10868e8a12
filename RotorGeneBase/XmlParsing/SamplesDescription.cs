using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    /// <summary>
    /// The sample type codes of the file. A tube with no sample is written as Empty and read as
    /// Undetected: both are code 0. Codes not named here are kept as read.
    /// </summary>
    public enum E_SampleType
    {
        Empty = 0,
        Undetected = Empty,
        Standard = 1,
        Sample = 2,
        Ntc = 3,
        PositiveControl = 5,
    }

    /// <summary>
    /// How the program shows the sample IDs.
    /// </summary>
    public enum E_IDFormatType
    {
        Text = 1,
    }

    /// <summary>
    /// The samples of the rotor: the ID format, then pages of samples; the program uses page 0.
    /// </summary>
    public class SamplesDescription
    {
        public SamplesDescription()
        {
            Pages = new List<PageDescription>();
        }

        public int? IDFormat { get; set; }

        public List<PageDescription> Pages { get; private set; }

        public void ReadXml(XContainer samples)
        {
            if (samples == null)
            {
                return;
            }
            IDFormat = samples.GetElementIntValue("IDFormat");
            foreach (var pageElement in samples.GetElementsByName("Page"))
            {
                var page = new PageDescription();
                page.ReadXml(pageElement);
                Pages.Add(page);
            }
        }

        public void WriteXml(XContainer samples)
        {
            if (samples == null)
            {
                return;
            }

            samples.Add(new XElement("IDFormat", IDFormat));
            foreach (var page in Pages)
            {
                var pageElement = new XElement("Page");
                samples.Add(pageElement);
                page.WriteXml(pageElement);
            }
        }
    }

    public class PageDescription
    {
        public PageDescription()
        {
            Samples = new List<Sample>();
        }

        public List<Sample> Samples { get; private set; }

        public void ReadXml(XContainer page)
        {
            if (page == null)
            {
                return;
            }
            foreach (var sampleElement in page.GetElementsByName("Sample"))
            {
                var sample = new Sample();
                sample.ReadXml(sampleElement);
                Samples.Add(sample);
            }
        }

        public void WriteXml(XContainer page)
        {
            if (page == null)
            {
                return;
            }

            foreach (var sample in Samples)
            {
                var sampleElement = new XElement("Sample");
                page.Add(sampleElement);
                sample.WriteXml(sampleElement);
            }
        }
    }

    /// <summary>
    /// One tube of the rotor. Color is a Windows colour value, red in the low byte. Its other
    /// children are kept as read, in their places.
    /// </summary>
    public class Sample
    {
        private XElement[] read = new XElement[0];

        public Sample() {}

        public int? ID { get; set; }

        public string Name { get; set; }

        public E_SampleType Type { get; set; }

        public double? GivenConc { get; set; }

        public bool? Selected { get; set; }

        public int? Color { get; set; }

        /// <summary>
        /// One-based; the k-th reading of a raw channel is tube k.
        /// </summary>
        public int TubePosition { get; set; }

        public int? LinePattern { get; set; }

        public void ReadXml(XContainer sample)
        {
            if (sample == null)
            {
                return;
            }
            ID = sample.GetElementIntValue("ID");
            Name = sample.GetElementStringValue("Name");
            Type = (E_SampleType)(sample.GetElementIntValue("Type") ?? (int)E_SampleType.Undetected);
            GivenConc = sample.GetElementDoubleValue("GivenConc");
            Selected = sample.GetElementBoolValue("Selected", Utils.TrueValue, Utils.FalseValue);
            Color = sample.GetElementIntValue("Color");
            TubePosition = sample.GetElementIntValue("TubePosition") ?? 0;
            LinePattern = sample.GetElementIntValue("LinePattern");
            read = sample.Elements().ToArray();
        }

        public void WriteXml(XContainer sample)
        {
            if (sample == null)
            {
                return;
            }

            sample.Add(new XElement("ID", ID));
            sample.Add(new XElement("Name", Name));
            sample.Add(new XElement("Type", (int)Type));
            sample.Add(new XElement("GivenConc", GivenConc));
            sample.Add(new XElement("Selected", Selected.ConvertBoolToRotorGene3000String()));
            sample.Add(new XElement("Color", Color));
            sample.Add(new XElement("TubePosition", TubePosition));
            sample.Add(new XElement("LinePattern", LinePattern));
            sample.KeepUnmodelled(read);
        }
    }
}
