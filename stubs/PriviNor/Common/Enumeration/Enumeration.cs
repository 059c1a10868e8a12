// Stand-in for the instrument enumeration of the CFX Manager assemblies
// (PriviNor.Common.Enumeration): the connected instruments as a tree, written to and read from a
// connected-instruments file in a plain XML format of the stand-in's own, and the watcher that
// reports the file's text whenever it changes. No MiniOpticon discovery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace PriviNor.Common.Enumeration
{
    /// <summary>
    /// Block families; RealTime and MiniOpticon also name the enumeration file a list comes from.
    /// </summary>
    public enum Blocks
    {
        c_UnknownBlock,
        c_ConventionalBlock,
        c_RealTimeBlock,
        c_SatelliteBlock,
        c_MiniOpticonBlock,
        perkinelmer,
        RealTime = c_RealTimeBlock,
        MiniOpticon = c_MiniOpticonBlock
    }

    public enum CyclerBases { c_MO, c_C1000Touch, c_C1000TouchSatellite }

    public static class ConnectionTags
    {
        public const string MJConnectionParameter = "mjconnectionparameter";
        public const string MJDeviceInstanceNum = "mjdeviceinstancenum";
    }

    public class ConnectedInstrument
    {
        public ConnectedInstrument(Blocks block, CyclerBases cyclerBase, string nodeText, string displayUid, int driverBlockId, int instanceCount, Dictionary<string, string> cyclerParams, Dictionary<string, string> blockParams)
        {
            Block = block;
            CyclerBase = cyclerBase;
            NodeText = nodeText;
            DisplayUid = displayUid;
            DriverBlockId = driverBlockId;
            InstanceCount = instanceCount;
            CyclerConnectionParameters = cyclerParams;
            BlockConnectionParameters = blockParams;
        }

        public Blocks Block { get; private set; }
        public CyclerBases CyclerBase { get; private set; }
        public string NodeText { get; private set; }
        public string DisplayUid { get; private set; }
        public int DriverBlockId { get; private set; }
        public int InstanceCount { get; private set; }
        public IDictionary<string, string> CyclerConnectionParameters { get; private set; }
        public IDictionary<string, string> BlockConnectionParameters { get; private set; }

        /// <summary>
        /// The display id followed by the block's letter, A for the first block.
        /// </summary>
        public string BlockDisplayId
        {
            get { return DisplayUid + (char)('A' + DriverBlockId); }
        }
    }

    public class ConnectedInstrumentsCollection
    {
        private readonly List<ConnectedInstrument> m_Instruments = new List<ConnectedInstrument>();

        public void AddInstrument(ConnectedInstrument instrument)
        {
            m_Instruments.Add(instrument);
        }

        // The stand-in's instruments count as connected once they are in the connected-instruments file.
        public void EmulateConnections()
        {
        }

        public void Clear()
        {
            m_Instruments.Clear();
        }
    }

    public interface INode<T>
    {
        T Data { get; }
        IList<INode<T>> Children { get; }
        INode<T> AddChild(T data);
    }

    public interface ITree<T>
    {
        string Name { get; }
        INode<T> Root { get; }
        void Clear();
    }

    /// <summary>
    /// A tree is its own root node.
    /// </summary>
    public class NodeTree<T> : ITree<T>, INode<T>
    {
        private readonly List<INode<T>> m_Children = new List<INode<T>>();

        private NodeTree(string name, T data)
        {
            Name = name;
            Data = data;
        }

        public static ITree<T> NewTree(string name)
        {
            return new NodeTree<T>(name, default(T));
        }

        public string Name { get; private set; }
        public T Data { get; private set; }
        public INode<T> Root { get { return this; } }
        public IList<INode<T>> Children { get { return m_Children; } }

        public INode<T> AddChild(T data)
        {
            NodeTree<T> child = new NodeTree<T>(null, data);
            m_Children.Add(child);
            return child;
        }

        public void Clear()
        {
            m_Children.Clear();
        }
    }

    /// <summary>
    /// The connected-instruments text: an Instruments element with an Instrument element per
    /// instrument (its parameters as Cycler and Block elements, attached instruments inside it).
    /// </summary>
    public static class EnumerationIO
    {
        public static string Serialize(ITree<ConnectedInstrument> tree)
        {
            return new XElement("Instruments", new XAttribute("name", tree.Name), tree.Root.Children.Select(ToXml)).ToString();
        }

        /// <summary>
        /// Every instrument in the text, the attached ones too.
        /// </summary>
        public static List<ConnectedInstrument> Deserialize(string text)
        {
            return XElement.Parse(text).Descendants("Instrument").Select(e => new ConnectedInstrument(
                (Blocks)Enum.Parse(typeof(Blocks), (string)e.Attribute("block")),
                (CyclerBases)Enum.Parse(typeof(CyclerBases), (string)e.Attribute("cyclerBase")),
                (string)e.Attribute("text"),
                (string)e.Attribute("uid"),
                (int)e.Attribute("blockId"),
                (int)e.Attribute("instances"),
                e.Elements("Cycler").ToDictionary(p => (string)p.Attribute("key"), p => p.Value),
                e.Elements("Block").ToDictionary(p => (string)p.Attribute("key"), p => p.Value))).ToList();
        }

        private static XElement ToXml(INode<ConnectedInstrument> node)
        {
            ConnectedInstrument ci = node.Data;
            return new XElement("Instrument",
                new XAttribute("block", ci.Block),
                new XAttribute("cyclerBase", ci.CyclerBase),
                new XAttribute("text", ci.NodeText),
                new XAttribute("uid", ci.DisplayUid),
                new XAttribute("blockId", ci.DriverBlockId),
                new XAttribute("instances", ci.InstanceCount),
                ci.CyclerConnectionParameters.Select(p => new XElement("Cycler", new XAttribute("key", p.Key), p.Value)),
                ci.BlockConnectionParameters.Select(p => new XElement("Block", new XAttribute("key", p.Key), p.Value)),
                node.Children.Select(ToXml));
        }
    }

    public static class EnumerationUtils
    {
        /// <summary>
        /// Where the instrument server writes the instruments it finds.
        /// </summary>
        public static string GetEnumeratedConnectedInstrumentsFolderName()
        {
            return Path.Combine(ApplicationPath.InstrumentDirectory, "Enumerated");
        }
    }

    public delegate void NewEnumerationInfoEventHandler(object sender, NewEnumerationInfoEventArgs e);

    public class NewEnumerationInfoEventArgs : EventArgs
    {
        public readonly string m_enumerationInfo;
        public readonly Blocks m_block;

        public NewEnumerationInfoEventArgs(string enumerationInfo, Blocks block)
        {
            m_enumerationInfo = enumerationInfo;
            m_block = block;
        }
    }

    /// <summary>
    /// Looks at a connected-instruments file four times a second and reports its text when it has
    /// changed; a file still held by its writer is read on a later look.
    /// </summary>
    public class EnumeratorWatcher : IDisposable
    {
        private readonly string m_Path;
        private readonly Blocks m_Block;
        private readonly Timer m_Timer;
        private string m_Seen;

        public EnumeratorWatcher(string folder, string fileName, Blocks block)
        {
            m_Path = Path.Combine(folder, fileName);
            m_Block = block;
            m_Timer = new Timer(state => Check(false), null, 250, 250);
        }

        public event NewEnumerationInfoEventHandler EnumerationEvent;

        /// <summary>
        /// Reports the file's text now, changed or not.
        /// </summary>
        public void NewEnumeration()
        {
            Check(true);
        }

        private void Check(bool always)
        {
            lock (m_Timer)
            {
                try
                {
                    FileInfo file = new FileInfo(m_Path);
                    string seen = file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : null;
                    if (seen == null || (!always && seen == m_Seen))
                    {
                        return;
                    }
                    string text;
                    using (StreamReader reader = new StreamReader(new FileStream(m_Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        text = reader.ReadToEnd();
                    }
                    m_Seen = seen;
                    NewEnumerationInfoEventHandler handler = EnumerationEvent;
                    if (handler != null)
                    {
                        handler(this, new NewEnumerationInfoEventArgs(text, m_Block));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            m_Timer.Dispose();
        }
    }

    public class DiscoveryServer
    {
        public DiscoveryServer(string serverName, NewEnumerationInfoEventHandler onEnumeration, EventHandler onServerStopped)
        {
            throw new NotSupportedException(PriviNor.PCR.Data.ProtocolStepMapper.c_MiniOpticonNotSupported);
        }

        public bool IsServerRunning
        {
            get { return false; }
        }
    }
}
