/*
 * Builds emulated thermal-cycler instrument descriptions from a tree of TreeNode entries and
 * writes them to two simulated-connection files. Callers fill RootNodes, for example through
 * AddCfx96Instrument, and can hang child nodes under any root; they then call
 * WriteSimulatedConnectedInstruments. That method sorts each root by NodeType and creates
 * ConnectedInstrument objects. SetDefaultParams fills each object's parameter dictionaries, and
 * the object is attached to either the MiniOpticon tree or the flagship tree. Both trees are
 * serialized with EnumerationIO and written through Write, then replaced by fresh empty trees
 * while RootNodes is kept. The small classification helpers, GetPlateSize and GetAlphaId turn a
 * NodeTypes value into routing decisions, plate geometry and ids.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cfx96DriverLoader.Emulation
{
    using PriviNor.Common;
    using PriviNor.Common.Enumeration;
    using PriviNor.PCR.Machine;
    using PriviNor.WinCE.PCR.RemoteCommands;

    #region TreeNode

    /// <summary>
    /// One emulated unit. NodeType decides which kind of instrument is built and which firmware and
    /// product values it gets. Text is used as both the node text and the display id of every
    /// instrument made from it. Nodes holds units chained below it, which become expansion blocks
    /// when the parent is a flagship.
    /// </summary>
    public class TreeNode
    {
        public TreeNode()
        {
        }

        public NodeTypes NodeType { get; set; }

        public string Text { get; set; }

        public List<TreeNode> Nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// Created once and exposed only through a getter, so callers add children to this list
        /// rather than replace it.
        /// </summary>
        private readonly List<TreeNode> _nodes = new List<TreeNode>();
    }

    #endregion TreeNode

    public class EmulationBuilder
    {
        /// <summary>
        /// Both trees collect instruments during WriteSimulatedConnectedInstruments and are rebuilt
        /// empty after each write, using the same tree names as in the constructor.
        /// </summary>
        private ITree<ConnectedInstrument> _flagshipTree;
        private ITree<ConnectedInstrument> _miniOpticonTree;
        private static int _unqiueID;
        /// <summary>
        /// Static, so every new builder replaces the generator that all builders share. It supplies
        /// the random connection parameter drawn in SetDefaultParams.
        /// </summary>
        private static Random _random;

        public List<TreeNode> RootNodes
        {
            get { return _rootNodes; }
        }

        /// <summary>
        /// Root units in insertion order. WriteSimulatedConnectedInstruments reads this list but
        /// never empties it, so each call emits every unit added so far.
        /// </summary>
        private readonly List<TreeNode> _rootNodes = new List<TreeNode>();

        public
            EmulationBuilder()
        {
            _random = new Random();
            _miniOpticonTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedMiniOpticonInstruments");
            _flagshipTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedFlagshipInstruments");
        }

        /// <summary>
        /// Adds a CFX96 root with no children and stores the serial number as its Text. The caller
        /// may append expansion units to its Nodes afterwards.
        /// </summary>
        public void AddCfx96Instrument(string serialNumber)
        {
            NodeTypes nodeType = NodeTypes.CFX96;
            GetBlockType(nodeType);
            TreeNode node = new TreeNode
            {
                NodeType = nodeType,
                Text = serialNumber
            };
            _rootNodes.Add(node);
        }

        #region Block type methods

        /// <summary>
        /// Each ternary sets rc to false on a match, so !rc means the type belongs to that group.
        /// Satellites give FlagShipExpansion and the three conventional types give FlagShip. Only
        /// CFX96 and CFX384 give FlagShipRealTime. C96FT, CFX296, CFX96T, CFX384T and any other
        /// type fall through to Unknown.
        /// </summary>
        private Blocks
            GetBlockType(NodeTypes nodeTypes)
        {
            bool rc = (nodeTypes == NodeTypes.S96F || nodeTypes == NodeTypes.S384 || nodeTypes == NodeTypes.S48F) ? false : true;
            if (!rc)
                return Blocks.FlagShipExpansion;

            rc = (nodeTypes == NodeTypes.C96F || nodeTypes == NodeTypes.C384 || nodeTypes == NodeTypes.C48F) ? false : true;
            if (!rc)
                return Blocks.FlagShip;

            if (nodeTypes == NodeTypes.CFX96 || nodeTypes == NodeTypes.CFX384)
                return Blocks.FlagShipRealTime;
            else if (nodeTypes == NodeTypes.MO)
                return Blocks.MiniOpticon;

            else
                return Blocks.Unknown;
        }

        private bool IsMiniOpticon(TreeNode node)
        {
            return node.NodeType == NodeTypes.MO
               ? true : false;
        }

        /// <summary>
        /// The realtime group includes the two-color and touch variants. It decides routing in
        /// WriteSimulatedConnectedInstruments and whether SetDefaultParams writes the lid and DSP
        /// firmware versions.
        /// </summary>
        private bool IsRealTimeFlagship(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.CFX96:
                case NodeTypes.CFX384:
                case NodeTypes.CFX296:
                case NodeTypes.CFX96T:
                case NodeTypes.CFX384T:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Conventional covers the touch model C96FT but not the satellite types, which are checked
        /// separately and only after this test.
        /// </summary>
        private bool IsConventionalFlagship(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96F:
                case NodeTypes.C384:
                case NodeTypes.C48F:
                case NodeTypes.C96FT:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Satellites found at root level are emitted as expansion blocks directly under the
        /// flagship root.
        /// </summary>
        private bool IsSatellite(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.S96F:
                case NodeTypes.S384:
                case NodeTypes.S48F:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only the two 48-well types count as dual block. For them callers build two instruments
        /// with driverblockid 0 and 1, and SetDefaultParams reports a block count of 2.
        /// </summary>
        private bool IsDualBlock(TreeNode node)
        {
            if (node.NodeType != NodeTypes.C48F && node.NodeType != NodeTypes.S48F)
                return false;
            return true;
        }
        #endregion  BLock type methods

        #region Plate size

        /// <summary>
        /// The enum name must contain "96", "48" or "384"; rows are checked in that order and the
        /// first match wins. CFX384 gives 16 x 24, C48F gives 8 x 6 and CFX296 gives 8 x 12; MO,
        /// whose name has none, takes the 48-well plate. Any other name with none of them throws
        /// ArgumentOutOfRangeException once all three rows have been tried.
        /// </summary>
        private void GetPlateSize(NodeTypes
              nodeTypes, out int rows, out int columns)
        {
            string st;
            string nt = nodeTypes == NodeTypes.MO ? "48" : nodeTypes.ToString();
            //set the output parameters to initial values, 0.
            rows = 0;
            columns = 0;
            //this small array is created to allow row and column count to be
            //found for a node type. ideally, this should be a member variable of 
            //the class.
            int[,] all = new int[,]{
            {96, 8, 12},
            {48, 8, 6},
            {384, 16, 24}
              };
            // c stays 0 throughout, so column 0 is the well count matched as a substring of nt,
            // and columns 1 and 2 give rows and columns. r steps through the three table rows.
            int r = 0;
            int c = 0;
            while (true)
            {
                st = all[r, c].ToString();
                // Example: "C96FT" contains "96" at r = 0, giving 8 rows and 12 columns. "S384"
                // contains neither "96" nor "48" and matches "384" at r = 2, giving 16 x 24.
                if (nt.IndexOf(st) >= 0)
                {
                    rows = all[r, c + 1];
                    columns = all[r, c + 2];
                    break;
                }
                else
                {
                    // Once r reaches 3 no row has matched. rows is still 0 because it is only set
                    // on a match, so the method throws instead of looping again.
                    if (++r < 3)
                        continue;
                    else if (rows == 0)
                        throw new ArgumentOutOfRangeException("blockdescription");
                }
            }
        }
        #endregion

        #region Default parameter methods

        /// <summary>
        /// Parses the last two characters as an integer, so "SN1207" gives 7 from "07". A name
        /// shorter than two characters, a null name or a non-numeric ending throws inside the try,
        /// and the method then returns 0.
        /// </summary>
        private int GetNodeUniqueId(string name)
        {
            int uid = 0;
            try
            {
                uid = int.Parse(name.Substring(name.Length - 2));
            }
            catch // no big deal
            {
            }
            return uid;
        }

        /// <summary>
        /// Satellite types share ids with their conventional counterparts, and CFX96T and CFX384T
        /// share the realtime ids. C96FT has its own deep-well id. Any type not listed returns 0,
        /// and SetDefaultParams writes the number as a string under AlphaId.
        /// </summary>
        private int GetAlphaId(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96F:
                    return (int)AlphaId.c_96Conventional;

                case NodeTypes.C384:
                    return (int)AlphaId.c_384Conventional;

                case NodeTypes.C48F:
                    return (int)AlphaId.c_4848Dual;

                case NodeTypes.C96FT:
                    return (int)AlphaId.c_96ConventionalDeep;

                case NodeTypes.S96F:
                    return (int)AlphaId.c_96Conventional;

                case NodeTypes.S384:
                    return (int)AlphaId.c_384Conventional;

                case NodeTypes.S48F:
                    return (int)AlphaId.c_4848Dual;

                case NodeTypes.CFX96:
                    return (int)AlphaId.c_96Realtime;

                case NodeTypes.CFX296:
                    return (int)AlphaId.c_96RealTime2Color;

                case NodeTypes.CFX384:
                    return (int)AlphaId.c_384Realtime;

                case NodeTypes.CFX96T:
                    return (int)AlphaId.c_96Realtime;

                case NodeTypes.CFX384T:
                    return (int)AlphaId.c_384Realtime;

                case NodeTypes.MO:
                    return (int)AlphaId.c_MiniOpticon;
            }
            return 0;
        }

        /// <summary>
        /// The three groups C1000, C1000 touch and CFX2 never overlap, so at most one of the
        /// product branches in SetDefaultParams applies. Satellites and MO belong to none of them.
        /// </summary>
        private bool IsC1000(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96F:
                case NodeTypes.C384:
                case NodeTypes.C48F:
                case NodeTypes.CFX96:
                case NodeTypes.CFX384:
                    break;

                default:
                    return false;
            }
            return true;
        }

        private bool IsC1000Touch(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96FT:
                case NodeTypes.CFX96T:
                case NodeTypes.CFX384T:
                    break;

                default:
                    return false;
            }
            return true;
        }

        private bool IsCFX2Cycler(TreeNode node)
        {
            return node.NodeType == NodeTypes.CFX296 ? true : false;
        }

        /// <summary>
        /// Fills the cycler and block dictionaries with defaults through the indexer, so a repeated
        /// key overwrites the earlier value. Callers then overwrite some entries afterwards, such
        /// as the MiniOpticon description or the instance number of child blocks. ci is passed by
        /// ref, but the method only sets entries on it.
        /// </summary>
        private void SetDefaultParams(
           ref ConnectedInstrument ci,
           TreeNode node)
        {
            GetNodeUniqueId(node.Text);
            NodeTypes nodeTypes = node.NodeType;

            ci.CyclerConnectionParameters["NodeType"] = node.Text.ToString();
            // The block count is written under two keys, the Query name and the literal
            // "blockcount". It is 2 only for C48F and S48F.
            int blockcount = IsDualBlock(node) ? 2 : 1;
            ci.CyclerConnectionParameters[DeviceContext.Query.BlockCount.ToString()] = blockcount.ToString();
            ci.CyclerConnectionParameters["blockcount"] = blockcount.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.Manufacturer.ToString()] = "NORTHWIND INSTRUMENTS";
            ci.CyclerConnectionParameters[DeviceContext.Query.Description.ToString()] = node.Text;

            int rows,
                columns;
            // Throws ArgumentOutOfRangeException for a type whose name holds none of 96, 48 or 384
            // (other than MO). That happens before any connection parameter below is set.
            GetPlateSize(nodeTypes, out rows, out columns);

            // Random.Next excludes its upper bound, so the value lies from 100000 to int.MaxValue
            // - 1. The same value goes under three keys across both dictionaries so they agree.
            // Each call draws anew, so the two blocks of a dual unit get different values.
            int mj_conn_param = _random.Next(100000, int.MaxValue);
            ci.BlockConnectionParameters[ConnectionTags.MJConnectionParameter] = mj_conn_param.ToString();
            // "0" is only the default. The child-block loops replace both instance entries with
            // the child's 1-based position.
            ci.BlockConnectionParameters[ConnectionTags.MJDeviceInstanceNum] = "0";
            ci.CyclerConnectionParameters[DeviceContext.Query.ConnectionParameter.ToString()] = mj_conn_param.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.InstanceNumber.ToString()] = "0";
            ci.CyclerConnectionParameters[DeviceContext.Query.Rows.ToString()] = rows.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.Columns.ToString()] = columns.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.LidForce.ToString()] = RemoteCommand.LidForceOptions.None.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.LidPosition.ToString()] =
                RemoteCommand.LidPositions.AllClosed.ToString();

            // Four ids are derived from BlockDisplayId by adding the suffixes O, A, none and S.
            ci.CyclerConnectionParameters[DeviceContext.Query.OtherAppFriendlyId.ToString()] = string.Format("{0}O", ci.BlockDisplayId);
            ci.CyclerConnectionParameters[DeviceContext.Query.ApiDefinedAppFriendlyId.ToString()] = string.Format("{0}A", ci.BlockDisplayId);
            ci.CyclerConnectionParameters[DeviceContext.Query.Label1.ToString()] = string.Format("{0}", ci.BlockDisplayId);
            ci.CyclerConnectionParameters[DeviceContext.Query.BlockLabel.ToString()] = string.Format("{0}S", ci.BlockDisplayId);
            // These two block ids are constants, identical for every instrument built here.
            ci.CyclerConnectionParameters[DeviceContext.Query.OtherBlockId.ToString()] = "34443264";
            ci.CyclerConnectionParameters[DeviceContext.Query.ApiDefinedBlockId.ToString()] = "352083968";
            ci.CyclerConnectionParameters[DeviceContext.Query.MJConnectionParameter.ToString()] = mj_conn_param.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.AlphaId.ToString()] = GetAlphaId(node).ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.BlockAlphaId.ToString()] = "A";
            // Order matters here. Every non-MO type first gets the C1000 backend and Fx2 versions,
            // and realtime types then get the C1000 lid and DSP versions. The touch and CFX2
            // branches below overwrite these same keys with their own values.
            if (!IsMiniOpticon(node))
            {
                // set these for flagship and realtime flagship
                ci.CyclerConnectionParameters[DeviceContext.Query.BackendFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000BackendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.Fx2FirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000Fx2FirmwareVersion;
            }

            if (IsRealTimeFlagship(node))
            {
                ci.CyclerConnectionParameters[DeviceContext.Query.MotorizedLidFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000MotorizedLidFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.DspFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000DspFirmwareVersion;
            }

            // Satellites match none of these branches. They end with no ProductId, ProductName or
            // FrontendFirmwareVersion and keep only the C1000 backend and Fx2 versions set above.
            if (IsC1000(node))
            {
                ci.CyclerConnectionParameters[DeviceContext.Query.FrontendFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000FrontendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductId.ToString()] = CommApi.c_C1000_PID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductName.ToString()] = "C1000 Thermal Cycler";
            }
            else if (IsC1000Touch(node))
            {
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductId.ToString()] = CommApi.c_C1000Touch_PID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductName.ToString()] = "C1000 Touch Thermal Cycler";
                ci.CyclerConnectionParameters[DeviceContext.Query.MotorizedLidFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000TouchMotorizedLidFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.DspFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000TouchDspFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.Fx2FirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000TouchFx2FirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.BackendFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000TouchBackendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.FrontendFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.C1000TouchFrontendFirmwareVersion;
            }
            else if (IsCFX2Cycler(node))
            {
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductId.ToString()] = CommApi.c_CFX2Cycler_PID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductName.ToString()] = "CFX Connect Thermal Cycler";
                ci.CyclerConnectionParameters[DeviceContext.Query.MotorizedLidFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.CFX2CyclerMotorizedLidFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.DspFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.CFX2CyclerDspFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.Fx2FirmwareVersion.ToString()] = ApplicationStateData.GetInstance.CFX2CyclerFx2FirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.BackendFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.CFX2CyclerBackendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.FrontendFirmwareVersion.ToString()] = ApplicationStateData.GetInstance.CFX2CyclerFrontendFirmwareVersion;
            }
            else if (IsMiniOpticon(node))
            {
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductId.ToString()] = CommApi.c_MiniOpticon_VID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.ProductName.ToString()] = "MiniOpticon";
            }
            // Set to true for every type; the MiniOpticon path in
            // WriteSimulatedConnectedInstruments changes it to false afterwards.
            ci.CyclerConnectionParameters[DeviceContext.Query.IsUsbDevice.ToString()] = true.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.ApiVersions.ToString()] = "SiApi 0.1.0.1, EvApi 0.2.0.2, EvSiComm 0.3.0.3";
            ci.CyclerConnectionParameters[DeviceContext.Query.ErrorText.ToString()] = "";
            ci.CyclerConnectionParameters[DeviceContext.Query.ShippingMode.ToString()] = RemoteCommand.ShippingModeState.Deactivated.ToString();
        }

        #endregion Default parameter methods

        /// <summary>
        /// Opens the file through SafeFileAccess with FileMode.Create and no sharing, then writes
        /// the text followed by a newline. The nested usings close the writer, the stream and then
        /// the SafeFileAccess, in that order. If the handle is invalid nothing is written and no
        /// error is raised, so the caller cannot tell.
        /// </summary>
        private void Write(string file, string connectedInstruments)
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle safeFileHandle = null;
            using (SafeFileAccess safeFileAccess = new SafeFileAccess(
                file,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None, out safeFileHandle))
            {
                if (!safeFileHandle.IsInvalid)
                {
                    using (FileStream fs = new FileStream(safeFileHandle, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.WriteLine(connectedInstruments);
                            sw.Flush();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks each root in the order MiniOpticon, realtime flagship, conventional flagship,
        /// satellite; a root matching none adds nothing. rc is never set to false, so the method
        /// returns true whenever it returns. Exceptions from GetPlateSize or the file writes
        /// propagate to the caller.
        /// </summary>
        public bool WriteSimulatedConnectedInstruments()
        {
            bool rc = true;
            ConnectedInstrumentsCollection cic_mini_opticon = new ConnectedInstrumentsCollection();
            ConnectedInstrumentsCollection cic_flagship = new ConnectedInstrumentsCollection();
            ConnectedInstrument ci = null;
            // A fresh dictionary is created for each instrument and passed as both the cycler and
            // block argument.
            Dictionary<string, string> proto = null;
            // A 1-based count of MiniOpticon roots, used to number their serials.
            int mo_count = 0;
            foreach (TreeNode node in _rootNodes)
            {
                if (IsMiniOpticon(node))
                {
                    mo_count++;
                    proto = new Dictionary<string, string>();
                    ci = new ConnectedInstrument(PriviNor.Common.Enumeration.Blocks.MiniOpticon,
                       PriviNor.Common.Enumeration.CyclerBases.MiniOpticon,
                       node.Text, // NodeText
                       node.Text, // display UID
                       0, // driverblockid
                       0, // instance count
                       proto, proto);
                    SetDefaultParams(ref ci, node);
                    // These overrides must come after SetDefaultParams, which sets Description to
                    // the node text and IsUsbDevice to true.
                    ci.CyclerConnectionParameters[DeviceContext.Query.Description.ToString()] = "MiniOpticon";
                    ci.CyclerConnectionParameters[DeviceContext.Query.IsUsbDevice.ToString()] = false.ToString();
                    // The d6 format pads to six digits, so the third MiniOpticon gets "MM000003"
                    // here and "MO000003" for its DSP serial. Dictionary.Add throws if the key is
                    // already present.
                    ci.CyclerConnectionParameters.Add("cyclerdevicesn", string.Format("MM{0:d6}", mo_count));
                    ci.CyclerConnectionParameters.Add("cyclerversion", "1.2H");
                    ci.BlockConnectionParameters.Add("dspdevicesn", string.Format("MO{0:d6}", mo_count));
                    ci.BlockConnectionParameters.Add("dspversion", "15.02");

                    cic_mini_opticon.AddInstrument(ci);
                    // EmulateConnections runs on the growing collection each time an instrument is
                    // added to it.
                    cic_mini_opticon.EmulateConnections();
                    _miniOpticonTree.Root.AddChild(ci);
                }
                else if (IsRealTimeFlagship(node))
                {
                    proto = new Dictionary<string, string>();
                    ci = new ConnectedInstrument(PriviNor.Common.Enumeration.Blocks.FlagShipRealTime,
                        PriviNor.Common.Enumeration.CyclerBases.USB,
                        node.Text, // NodeText
                        node.Text, // display UID
                        0, // driverblockid
                        0, // instance count
                        proto, proto);
                    SetDefaultParams(ref ci, node);
                    cic_flagship.AddInstrument(ci);
                    cic_flagship.EmulateConnections();

                    // create an instrument with blocks below it, if they exist
                    INode<ConnectedInstrument> parent = _flagshipTree.Root.AddChild(ci);
                    if (node.Nodes.Count > 0)
                    {
                        // csi counts children from 1. Each block of child n gets InstanceNumber
                        // and MJDeviceInstanceNum n, replacing the "0" from SetDefaultParams. Both
                        // blocks of a dual child share n, while their driverblockid is 0 and 1.
                        int csi = 0; // child serial index
                        foreach (TreeNode child_node in node.Nodes)
                        {
                            csi++;
                            // Each child gets its own collection, so child blocks are never added
                            // to cic_flagship.
                            ConnectedInstrumentsCollection cic = new ConnectedInstrumentsCollection();
                            int block_count = IsDualBlock(child_node) ? 2 : 1;
                            for (int b = 0; b < block_count; b++)
                            {
                                proto = new Dictionary<string, string>();
                                ci = new ConnectedInstrument(
                                Blocks.FlagShipExpansion,
                                PriviNor.Common.Enumeration.CyclerBases.USBMaster,
                                child_node.Text, // NodeText
                                child_node.Text, // display UID
                                b, // driverblockid
                                b, // instance count
                                proto, proto);

                                SetDefaultParams(ref ci, child_node);
                                ci.CyclerConnectionParameters[DeviceContext.Query.InstanceNumber.ToString()] = csi.ToString();
                                ci.BlockConnectionParameters[ConnectionTags.MJDeviceInstanceNum] = csi.ToString();
                                cic.AddInstrument(ci);
                                cic.EmulateConnections();
                                parent.AddChild(ci);
                            }
                        }
                    }
                }
                else if (IsConventionalFlagship(node))
                {
                    // add one node, 1 or more blocks
                    INode<ConnectedInstrument> parent = null;
                    // A dual C48F gives two FlagShip instruments, both direct children of the
                    // flagship root. parent keeps the tree node of the last block, so child units
                    // hang under block 1, or under block 0 for a single-block unit.
                    int block_count = IsDualBlock(node) ? 2 : 1;
                    for (int b = 0; b < block_count; b++)
                    {
                        proto = new Dictionary<string, string>();
                        ci = new ConnectedInstrument(
                           Blocks.FlagShip,
                           CyclerBases.USB,
                           node.Text, // NodeText
                           node.Text, // display UID
                           b, // driverblockid
                           b, // instance count
                           proto, proto);
                        SetDefaultParams(ref ci, node);
                        cic_flagship.AddInstrument(ci);
                        cic_flagship.EmulateConnections();
                        parent = _flagshipTree.Root.AddChild(ci);
                    }
                    if (node.Nodes.Count > 0)
                    {
                        // add any child nodes with blocks beneath it
                        int csi = 0; // child serial index
                        foreach (TreeNode child_node in node.Nodes)
                        {
                            csi++;
                            ConnectedInstrumentsCollection cic = new ConnectedInstrumentsCollection();
                            block_count = IsDualBlock(child_node) ? 2 : 1;
                            for (int b = 0; b < block_count; b++)
                            {
                                proto = new Dictionary<string, string>();
                                ci = new ConnectedInstrument(
                                Blocks.FlagShipExpansion,
                                CyclerBases.USBMaster,
                                child_node.Text, // NodeText
                                child_node.Text, // display UID
                                b, // driverblockid
                                b, // instance count
                                proto, proto);
                                // In this branch the instrument is added and emulated before
                                // SetDefaultParams fills its parameters, the reverse of the order
                                // in the realtime branch.
                                cic.AddInstrument(ci);
                                cic.EmulateConnections();
                                SetDefaultParams(ref ci, child_node);
                                ci.CyclerConnectionParameters[DeviceContext.Query.InstanceNumber.ToString()] = csi.ToString();
                                ci.BlockConnectionParameters[ConnectionTags.MJDeviceInstanceNum] = csi.ToString();
                                parent.AddChild(ci);
                            }
                        }
                    }
                }
                else if (IsSatellite(node))
                {
                    // A satellite root gives one or two FlagShipExpansion blocks with the
                    // USBMaster base. They sit directly under the flagship root, and their
                    // instance number stays at "0".
                    int block_count = IsDualBlock(node) ? 2 : 1;
                    for (int b = 0; b < block_count; b++)
                    {
                        proto = new Dictionary<string, string>();
                        ci = new ConnectedInstrument(
                                Blocks.FlagShipExpansion,
                                PriviNor.Common.Enumeration.CyclerBases.USBMaster,
                                node.Text, // NodeText
                                node.Text, // display UID
                                b, // driverblockid
                                b, // instance count
                                proto, proto);
                        SetDefaultParams(ref ci, node);
                        cic_flagship.AddInstrument(ci);
                        cic_flagship.EmulateConnections();
                        _flagshipTree.Root.AddChild(ci);
                    }
                }
            }

            // files[0] is the flagship file and files[1] the MiniOpticon file, both in the
            // simulated folder given by ApplicationPath.
            string[] files = new string[]{
                    Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(),
                       ApplicationPath.FlagshipConnectedInstrumentsFilename()),
                    Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(),
                       ApplicationPath.MiniOpticonConnectedInstrumentsFilename())
                    };

            // Both trees are serialized and written on every call, even when one holds no
            // instruments.
            string fc_data = EnumerationIO.Serialize(_flagshipTree);
            string mo_data = EnumerationIO.Serialize(_miniOpticonTree);

            Write(files[0], fc_data);
            Write(files[1], mo_data);

            // Trees and collections are cleared, and each tree is replaced by a fresh one of the
            // same name. RootNodes is left alone, so a second call writes the same units again
            // with new random connection parameters.
            _flagshipTree.Clear();
            _flagshipTree = null;
            cic_flagship.Clear();
            cic_flagship = null;
            _flagshipTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedFlagshipInstruments");

            _miniOpticonTree.Clear();
            _miniOpticonTree = null;
            cic_mini_opticon.Clear();
            cic_mini_opticon = null;
            _miniOpticonTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedMiniOpticonInstruments");

            return rc;
        }
    }
}
