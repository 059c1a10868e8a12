/*
 * Maps the OptoDenatCalibrator settings that SharedData owns: a tube position, a start and end
 * temperature, a hold time and a temperature offset, all nullable integers. ReadXml copies each
 * child value, and WriteXml appends the five children in the order they are read.
 */
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class OptoDenatCalibrator
    {
        public OptoDenatCalibrator() {}

        public int? TubePosition { get; set; }

        public int? StartTemp { get; set; }

        public int? EndTemp { get; set; }

        public int? HoldFor { get; set; }

        public int? TempOffset { get; set; }

        /// <summary>
        /// A null container returns early. SharedData passes the result of a lookup here, so when
        /// that lookup yields null it gets an object whose values are all null.
        /// </summary>
        public void ReadXml(XContainer optoDenatCalibrator)
        {
            if (optoDenatCalibrator == null)
            {
                return;
            }
            TubePosition = optoDenatCalibrator.GetElementIntValue("TubePosition");
            StartTemp = optoDenatCalibrator.GetElementIntValue("StartTemp");
            EndTemp = optoDenatCalibrator.GetElementIntValue("EndTemp");
            HoldFor = optoDenatCalibrator.GetElementIntValue("HoldFor");
            TempOffset = optoDenatCalibrator.GetElementIntValue("TempOffset");
        }

        public void WriteXml(XContainer optoDenatCalibrator)
        {
            if (optoDenatCalibrator == null)
            {
                return;
            }

            optoDenatCalibrator.Add(new XElement("TubePosition", TubePosition));
            optoDenatCalibrator.Add(new XElement("StartTemp", StartTemp));
            optoDenatCalibrator.Add(new XElement("EndTemp", EndTemp));
            optoDenatCalibrator.Add(new XElement("HoldFor", HoldFor));
            optoDenatCalibrator.Add(new XElement("TempOffset", TempOffset));
        }
    }
}
