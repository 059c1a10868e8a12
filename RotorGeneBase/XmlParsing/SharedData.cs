/*
 * Maps the SharedData block of a profile: a CalibrateBefore integer and one OptoDenatCalibrator.
 * The calibrator is created in the constructor and again on each read, so it never carries values
 * over from an earlier read.
 */
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class SharedData
    {
        public SharedData()
        {
            OptoDenatCalibrator = new OptoDenatCalibrator();
        }

        public int? CalibrateBefore { get; set; }

        public OptoDenatCalibrator OptoDenatCalibrator { get; set; }

        public void ReadXml(XContainer sharedData)
        {
            if (sharedData == null)
            {
                return;
            }

            CalibrateBefore = sharedData.GetElementIntValue("CalibrateBefore");
            // The calibrator is replaced before reading so that a missing calibrator element gives
            // default values, not those of a previous read.
            OptoDenatCalibrator = new OptoDenatCalibrator();
            OptoDenatCalibrator.ReadXml(sharedData.GetElementByName("OptoDenatCalibrator"));
        }

        public void WriteXml(XContainer sharedData)
        {
            if (sharedData == null)
            {
                return;
            }

            sharedData.Add(new XElement("CalibrateBefore", CalibrateBefore));
            var calibrator = new XElement("OptoDenatCalibrator");
            sharedData.Add(calibrator);
            // OptoDenatCalibrator must be non-null here; the constructor and ReadXml always set it.
            OptoDenatCalibrator.WriteXml(calibrator);
        }
    }
}
