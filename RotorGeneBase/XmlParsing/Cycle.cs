/*
 * Maps a profile cycle: Cycle holds a repeat count and an ordered list of NormalCyclePoint steps.
 * Each step holds nullable integer settings and may own one AcquireTo that lists channel type
 * references. ReadXml walks down from Cycle to each point and from a point to its AcquireTo.
 * WriteXml mirrors that path by creating each child element, attaching it, and letting the child
 * fill it. Cycle.Acquire is set while reading from whether any point element has an AcquireTo
 * child, and it is never written back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{
    public class Cycle
    {
        public Cycle()
        {
            NormalCyclePoints = new List<NormalCyclePoint>();
        }

        public int? RepeatCount { get; set; }

        // Этот параметр не участвует в сериализации, он вычисляется неявно.
        // Если в цикле есть NormalCyclePoint.AcquireTo, то Acquire = true
        public bool Acquire { get; set; }

        public List<NormalCyclePoint> NormalCyclePoints { get; private set; }

        /// <summary>
        /// Points are appended to the list. Acquire is only ever set to true here, never cleared,
        /// so it reflects every read into this instance since construction. On a fresh Cycle whose
        /// points have no AcquireTo, it stays false.
        /// </summary>
        public void ReadXml(XContainer cycle)
        {
            if (cycle == null)
            {
                return;
            }
            RepeatCount = cycle.GetElementIntValue("RepeatCount");
            foreach (var normalCyclePointElement in cycle.GetElementsByName("NormalCyclePoint"))
            {
                var normalCyclePoint = new NormalCyclePoint();
                normalCyclePoint.ReadXml(normalCyclePointElement);
                NormalCyclePoints.Add(normalCyclePoint);
                // This checks the raw element rather than normalCyclePoint.AcquireTo, so the flag
                // follows what the file contains.
                if (normalCyclePointElement.GetElementsByName("AcquireTo").Any())
                {
                    Acquire = true;
                }
            }
        }

        public void WriteXml(XContainer cycle)
        {
            if (cycle == null)
            {
                return;
            }

            cycle.Add(new XElement("RepeatCount", RepeatCount));
            foreach (var normalCyclePoint in NormalCyclePoints)
            {
                var normalCyclePointElement = new XElement("NormalCyclePoint");
                cycle.Add(normalCyclePointElement);
                normalCyclePoint.WriteXml(normalCyclePointElement);
            }
        }
    }

    public class NormalCyclePoint
    {
        public NormalCyclePoint() {}

        public int? Temperature { get; set; }

        public int? RemainFor { get; set; }

        public int? AcquirePeriod { get; set; }

        public int? RotorSpeed { get; set; }

        public int? TouchdownDegrees { get; set; }

        public int? TouchdownCycles { get; set; }

        public int? LongRangeTime { get; set; }

        public int? LongRangeCycles { get; set; }

        public AcquireTo AcquireTo { get; set; }

        public void ReadXml(XContainer normalCyclePoint)
        {
            if (normalCyclePoint == null)
            {
                return;
            }
            Temperature = normalCyclePoint.GetElementIntValue("Temperature");
            RemainFor = normalCyclePoint.GetElementIntValue("RemainFor");
            AcquirePeriod = normalCyclePoint.GetElementIntValue("AcquirePeriod");
            RotorSpeed = normalCyclePoint.GetElementIntValue("RotorSpeed");
            TouchdownDegrees = normalCyclePoint.GetElementIntValue("TouchdownDegrees");
            TouchdownCycles = normalCyclePoint.GetElementIntValue("TouchdownCycles");
            LongRangeTime = normalCyclePoint.GetElementIntValue("LongRangeTime");
            LongRangeCycles = normalCyclePoint.GetElementIntValue("LongRangeCycles");
            // When the element is absent, AcquireTo keeps whatever it held before. When it is
            // present, an existing instance is reused and refilled rather than replaced.
            var acquireToElement = normalCyclePoint.GetElementByName("AcquireTo");
            if (acquireToElement != null)
            {
                if (AcquireTo == null)
                {
                    AcquireTo = new AcquireTo();
                }
                AcquireTo.ReadXml(acquireToElement);
            }
        }

        public void WriteXml(XContainer normalCyclePoint)
        {
            if (normalCyclePoint == null)
            {
                return;
            }

            normalCyclePoint.Add(new XElement("Temperature", Temperature));
            normalCyclePoint.Add(new XElement("RemainFor", RemainFor));
            normalCyclePoint.Add(new XElement("AcquirePeriod", AcquirePeriod));
            normalCyclePoint.Add(new XElement("RotorSpeed", RotorSpeed));
            normalCyclePoint.Add(new XElement("TouchdownDegrees", TouchdownDegrees));
            normalCyclePoint.Add(new XElement("TouchdownCycles", TouchdownCycles));
            normalCyclePoint.Add(new XElement("LongRangeTime", LongRangeTime));
            normalCyclePoint.Add(new XElement("LongRangeCycles", LongRangeCycles));

            // A null AcquireTo writes no element at all, unlike the integer fields, which are
            // always written even when null.
            if (AcquireTo != null)
            {
                var acquireToElement = new XElement("AcquireTo");
                normalCyclePoint.Add(acquireToElement);
                AcquireTo.WriteXml(acquireToElement);
            }
        }
    }

    public class AcquireTo
    {
        public AcquireTo()
        {
            ChannelTypeRefs = new List<string>();
        }

        public long? ID { get; set; }

        /// <summary>
        /// The setter is public, so callers may replace the list; WriteXml writes no references
        /// when it is null.
        /// </summary>
        public List<string> ChannelTypeRefs { get; set; }

        public void ReadXml(XContainer acquireTo)
        {
            if (acquireTo == null)
            {
                return;
            }
            ID = acquireTo.GetElementLongValue("ID");
            // The list is cleared first because NormalCyclePoint reuses an existing AcquireTo, so
            // references from an earlier read would otherwise pile up. A file with no
            // ChannelTypeRef children leaves the list empty.
            ChannelTypeRefs.Clear();
            foreach (var channelTypeRefElement in acquireTo.GetElementsByName("ChannelTypeRef"))
            {
                ChannelTypeRefs.Add(channelTypeRefElement.Value);
            }
        }

        public void WriteXml(XContainer acquireTo)
        {
            if (acquireTo == null)
            {
                return;
            }
            // ID is a long, read through the long helper; a null ID writes an empty element.
            acquireTo.Add(new XElement("ID", ID));
            if (ChannelTypeRefs != null)
            {
                foreach (var channelTypeRef in ChannelTypeRefs)
                {
                    acquireTo.Add(new XElement("ChannelTypeRef", channelTypeRef));
                }
            }
        }
    }
}
