/*
 * Holds the genotype list, which sits inside a Genotypes wrapper element. ReadXml looks up that
 * wrapper in the given container and reads each Genotype child into a Genotype object. WriteXml
 * creates the wrapper and writes one Genotype element per entry into it.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class GenotypesList
    {
        public GenotypesList()
        {
            Genotypes = new List<Genotype>();
        }

        public List<Genotype> Genotypes { get; private set; }

        public void ReadXml(XContainer genotypes)
        {
            if (genotypes == null)
            {
                return;
            }

            // The container passed in is the wrapper's parent, not the wrapper itself. Entries are
            // appended, so reading twice into one instance duplicates them.
            foreach (var genotypeElement in genotypes.GetElementByName("Genotypes").GetElementsByName("Genotype"))
            {
                var genotype = new Genotype();
                genotype.ReadXml(genotypeElement);
                Genotypes.Add(genotype);
            }
        }

        public void WriteXml(XContainer genotypes)
        {
            if (genotypes == null)
            {
                return;
            }

            var genotypesElement = new XElement("Genotypes");
            genotypes.Add(genotypesElement);
            foreach (var genotype in Genotypes)
            {
                var genotypeElement = new XElement("Genotype");
                genotypesElement.Add(genotypeElement);
                genotype.WriteXml(genotypeElement);
            }
        }
    }
}
