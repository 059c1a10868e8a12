/*
 * Builds descriptions of emulated thermal cyclers and writes them to two files. Callers add root
 * TreeNodes, for example through AddCfx96Instrument, and then call
 * WriteSimulatedConnectedInstruments. That method turns each root, and the satellite nodes under
 * real-time and conventional roots, into ConnectedInstrument entries whose parameters
 * SetDefaultParams fills from the node type. MiniOpticon entries go into one tree and all other
 * entries into a flagship tree. Each tree is serialized to its own file and then replaced with an
 * empty tree, while the root node list is kept.
 */
using PriviNor.Common;
using PriviNor.Common.Enumeration;
using PriviNor.PCR.Machine;
using PriviNor.WinCE.PCR.RemoteCommands;
using System;
using System.Collections.Generic;
using System.IO;

namespace Cfx96DriverLoader.Emulation
{
    public class EmulationBuilder
    {
        /// <summary>
        /// Neither read nor written anywhere.
        /// </summary>
        private static int _unqiueID;
        /// <summary>
        /// Static, so all builders share one generator, and every constructor call replaces it with
        /// a new one.
        /// </summary>
        private static Random _random;

        /// <summary>
        /// Roots added by callers. Only WriteSimulatedConnectedInstruments reads the list, and
        /// nothing in this class ever clears it.
        /// </summary>
        private readonly List<TreeNode> _rootNodes = new List<TreeNode>();

        /// <summary>
        /// Both trees are rebuilt empty at the end of each write, so each output file reflects one
        /// write pass only.
        /// </summary>
        private ITree<ConnectedInstrument> _flagshipTree;
        private ITree<ConnectedInstrument> _miniOpticonTree;

        public List<TreeNode> RootNodes { get { return _rootNodes; } }


        /// <summary>
        /// Creates the two empty output trees; the names passed to NewTree are the tree names.
        /// </summary>
        public EmulationBuilder()
        {
            _random = new Random();

            // Tree of connected MiniOpticon devices
            _miniOpticonTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedMiniOpticonInstruments");
            // Tree of connected devices other than MiniOpticon
            _flagshipTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedFlagshipInstruments");
        }

        /// <summary>
        /// Adds a root of type CFX96 with no satellite children. The serial number becomes the node
        /// text, which SetDefaultParams later stores as the product id and the "NodeType"
        /// parameter.
        /// </summary>
        public void AddCfx96Instrument(string serialNumber)
        {
            NodeTypes nodeType = NodeTypes.CFX96;
            GetBlockType(nodeType);

            // Create the new TreeNode
            TreeNode treeNode = new TreeNode()
            {
                NodeType = nodeType,
                Text = serialNumber
            };

            _rootNodes.Add(treeNode);
        }

        /// <summary>
        /// Maps node types to block kinds. CFX96T, CFX384T, C96FT, CFX296 and Instruments are not
        /// listed, so they fall through to c_UnknownBlock.
        /// </summary>
        private Blocks GetBlockType(NodeTypes nodeTypes)
        {
            if (nodeTypes == NodeTypes.S96F || nodeTypes == NodeTypes.S384 || nodeTypes == NodeTypes.S48F) { return Blocks.c_SatelliteBlock; }
            else if (nodeTypes == NodeTypes.C96F || nodeTypes == NodeTypes.C384 || nodeTypes == NodeTypes.C48F) { return Blocks.c_ConventionalBlock; }
            else if (nodeTypes == NodeTypes.CFX96 || nodeTypes == NodeTypes.CFX384) { return Blocks.c_RealTimeBlock; }
            else if (nodeTypes == NodeTypes.MO) { return Blocks.c_MiniOpticonBlock; }

            return Blocks.c_UnknownBlock;
        }

        private bool IsMiniOpticon(TreeNode node)
        {
            return (node.NodeType == NodeTypes.MO);
        }

        /// <summary>
        /// Covers the CFX types, touch models and CFX296. Roots of these types may carry satellite
        /// children and also receive the motorized-lid and DSP firmware keys.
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
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Conventional roots; a dual C48F root produces two block entries.
        /// </summary>
        private bool IsConventionalFlagship(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96F:
                case NodeTypes.C384:
                case NodeTypes.C48F:
                case NodeTypes.C96FT:
                    return true;
                default:
                    return false;
            }
        }

        private bool IsSatellite(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.S96F:
                case NodeTypes.S384:
                case NodeTypes.S48F:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the two 48-well types count as dual, giving two blocks per node wherever blocks are
        /// counted.
        /// </summary>
        private bool IsDualBlock(TreeNode node)
        {
            if (node.NodeType == NodeTypes.C48F || node.NodeType == NodeTypes.S48F) { return true; }
            return false;
        }


        /// <summary>
        /// Derives the plate size from the digits in the enum name, for example CFX384T contains
        /// "384", giving 16 rows by 24 columns; MO, whose name has none, takes the 48-well plate.
        /// Throws ArgumentOutOfRangeException for names with no well count, such as Instruments.
        /// </summary>
        private void GetPlateSize(NodeTypes nodeTypes, out int rows, out int columns)
        {
            string pattern;
            string nodeName = nodeTypes == NodeTypes.MO ? "48" : nodeTypes.ToString();

            rows = 0;
            columns = 0;

            int[,] tgtRowCol = new int[,]{
                                                { 96,8,12 },
                                                { 48,8,6 },
                                                { 384,16,24 },
                                            };

            // Sizes are tried in the order 96, 48, 384, and the first one found in the name wins.
            // For example, CFX296 matches "96" and gets 8 rows by 12 columns.
            for (int i = 0; i < 3; i++)
            {
                pattern = tgtRowCol[i, 0].ToString();
                if (nodeName.IndexOf(pattern) >= 0)
                {
                    rows = tgtRowCol[i, 1];
                    columns = tgtRowCol[i, 2];
                    break;
                }
            }

            // The argument name passed here is "blockdescription", not the parameter name.
            if (rows == 0) { throw new ArgumentOutOfRangeException("blockdescription"); }
        }

        /// <summary>
        /// Parses the last two characters of the name as a number, so "CFX96" gives 96. Any failure
        /// returns 0: a name shorter than two characters makes Substring throw, "MO" does not
        /// parse, and a null name also ends up in the catch.
        /// </summary>
        private int GetNodeUniqueId(string name)
        {
            int result = 0;
            try
            {
                result = int.Parse(name.Substring(name.Length - 2));
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Satellite types return the same ids as their conventional counterparts, and touch types
        /// return the same ids as CFX96 and CFX384. Any unlisted type, such as Instruments, gives
        /// 0.
        /// </summary>
        private int GetAlphaId(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96F:
                    return AlphaId.c_96Conventional;
                case NodeTypes.C384:
                    return AlphaId.c_384Conventional;
                case NodeTypes.C48F:
                    return AlphaId.c_4848Dual;
                case NodeTypes.C96FT:
                    return AlphaId.c_96ConventionalDeep;
                case NodeTypes.S96F:
                    return AlphaId.c_96Conventional;
                case NodeTypes.S384:
                    return AlphaId.c_384Conventional;
                case NodeTypes.S48F:
                    return AlphaId.c_4848Dual;
                case NodeTypes.CFX96:
                    return AlphaId.c_96Realtime;
                case NodeTypes.CFX296:
                    return AlphaId.c_96RealTime2Color;
                case NodeTypes.CFX384:
                    return AlphaId.c_384Realtime;
                case NodeTypes.CFX96T:
                    return AlphaId.c_96Realtime;
                case NodeTypes.CFX384T:
                    return AlphaId.c_384Realtime;
                case NodeTypes.MO:
                    return AlphaId.c_MiniOpticon;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// IsC1000 and IsC1000Touch share no type. SetDefaultParams relies on this: a touch model
        /// reaches its own branch only because IsC1000 rejects it.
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
                    return true;
                default:
                    return false;
            }
        }

        private bool IsC1000Touch(TreeNode node)
        {
            switch (node.NodeType)
            {
                case NodeTypes.C96FT:
                case NodeTypes.CFX96T:
                case NodeTypes.CFX384T:
                    return true;
                default:
                    return false;
            }
        }

        private bool IsCFX2Cycler(TreeNode node)
        {
            return (node.NodeType == NodeTypes.CFX296);
        }

        /// <summary>
        /// Fills both parameter maps of an entry from the node's text and type. Callers may
        /// overwrite keys after the call, so these values are defaults only. GetPlateSize throws
        /// for a type whose name holds no well count, so such a node aborts the whole write.
        /// </summary>
        private void SetDefaultParams(ref ConnectedInstrument ci, TreeNode node)
        {
            int nodeId = GetNodeUniqueId(node.Text);
            NodeTypes nodeType = node.NodeType;

            ci.CyclerConnectionParameters["NodeType"] = node.Text.ToString();

            // Blocks per cycler (1 single or 2 dual-action)
            int blockCount = IsDualBlock(node) ? 2 : 1;
            // The same count is stored under two keys, the query key and the literal "blockcount".
            ci.CyclerConnectionParameters[DeviceContext.Query.c_BlocksPerCyclerQuery.ToString()] = blockCount.ToString();
            ci.CyclerConnectionParameters["blockcount"] = blockCount.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_ManufacturerQuery.ToString()] = "PRIVINOR LABORATORIES";
            ci.CyclerConnectionParameters[DeviceContext.Query.c_ProductIdQuery.ToString()] = node.Text;

            // Well counts
            int wellRows = 0;
            int wellColumns = 0;
            GetPlateSize(nodeType, out wellRows, out wellColumns);


            // MJ DeviceProxy Id
            int mjDeviceProxyID = _random.Next(100000, int.MaxValue);

            // Add BlockConnectionParameters for Sea API
            ci.BlockConnectionParameters[ConnectionTags.MJConnectionParameter] = mjDeviceProxyID.ToString();
            // Starts as "0". Satellite entries replace this and the block index with their child
            // position once this method returns.
            ci.BlockConnectionParameters[ConnectionTags.MJDeviceInstanceNum] = "0";


            // The random proxy id also serves as the cycler serial number and the block serial
            // number, so these three values match within one entry.
            ci.CyclerConnectionParameters[DeviceContext.Query.c_SerialNumberCyclerQuery.ToString()] = mjDeviceProxyID.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_BlockIndexQuery.ToString()] = "0";
            ci.CyclerConnectionParameters[DeviceContext.Query.c_WellRowsQuery.ToString()] = wellRows.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_WellColumnsQuery.ToString()] = wellColumns.ToString();

            ci.CyclerConnectionParameters[DeviceContext.Query.c_LidForceQuery.ToString()] = RemoteCommand.LidForceOptions.c_MediumForce.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_LidPositionQuery.ToString()] = RemoteCommand.LidPositions.c_OpenPosition.ToString();

            // Add unique sea identifiers
            ci.CyclerConnectionParameters[DeviceContext.Query.c_TagQuery.ToString()] = string.Format("{0}O", ci.BlockDisplayId); // Opticals
            // The identity tags all derive from BlockDisplayId: the bare id, plus suffixes O, A
            // and S for the other keys.
            ci.CyclerConnectionParameters[DeviceContext.Query.c_DeviceStorageIdQuery.ToString()] = string.Format("{0}A", ci.BlockDisplayId); // Actuators
            ci.CyclerConnectionParameters[DeviceContext.Query.c_DeviceIdentityQuery.ToString()] = string.Format("{0}", ci.BlockDisplayId); // cc
            ci.CyclerConnectionParameters[DeviceContext.Query.c_DeviceSettingsQuery.ToString()] = string.Format("{0}S", ci.BlockDisplayId); //Settings
            ci.CyclerConnectionParameters[DeviceContext.Query.c_PortAddressQuery.ToString()] = "34443264";
            ci.CyclerConnectionParameters[DeviceContext.Query.c_PortIdQuery.ToString()] = "352083968";
            ci.CyclerConnectionParameters[DeviceContext.Query.c_SerialNumberBlockQuery.ToString()] = mjDeviceProxyID.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_AlphaIdCyclerQuery.ToString()] = GetAlphaId(node).ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_AlphaIdBlockQuery.ToString()] = "A";

            // MiniOpticon entries get no backend or Fx2 firmware keys; every other type does.
            if (!IsMiniOpticon(node))
            {
                // Firmware version strings
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000BackendFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000BackendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000Fx2FirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000Fx2FirmwareVersion;
            }

            // Real-time and touch only
            if (IsRealTimeFlagship(node))
            {
                // Firmware version strings
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000MotorizedLidFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000MotorizedLidFirmwareVersion;
                // For CFX96T and CFX384T these lid and DSP values are overwritten by the touch
                // branch below, because that branch runs later for the same node.
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000DspFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000DspFirmwareVersion;
            }

            // This is an if/else chain, so a node gets only one of the branches.
            if (IsC1000(node))
            {
                // Takes CFX96 and CFX384 as well as the conventional C types. Satellite types
                // match none of the four branches, so they get no VID or product description.
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000FrontendFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000FrontendFirmwareVersion;

                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000VidQuery.ToString()] = CommApi.c_C1000_PID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.c_ProductDescriptionQuery.ToString()] = "C1000 Thermal Cycler";
            }
            else if (IsC1000Touch(node))
            {
                // For touch models, all five firmware keys take the touch values, replacing the
                // earlier settings. For example, CFX96T ends with the touch lid, DSP, Fx2, backend
                // and frontend versions.
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000VidQuery.ToString()] = CommApi.c_C1000Touch_PID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.c_ProductDescriptionQuery.ToString()] = "C1000 Touch Thermal Cycler";

                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000MotorizedLidFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000TouchMotorizedLidFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000DspFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000TouchDspFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000Fx2FirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000TouchFx2FirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000BackendFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000TouchBackendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000FrontendFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.C1000TouchFrontendFirmwareVersion;
            }
            else if (IsCFX2Cycler(node))
            {
                // CFX296 is not in IsC1000, so it reaches this branch and gets the CFX2 frontend
                // version and description.
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000FrontendFirmwareVersionQuery.ToString()] = ApplicationStateData.GetInstance.CFX2CyclerFrontendFirmwareVersion;
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000VidQuery.ToString()] = CommApi.c_CFX2Cycler_PID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.c_ProductDescriptionQuery.ToString()] = "CFX Connect Thermal Cycler";
            }
            else if (IsMiniOpticon(node))
            {
                ci.CyclerConnectionParameters[DeviceContext.Query.c_C1000VidQuery.ToString()] = CommApi.c_MiniOpticon_VID.ToString();
                ci.CyclerConnectionParameters[DeviceContext.Query.c_ProductDescriptionQuery.ToString()] = "MiniOpticon";
            }

            ci.CyclerConnectionParameters[DeviceContext.Query.c_IsDeviceConnected.ToString()] = true.ToString();
            ci.CyclerConnectionParameters[DeviceContext.Query.c_ApiVersionCyclerQuery.ToString()] = "SiApi 0.1.0.1, EvApi 0.2.0.2, EvSiComm 0.3.0.3";

            // Emulation is not supported using cfxDM at this time
            ci.CyclerConnectionParameters[DeviceContext.Query.c_EmulationMode.ToString()] = "";

            // Runs for every entry, whichever branch ran above.
            ci.CyclerConnectionParameters[DeviceContext.Query.c_ShippingMode.ToString()] = RemoteCommand.ShippingModeState.Disabled.ToString();
        }

        /// <summary>
        /// FileMode.Create creates the file or truncates an existing one, and FileShare.None blocks
        /// other access while it is open. If the handle is invalid, the method returns without
        /// writing anything and without reporting it.
        /// </summary>
        private void Write(string file, string connectedInstruments)
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle;

            using (SafeFileAccess acc = new SafeFileAccess(file, FileMode.Create, FileAccess.Write, FileShare.None, out fileHandle))
            {
                if (!fileHandle.IsInvalid)
                {
                    using (FileStream fs = new FileStream(fileHandle, FileAccess.Write))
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
        /// Walks the roots, creates entries into the two trees, serializes the trees to two files,
        /// and resets the trees. It always returns true, and failures arrive as exceptions instead.
        /// Because _rootNodes is kept, a second call writes the same instruments again, with new
        /// random proxy ids.
        /// </summary>
        public bool WriteSimulatedConnectedInstruments()
        {
            bool result = true;

            ConnectedInstrumentsCollection connInstMiniOpticon = new ConnectedInstrumentsCollection();
            ConnectedInstrumentsCollection connInstFlagship = new ConnectedInstrumentsCollection();

            ConnectedInstrument ci = null;
            Dictionary<string, string> cyclerParams = null;
            int index = 0;
            // A root whose type matches none of the four checks below, such as Instruments, is
            // skipped and adds nothing.
            foreach (TreeNode node in _rootNodes)
            {
                if (IsMiniOpticon(node))
                {
                    // Counts MiniOpticon roots from 1 and feeds the device serials below. For
                    // example, the second MiniOpticon gets "MM000002" and "MO000002".
                    index++;
                    cyclerParams = new Dictionary<string, string>();

                    ci = new ConnectedInstrument(Blocks.c_MiniOpticonBlock, CyclerBases.c_MO, node.Text, node.Text, 0, 0, cyclerParams, cyclerParams);

                    SetDefaultParams(ref ci, node);

                    // These two overrides must come after SetDefaultParams, because that call
                    // writes both keys.
                    ci.CyclerConnectionParameters[DeviceContext.Query.c_ProductIdQuery.ToString()] = "MiniOpticon";
                    ci.CyclerConnectionParameters[DeviceContext.Query.c_IsDeviceConnected.ToString()] = false.ToString();

                    // Firmware version strings
                    ci.CyclerConnectionParameters.Add("cyclerdevicesn", string.Format("MM{0:d6}", index));
                    ci.CyclerConnectionParameters.Add("cyclerversion", "1.2H");

                    ci.BlockConnectionParameters.Add("dspdevicesn", string.Format("MO{0:d6}", index));
                    ci.BlockConnectionParameters.Add("dspversion", "15.02");

                    // Add tree node for SiEntities constructor
                    connInstMiniOpticon.AddInstrument(ci);
                    connInstMiniOpticon.EmulateConnections();

                    _miniOpticonTree.Root.AddChild(ci);
                }
                else if (IsRealTimeFlagship(node))
                {
                    // Create the instance info
                    cyclerParams = new Dictionary<string, string>();
                    ci = new ConnectedInstrument(Blocks.c_RealTimeBlock, CyclerBases.c_C1000Touch, node.Text, node.Text, 0, 0, cyclerParams, cyclerParams);

                    SetDefaultParams(ref ci, node);

                    // Add tree node for SiEntities constructor
                    connInstFlagship.AddInstrument(ci);
                    connInstFlagship.EmulateConnections();
                    // Keeps the new tree node so the satellites below become its children rather
                    // than children of the tree root.
                    INode<ConnectedInstrument> rootTmp = _flagshipTree.Root.AddChild(ci);

                    if (node.Nodes.Count > 0)
                    {
                        int i = 0;
                        foreach (TreeNode childNode in node.Nodes)
                        {
                            // A 1-based child position, shared by both blocks of a dual child. For
                            // example, a dual S48F as the second child gives two entries with
                            // constructor indices 0 and 1, and both have block index "2".
                            i++;
                            // A new collection is made for each child and is not referenced after
                            // that child's loop ends.
                            ConnectedInstrumentsCollection connectedInstrumentsSatellite = new ConnectedInstrumentsCollection();

                            int childBlockCount = IsDualBlock(childNode) ? 2 : 1;
                            for (int j = 0; j < childBlockCount; j++)
                            {
                                // Create the instance info
                                cyclerParams = new Dictionary<string, string>();
                                ci = new ConnectedInstrument(Blocks.c_SatelliteBlock, CyclerBases.c_C1000TouchSatellite, childNode.Text, childNode.Text, j, j, cyclerParams, cyclerParams);

                                SetDefaultParams(ref ci, childNode);

                                // Server bug: not setting CyclerDevice correctly, always returning 0
                                ci.CyclerConnectionParameters[DeviceContext.Query.c_BlockIndexQuery.ToString()] = i.ToString();
                                ci.BlockConnectionParameters[ConnectionTags.MJDeviceInstanceNum] = i.ToString();

                                // Add tree node for SiEntities constructor
                                connectedInstrumentsSatellite.AddInstrument(ci);
                                connectedInstrumentsSatellite.EmulateConnections();

                                rootTmp.AddChild(ci);
                            }
                        }
                    }
                }
                else if (IsConventionalFlagship(node))
                {
                    INode<ConnectedInstrument> rootTmp = null;
                    // C48F gives two blocks here; each becomes its own child of the flagship tree
                    // root.
                    int maxBlocks = IsDualBlock(node) ? 2 : 1;

                    for (int i = 0; i < maxBlocks; i++)
                    {
                        // Create the instance info
                        cyclerParams = new Dictionary<string, string>();
                        ci = new ConnectedInstrument(Blocks.c_ConventionalBlock, CyclerBases.c_C1000Touch, node.Text, node.Text, i, i, cyclerParams, cyclerParams);

                        SetDefaultParams(ref ci, node);

                        // Add tree node for SiEntities constructor
                        connInstFlagship.AddInstrument(ci);
                        connInstFlagship.EmulateConnections();
                        // Overwritten on each pass, so for a dual root the satellites below attach
                        // under the second block's node.
                        rootTmp = _flagshipTree.Root.AddChild(ci);
                    }
                    
                    if (node.Nodes.Count > 0)
                    {
                        int i = 0;
                        foreach (TreeNode childNode in node.Nodes)
                        {
                            i++;
                            ConnectedInstrumentsCollection connectedInstrumentsSatellite = new ConnectedInstrumentsCollection();

                            maxBlocks = IsDualBlock(childNode) ? 2 : 1;
                            for (int j = 0; j < maxBlocks; j++)
                            {
                                // Create the instance info
                                cyclerParams = new Dictionary<string, string>();
                                ci = new ConnectedInstrument(Blocks.c_SatelliteBlock, CyclerBases.c_C1000TouchSatellite, childNode.Text, childNode.Text, j, j, cyclerParams, cyclerParams);

                                // In this path the entry is added and emulated before
                                // SetDefaultParams fills it, unlike the real-time path above.
                                connectedInstrumentsSatellite.AddInstrument(ci);
                                connectedInstrumentsSatellite.EmulateConnections();

                                SetDefaultParams(ref ci, childNode);

                                // Server bug: not setting CyclerDevice correctly, always returning 0
                                ci.CyclerConnectionParameters[DeviceContext.Query.c_BlockIndexQuery.ToString()] = i.ToString();
                                ci.BlockConnectionParameters[ConnectionTags.MJDeviceInstanceNum] = i.ToString();

                                // Add tree node for SiEntities constructor
                                rootTmp.AddChild(ci);
                            }
                        }
                    }
                }
                else if (IsSatellite(node))
                {
                    // A satellite given as a root has no parent block; each of its blocks becomes
                    // a direct child of the flagship tree root.
                    int maxBlocks = IsDualBlock(node) ? 2 : 1;
                    for (int i = 0; i < maxBlocks; i++)
                    {
                        // Create the instance info
                        cyclerParams = new Dictionary<string, string>();
                        ci = new ConnectedInstrument(Blocks.c_SatelliteBlock, CyclerBases.c_C1000TouchSatellite, node.Text, node.Text, i, i, cyclerParams, cyclerParams);

                        SetDefaultParams(ref ci, node);

                        // Add tree node for SiEntities constructor
                        connInstFlagship.AddInstrument(ci);
                        connInstFlagship.EmulateConnections();
                        _flagshipTree.Root.AddChild(ci);
                    }
                }
            }

            // Write the the SiApi file
            string[] outfile = new string[]
            {
                Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(), ApplicationPath.FlagshipConnectedInstrumentsFilename()),
                Path.Combine(ApplicationPath.SimulatedConnectedInstrumentsFolderPath(), ApplicationPath.MiniOpticonConnectedInstrumentsFilename())
            };

            // Write the output file
            var flagshipOutText = EnumerationIO.Serialize(_flagshipTree);
            // Both trees are serialized before either file is written, and the MiniOpticon tree is
            // written even when it has no entries.
            var miniOpticonOutText = EnumerationIO.Serialize(_miniOpticonTree);

            Write(outfile[0], flagshipOutText);
            Write(outfile[1], miniOpticonOutText);

            // We are done with these trees.
            _flagshipTree.Clear();
            // Each tree is cleared and then replaced with a new empty tree of the same name, so
            // the next call starts from an empty tree.
            _flagshipTree = null;

            connInstFlagship.Clear();
            connInstFlagship = null;

            _flagshipTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedFlagshipInstruments");

            _miniOpticonTree.Clear();
            _miniOpticonTree = null;

            connInstMiniOpticon.Clear();
            connInstMiniOpticon = null;

            _miniOpticonTree = NodeTree<ConnectedInstrument>.NewTree("EmulatedMiniOpticonInstruments");

            return result;
        }

    }

    /// <summary>
    /// Input description of one instrument. Text is its serial or name, and Nodes holds satellite
    /// children, which are read only under real-time and conventional roots.
    /// </summary>
    public class TreeNode
    {
        public NodeTypes NodeType { get; set; }
        public string Text { get; set; }

        private readonly List<TreeNode> _nodes = new List<TreeNode>();

        public List<TreeNode> Nodes { get { return _nodes; } }
    }
}
