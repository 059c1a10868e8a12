/*
 * Holds a list of doubles stored as space-separated text in one element, using a dot as the
 * decimal mark regardless of the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace RotorGeneBase.XmlParsing
{
    public class Reading
    {
        public Reading()
        {
            Values = new List<double>();
        }

        [XmlIgnore]
        public List<double> Values { get; private set; }

        public void ReadXml(XContainer reading)
        {
            if (reading == null)
            {
                return;
            }
            Values.Clear();
            // The container must be an XElement; the cast throws for anything else. Splitting on
            // single spaces yields empty tokens for a trailing or doubled space, and those fail to
            // parse and are skipped, as is any other bad token. For example, "1.5 2,5 3 " gives
            // 1.5 and 3, because Float does not allow a comma.
            string[] values = ((XElement)reading).Value.Split(' ');
            var nfi = new NumberFormatInfo {NumberDecimalSeparator = "."};
            foreach (string value in values)
            {
                double result;
                if (double.TryParse(value, NumberStyles.Float, nfi, out result))
                {
                    Values.Add(result);
                }
            }
        }

        public void WriteXml(XContainer reading)
        {
            if (reading == null)
            {
                return;
            }

            var sb = new StringBuilder();
            var nfi = new NumberFormatInfo {NumberDecimalSeparator = "."};
            foreach (var value in Values)
            {
                // Each value is followed by a space, so non-empty output ends with one: 1.5 and 3
                // give "1.5 3 ".
                sb.AppendFormat("{0} ", value.ToString(nfi));
            }
            reading.Add(sb.ToString());
        }
    }
}
