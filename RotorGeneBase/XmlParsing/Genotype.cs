/*
 * Maps one genotype entry with a name, a short name and an integer BinBits value. ReadXml copies
 * the three child values into properties, and WriteXml appends them as children in the same order,
 * writing an empty element for any null value.
 */
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class Genotype
    {
        public Genotype() {}

        public string Name { get; set; }

        public string ShortName { get; set; }

        public int? BinBits { get; set; }

        public void ReadXml(XContainer genotype)
        {
            if (genotype == null)
            {
                return;
            }
            Name = genotype.GetElementStringValue("Name");
            ShortName = genotype.GetElementStringValue("ShortName");
            BinBits = genotype.GetElementIntValue("BinBits");
        }

        public void WriteXml(XContainer genotype)
        {
            if (genotype == null)
            {
                return;
            }

            genotype.Add(new XElement("Name", Name));
            genotype.Add(new XElement("ShortName", ShortName));
            genotype.Add(new XElement("BinBits", BinBits));
        }
    }
}
