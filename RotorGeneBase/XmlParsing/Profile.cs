/*
 * Maps a run profile: one SharedData block, then a list of HoldCycle steps and a list of Cycle
 * steps. ReadXml builds a fresh SharedData and appends the hold cycles and cycles it finds by
 * name, delegating each element to the matching class. WriteXml emits SharedData first, then all
 * hold cycles, then all cycles.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using Utilities;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class Profile
    {
        public Profile()
        {
            Cycles = new List<Cycle>();
            HoldCycles = new List<HoldCycle>();
            SharedData = new SharedData();
        }

        public SharedData SharedData { get; set; }

        public List<HoldCycle> HoldCycles { get; private set; }

        public List<Cycle> Cycles { get; private set; }

        public void ReadXml(XContainer profile)
        {
            if (profile == null)
            {
                return;
            }
            // A fresh SharedData replaces the old one so that values from an earlier read do not
            // survive. If the lookup yields null, SharedData.ReadXml returns at once and the new
            // instance keeps its defaults.
            SharedData = new SharedData();
            SharedData.ReadXml(profile.GetElementByName("SharedData"));
            foreach (var holdCycleElement in profile.GetElementsByName("HoldCycle"))
            {
                var holdCycle = new HoldCycle();
                holdCycle.ReadXml(holdCycleElement);
                HoldCycles.Add(holdCycle);
            }
            foreach (var cycleElement in profile.GetElementsByName("Cycle"))
            {
                var cycle = new Cycle();
                cycle.ReadXml(cycleElement);
                Cycles.Add(cycle);
            }
        }

        public void WriteXml(XContainer profile)
        {
            if (profile == null)
            {
                return;
            }

            var sharedData = new XElement("SharedData");
            profile.Add(sharedData);
            // SharedData must be set, which the constructor and ReadXml guarantee.
            SharedData.WriteXml(sharedData);
            // Hold cycles and cycles are written as two separate runs, so each list keeps its own
            // order, but any interleaving of the two in the source is not reproduced.
            foreach (var holdCycle in HoldCycles)
            {
                var holdCycleElement = new XElement("HoldCycle");
                profile.Add(holdCycleElement);
                holdCycle.WriteXml(holdCycleElement);
            }
            foreach (var cycle in Cycles)
            {
                var cycleElement = new XElement("Cycle");
                profile.Add(cycleElement);
                cycle.WriteXml(cycleElement);
            }
        }
    }
}
