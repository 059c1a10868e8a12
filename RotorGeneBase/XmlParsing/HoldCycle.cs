/*
 * Maps one hold step of a profile: a denature flag, a temperature, a hold time and a rotor speed,
 * all nullable.
 */
using System.Xml.Linq;
using Utilities;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class HoldCycle
    {
        public HoldCycle() {}

        public bool? IsDenature { get; set; }

        public int? Temperature { get; set; }

        public int? HoldFor { get; set; }

        public int? RotorSpeed { get; set; }

        public void ReadXml(XContainer holdCycle)
        {
            if (holdCycle == null)
            {
                return;
            }
            // The flag is matched against the Utils.TrueValue and Utils.FalseValue tokens, and
            // WriteXml converts it back with ConvertBoolToRotorGene3000String. The two must stay
            // in step for the value to survive a round trip.
            IsDenature = holdCycle.GetElementBoolValue("IsDenature", Utils.TrueValue, Utils.FalseValue);
            Temperature = holdCycle.GetElementIntValue("Temperature");
            HoldFor = holdCycle.GetElementIntValue("HoldFor");
            RotorSpeed = holdCycle.GetElementIntValue("RotorSpeed");
        }

        public void WriteXml(XContainer holdCycle)
        {
            if (holdCycle == null)
            {
                return;
            }

            // Only the flag goes through a conversion; the integers are written as they stand,
            // empty when null.
            holdCycle.Add(new XElement("IsDenature", IsDenature.ConvertBoolToRotorGene3000String()));
            holdCycle.Add(new XElement("Temperature", Temperature));
            holdCycle.Add(new XElement("HoldFor", HoldFor));
            holdCycle.Add(new XElement("RotorSpeed", RotorSpeed));
        }
    }
}
