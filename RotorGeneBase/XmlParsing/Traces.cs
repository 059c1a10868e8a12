/*
 * Maps a set of up to four optional traces: Tmp2, Tmp4, TmpSample and TubeTemperature. Each is
 * held as a Reading of space-separated numbers. ReadXml creates a Reading for each element it
 * finds, and WriteXml writes an element only for the traces that are set, in a fixed order.
 */
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class Traces
    {
        public Traces() {}

        public Reading Tmp2 { get; set; }

        public Reading Tmp4 { get; set; }

        public Reading TmpSample { get; set; }

        public Reading TubeTemperature { get; set; }

        /// <summary>
        /// A trace whose element is missing keeps its current value, which is null on a new
        /// instance. A trace whose element is found gets a new Reading rather than refilling the
        /// old one.
        /// </summary>
        public void ReadXml(XContainer traces)
        {
            if (traces == null)
            {
                return;
            }
            XContainer element;
            element = traces.GetElementByName("Tmp2");
            if (element != null)
            {
                Tmp2 = new Reading();
                Tmp2.ReadXml(element);
            }
            element = traces.GetElementByName("Tmp4");
            if (element != null)
            {
                Tmp4 = new Reading();
                Tmp4.ReadXml(element);
            }
            element = traces.GetElementByName("TmpSample");
            if (element != null)
            {
                TmpSample = new Reading();
                TmpSample.ReadXml(element);
            }
            element = traces.GetElementByName("TubeTemperature");
            if (element != null)
            {
                TubeTemperature = new Reading();
                TubeTemperature.ReadXml(element);
            }
        }

        public void WriteXml(XContainer traces)
        {
            if (traces == null)
            {
                return;
            }
            // Null traces are skipped, so a trace absent from the file read stays absent when
            // written. A trace read from an element with no values is still written as an element.
            XElement element;
            if (Tmp2 != null)
            {
                element = new XElement("Tmp2");
                traces.Add(element);
                Tmp2.WriteXml(element);
            }
            if (Tmp4 != null)
            {
                element = new XElement("Tmp4");
                traces.Add(element);
                Tmp4.WriteXml(element);
            }
            if (TmpSample != null)
            {
                element = new XElement("TmpSample");
                traces.Add(element);
                TmpSample.WriteXml(element);
            }
            if (TubeTemperature != null)
            {
                element = new XElement("TubeTemperature");
                traces.Add(element);
                TubeTemperature.WriteXml(element);
            }
        }
    }
}
