/*
 * Reads the files a MiniOpticon or C1000 run left in its RIP folder and assembles them into an
 * ExperimentalData2 object, either as a full glob or as a partial update that reloads only files
 * changed since the previous call. Every public glob entry point goes through GlobRIPFolder, which
 * checks the path, picks the branch for the instrument, and restores the stored file snapshot when
 * the branch fails. Each branch lists and filters the folder, loads the individual files through
 * LoadRIPFolder and the Load helpers, and fills cycle gaps with interpolated plate reads. It then
 * either writes a fresh set of data into the object or merges new plate reads and a changed plate
 * setup into it. The object's FilesInRIP array is the state kept between calls: it decides which
 * files count as changed and whether a partial update is the first one. Failures travel as Results
 * messages rather than exceptions, and two helpers also write file lists or raw plate-read tables
 * to text files.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using PriviNor.Common;
using PriviNor.Common.AuditTracking;
using PriviNor.Common.Services;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.Persistence;
using PriviNor.WinCE.Persistence;
using PriviNor.PCR.Machine;
using PriviNor.Persisters.OMV31;
using PriviNor.WinCE.PCR.InstrumentData;
using PriviNor.PCR.Data;
using PriviNor.Common.DiagnosticsLogger;
using PriviNor.PCR.Data.ReferenceData;

namespace PriviNor.PCR.Glob
{
    /// <summary>
    /// Static holder for all glob routines; it keeps no mutable static state, so everything carried
    /// between calls lives in the ExperimentalData2 object the caller passes in.
    /// </summary>
    public static class Glob
    {
        /// <summary>
        /// Name of the text file that CreateDatafileFromRIPFolder writes into the RIP folder when a
        /// glob fails; it holds the failure message.
        /// </summary>
        public static readonly string c_GlobErrorFilename = "glob_fail.txt";
        /// <summary>
        /// Identity key given to the identifier that GlobRIPFolder creates when the object has no
        /// header yet.
        /// </summary>
        private const string c_EDO2Descriptor = "EDO2";
        /// <summary>
        /// A candidate MiniOpticon calibration file must begin with exactly these characters; the
        /// string's length also sets how many bytes are read to check it.
        /// </summary>
        private const string c_MiniOpticonDyeFileIdString = "MJR Dye File";
        /// <summary>
        /// Subfolder of the RIP folder whose files are appended to the MiniOpticon listing, because
        /// the diagnostic log is placed there.
        /// </summary>
        private const string c_MiniOpticonLogsFolderName = "Logs";
        private const int c_NumWellsInMiniOpticon = 48;
        /// <summary>
        /// Channel count given to every MiniOpticon RunData, whatever the plate reads contain.
        /// </summary>
        private const int c_NumberChannelsInMiniOpticon = 2;
        /// <summary>
        /// MiniOpticon plate-read files are this prefix followed by a number and carry no
        /// extension, for example "read3".
        /// </summary>
        private const string c_MiniOpticonPlateReadFilenamePrefix = "read";
        /// <summary>
        /// C1000 plate-read files use the same prefix but must also carry the default plate-read
        /// extension; the number sits between the prefix and the extension.
        /// </summary>
        private const string c_C1000PlateReadFilenamePrefix = "read";

        /// <summary>
        /// Only MiniOpticon and C1000 have a glob branch; for Bchv2 and Alcedo GlobRIPFolder
        /// throws, and its catch turns that into a failed result.
        /// </summary>
        public enum RIPFolderInstrumentType
        {
            MiniOpticon,
            C1000,
            Bchv2,
            Alcedo
        }

        
        /// <summary>
        /// Runs a full glob and writes the experiment to outFile only if it succeeds. On failure,
        /// which includes any exception thrown, the error message is written to glob_fail.txt
        /// inside the RIP folder, if that folder exists.
        /// </summary>
        public static PriviNor.Common.Results CreateDatafileFromRIPFolder(
            string ripPath,
            string outFile,
            RIPFolderInstrumentType instrumentType)
        {
            Results results = new Results(false) ;
            try
            {
                ExperimentalData2 edo2 = new ExperimentalData2();
                List<PartialGlobUpdatableItems> partialGlobUpdatedItems;
                // A brand-new object is globbed, so nothing from an earlier glob is merged in; the
                // list of updated items is not needed here.
                results = GlobRIPFolder(ripPath, GlobType.Full, instrumentType, ref edo2, out partialGlobUpdatedItems);

                if (results.IsSuccess())
                {
                    // The header records only the output file's name, not its folder.
                    edo2.Header.CreationFullyQualifiedName = Path.GetFileName(outFile);
                    // Written only on success, so a failed glob never creates or overwrites the
                    // file at outFile.
                    PersistenceUtility.PersistableDataStoreWrite(edo2, outFile, true, typeof(ExperimentalData2));
                }
            }
            catch (Exception e)
            {
                // Reached mainly through errors while writing the output file, since GlobRIPFolder
                // catches its own exceptions; the message holds a heading, the stack trace, the
                // exception message and the RIP path.
                results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.UnhandledException;
                results.MessageBuilder.AppendLine().Append(e.StackTrace).Append(":").Append("\r\n\r\n").Append(e.Message ).Append("\r\n\r\n").Append( "RIP:").Append(ripPath);
            }

            // Any failure, including a rejected path, produces the error file as long as the
            // folder can be found.
            if (results.IsFailed() && Directory.Exists(ripPath))
            {
                string globErrorFile = System.IO.Path.Combine(ripPath, c_GlobErrorFilename);
                System.IO.File.WriteAllText(globErrorFile, results.Message );
            }

            return results;
        }

        
        /// <summary>
        /// Full reloads every file; PartialUpdate reloads only files that are new or rewritten
        /// since the snapshot stored in ExperimentalData2.FilesInRIP.
        /// </summary>
        internal enum GlobType { Full, PartialUpdate };
        /// <summary>
        /// The two things a later partial update can refresh; the list of them is what
        /// PartialGlobDifference reports.
        /// </summary>
        internal enum PartialGlobUpdatableItems { PlateReads, PlateSetup }

        /// <summary>
        /// Per-call settings read by every loader, plus the list into which the instrument branch
        /// records what it updated; GlobRIPFolder reads that list back once the branch returns.
        /// </summary>
        internal class GlobParameters
        {
            private RIPFolderInstrumentType m_InstrumentType;
            private GlobType m_GlobType;
            /// <summary>
            /// True when the object had no stored file snapshot, which marks the first partial
            /// update; such a call loads almost as much as a full glob.
            /// </summary>
            private bool m_IsInitialPartialUpdate;
            /// <summary>
            /// Filled by the branch methods: every item on a full or first glob, only the items
            /// that arrived on a later partial update.
            /// </summary>
            private List<PartialGlobUpdatableItems> m_PartialGlobUpdatedItems = new List<PartialGlobUpdatableItems>();

            private GlobParameters()
            {}

            public GlobParameters(RIPFolderInstrumentType instrumentType, GlobType globType, bool isInitialPartialUpdate)
                : this(instrumentType, globType)
            {
                m_IsInitialPartialUpdate = isInitialPartialUpdate;
            }

            public GlobParameters(RIPFolderInstrumentType instrumentType, GlobType globType)
            {
                m_InstrumentType = instrumentType;
                m_GlobType = globType;
                m_IsInitialPartialUpdate = false;
            }

            public RIPFolderInstrumentType InstrumentType
            {
                get { return m_InstrumentType; }
            }

            public GlobType GlobType
            {
                get { return m_GlobType; }
            }

            public bool IsInitialPartialUpdate
            {
                get { return m_IsInitialPartialUpdate; }
            }

            public List<PartialGlobUpdatableItems> PartialGlobUpdatedItems
            {
                get { return m_PartialGlobUpdatedItems; }
                set { m_PartialGlobUpdatedItems = value; }
            }
        }

        
        /// <summary>
        /// Read-only view over the item list of one partial update, handed to callers of
        /// GlobRIPFolderPartial.
        /// </summary>
        public class PartialGlobDifference
        {
            List<PartialGlobUpdatableItems> m_Differences;
            PartialGlobDifference()
            {}
            internal PartialGlobDifference(List<PartialGlobUpdatableItems> differences)
            {
                m_Differences = differences;
            }

            /// <summary>
            /// True when new plate reads were appended, and also after a full or first glob, where
            /// every item is listed.
            /// </summary>
            public bool HavePlatereadsChanged()
            {
                return m_Differences.Contains(PartialGlobUpdatableItems.PlateReads);
            }
            public bool HasPlateSetupChanged()
            {
                return m_Differences.Contains(PartialGlobUpdatableItems.PlateSetup);
            }
        }


        /// <summary>
        /// Callers must pass the same ExperimentalData2 on each call, because its FilesInRIP
        /// snapshot decides which files are new; the first call, with an empty snapshot, loads
        /// everything and reports both items as changed.
        /// </summary>
        public static PriviNor.Common.Results GlobRIPFolderPartial(string pathToRIP, 
                                                                  RIPFolderInstrumentType instrumentType,
                                                                  ref ExperimentalData2 edo2,
                                                                  out PartialGlobDifference partialGlobDifference)
        {
            List < PartialGlobUpdatableItems > partialGlobUpdatedItems;
            Results results = GlobRIPFolder(pathToRIP, GlobType.PartialUpdate, instrumentType, ref edo2, out partialGlobUpdatedItems);
            // Built even when the glob failed; the list is then empty or holds whatever the branch
            // recorded before it stopped.
            partialGlobDifference = new PartialGlobDifference(partialGlobUpdatedItems);
            return results;

        }

        
        /// <summary>
        /// Runs a full glob into the caller's object: fields are replaced rather than merged, and
        /// the item list is discarded.
        /// </summary>
        public static PriviNor.Common.Results GlobRIPFolderComplete(string pathToRIP, 
                                                                  RIPFolderInstrumentType instrumentType,
                                                                  ref ExperimentalData2 edo2)
        {
            List<PartialGlobUpdatableItems> partialGlobUpdatedItems;
            return GlobRIPFolder(pathToRIP, GlobType.Full, instrumentType, ref edo2, out partialGlobUpdatedItems);
        }

        /// <summary>
        /// Every exception is turned into a failed result whose message carries the stack trace and
        /// the RIP path. The item list stays empty unless a branch for a known instrument type
        /// finishes. A failed glob leaves the stored file snapshot as it was, so the files it did
        /// not load count as changed on the next partial update.
        /// </summary>
        private static PriviNor.Common.Results GlobRIPFolder(string pathToRIP,
                                                           GlobType globType,
                                                           RIPFolderInstrumentType instrumentType,
                                                           ref ExperimentalData2 edo2,
                                                           out List<PartialGlobUpdatableItems> partialGlobUpdatedItems)
        {
            // Assigned first so the out list is never null, even on an early return or an
            // exception.
            partialGlobUpdatedItems = new List<PartialGlobUpdatableItems>();
            // Stays null until the snapshot is read, so the catch restores the snapshot only when
            // it was actually captured.
            FileInfo[] previousFilesInRIP = null;
            try
            {
                // A header and identifier are created only when the object has none; an existing
                // header is kept unchanged.
                if (edo2.Header == null)
                {
                    // The new header has empty names and takes the EDO2 persistence version and
                    // tag from PersistenceUtility.
                    IPersistableHeader header = PersistenceUtility.CreateStaticPersistableHeader(
                       String.Empty,
                       string.Empty, //if needed for the future hold the full path of the file from which the header was read
                       PersistenceUtility.GetEDOVersion(PersistenceUtility.PersistenceVersion.EDO2),
                       PersistenceUtility.GetEDOTag());
                    PersistableIdentifier identifier = new PersistableIdentifier();
                    identifier.IdentityKey = c_EDO2Descriptor;
                    edo2.Header = header;
                    edo2.Identifier = identifier;
                }

                Results results = new Results(false);

                // Both path checks return before FilesInRIP is touched, so a rejected path leaves
                // the object as it was.
                if (Path.IsPathRooted(pathToRIP) == false)
                {
                    results.Message = Resources.NonRootedRIPFolder;
                    results.MessageBuilder.AppendLine().Append(pathToRIP);
                    return results;
                }

                if (Directory.Exists(pathToRIP) == false)
                {
                    results.Message = Resources.NonExistentRIPFolder;
                    results.MessageBuilder.AppendLine().Append(pathToRIP);
                    return results;
                }


                // Captured before the branch runs, because GetFilteredRIPFiles overwrites
                // edo2.FilesInRIP with the new listing.
                previousFilesInRIP = edo2.FilesInRIP;
                // An empty snapshot marks the first partial update; on a full glob the flag may be
                // set too, but every loader reads it only together with GlobType.PartialUpdate.
                bool isInitialPartialUpdate = edo2.FilesInRIP.Length == 0;
                GlobParameters globParameters = new GlobParameters(instrumentType, globType, isInitialPartialUpdate);


                if (instrumentType == RIPFolderInstrumentType.MiniOpticon)
                {
                    results = GlobMiniRIPFolder(pathToRIP, globParameters, ref edo2);
                }
                else if (instrumentType == RIPFolderInstrumentType.C1000)
                {
                    results = GlobC1000RIPFolder(pathToRIP, globParameters, ref edo2);
                }
                else
                {
                    // Caught below and turned into a failed result, with the snapshot restored.
                    throw new System.ApplicationException("Missing an implementation for GlobRIPFolder for instrument type " + instrumentType.ToString());
                }

                // Copied out whether the branch succeeded or not.
                partialGlobUpdatedItems = globParameters.PartialGlobUpdatedItems;
                if (results.IsFailed())
                {
                    edo2.FilesInRIP = previousFilesInRIP;
                }
                return results;
            }
            catch (Exception e)
            {
                if (previousFilesInRIP != null)
                {
                    edo2.FilesInRIP = previousFilesInRIP;
                }
                Results results = new Results();
                results.Message = Resources.UnhandledException;
                // Same message layout as in CreateDatafileFromRIPFolder: heading, stack trace,
                // exception message, then the RIP path.
                results.MessageBuilder.AppendLine().Append(e.StackTrace).Append(":").Append("\r\n\r\n").Append(e.Message ).Append("\r\n\r\n").Append( "RIP:").Append(pathToRIP);

                return results;
            }
        }

        /// <summary>
        /// Lists and filters the folder, loads the files, and then either merges a later partial
        /// update or rebuilds calibrations, run data and the rest of the object for a full or first
        /// glob.
        /// </summary>
        private static Results GlobC1000RIPFolder(string pathToRIP, GlobParameters globParameters, ref ExperimentalData2 edo2)
        {
            List<PlateRead> plateReads = null; 
            List<CalibrationData> calibrations = null;
            PlateSetup2 plateSetup = null;
            Protocol2 protocol = null;
            List<PriviNor.Common.DiagnosticsLogger.DiagnosticsLogItem> runLogItems = null;
            GlobData globData = null;
            string runReport = string.Empty;
            string ohCalData = string.Empty;
            PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo = null;
            WellFactorsCollection wellFactors = null;

            bool hasVerboseDiagnostics = false;
            // On a partial update this holds only new or rewritten files, and the call also
            // replaces the stored snapshot with the full current listing.
            var filesInRIP = GetFilteredRIPFiles(pathToRIP, edo2, globParameters);
            // Only full globs write a globberfilesN.txt listing, so repeated partial updates do
            // not add a dump file each time.
            if (globParameters.GlobType == GlobType.Full)
            {
                hasVerboseDiagnostics = true;
            }
            //Dump the list of files in the RIP folder
            if (hasVerboseDiagnostics)
            {
                DumpListOfFilesInRip(pathToRIP, filesInRIP);
            }

            Results results = LoadRIPFolder(filesInRIP,
                                            globParameters,
                                            out plateReads,
                                            out calibrations,
                                            out plateSetup,
                                            out protocol,
                                            out runLogItems,
                                            out globData,
                                            out ohCalData,
                                            out runReport,
                                            out runInfo,
                                            out wellFactors);
            // The loader's message gets the C1000 heading and the folder path appended; apart from
            // the snapshot, which GlobRIPFolder restores, the object has not been changed yet.
            if (results.IsFailed())
            {
                results.MessageBuilder.AppendLine().Append(PriviNor.PCR.Glob.Resources.C1000RIPFolderLoadFailure);
                results.MessageBuilder.AppendLine().Append(pathToRIP);
                return results;
            }

            // Later partial updates only merge; the first partial update falls through and builds
            // everything the way a full glob does.
            if (globParameters.GlobType == GlobType.PartialUpdate && !globParameters.IsInitialPartialUpdate)
            {
                return AddC1000PartialUpdate(edo2, plateSetup, plateReads, globParameters);
            }

            //All values get updated on a full update
            foreach ( var v in Enum.GetValues(typeof(PartialGlobUpdatableItems)))
            {
                // The first partial update also reaches this point, so its callers see both items
                // as changed.
                globParameters.PartialGlobUpdatedItems.Add((PartialGlobUpdatableItems) v);
            }

            AuditChangeDetail plateReadsChangeDetail;
            // Gaps are filled before RunData is built, and the change detail is handed on to
            // PopulateEdo2 for the glob data to use.
            AddInterpolatedPlateReads(ref plateReads, out plateReadsChangeDetail);

            if (plateSetup.PlateScanMode == PriviNor.PCR.Data.PlateSetups.PlateSetupConventions.PlateScanMode.Internal)
            {
                //We create a Id channel that doesn't exist in C1000 plateread files
                //We will assume that the fluorophor with had an index of 0 is in the well group
                //Figure out the number of rows, columns and channels in calibration data
                var idFluor = plateSetup.Fluors[0];
                int numRows, numCols, numChannels;
                // The Id calibration's grid takes its size from the first loaded calibration; with
                // none loaded, 9 rows, 12 columns and 6 channels are used.
                if (calibrations.Count > 0)
                {
                    numRows = calibrations[0].GetNumberRows();
                    numCols = calibrations[0].GetNumberColumns();
                    numChannels = calibrations[0].GetNumberChannels();
                }
                else
                {
                    numRows = 9;
                    numCols = 12;
                    numChannels = 6;
                }
                // numChannels - 1 is passed as well, which is 5 when the grid has six channels.
                CalibrationData idCalibration = CalibrationData.CreateIdCalibration(idFluor.FluorName, plateSetup.PlateTypeName, numRows, numCols, numChannels, numChannels - 1, true) ;
                calibrations.Add(idCalibration);
            }

            // The collection is built against the master fluor list from the reference-data
            // service; it imports the setup's fluors first, and only then does the setup take its
            // ids from the collection's fluorophors, so this order must hold.
            CalibrationCollection cals = new CalibrationCollection(calibrations, PriviNor.PCR.Glob.Glob.GetMasterFluorList());
            cals.ImportFluorophorData(plateSetup.Fluors);

            plateSetup.ImportFluorophorIds(cals.Fluorophors); 
            RunData runData = new RunData();
            runData.Calibrations = cals;
            runData.PlateReadsData = plateReads;

            // The channel count comes from the first read; a run with no reads at all falls back
            // to 6.
            if (plateReads.Count > 0)
            {
                runData.ChannelsCount = plateReads[0].ChannelCount ;
            }
            else
            {
                runData.ChannelsCount = 6;
            }

            runData.WellsCount = plateSetup.WellsCount;

            // Replaces setup, protocol, run data, analysis parameters and run information in the
            // object; on a full glob it also rewrites the diagnostic log array.
            PopulateEdo2(globParameters,
                         edo2,
                         plateSetup,
                         protocol,
                         runLogItems,
                         globData,
                         ohCalData,
                         runReport,
                         runInfo,
                         wellFactors,
                         plateReadsChangeDetail,
                         runData);
            
            return new Results(true);
        }

        /// <summary>
        /// Merges a later C1000 partial update: a changed setup replaces the stored one, new reads
        /// are appended to the stored list, and gaps are filled again; only the items that actually
        /// arrived are recorded.
        /// </summary>
        private static Results AddC1000PartialUpdate(ExperimentalData2 edo2, PlateSetup2 plateSetup, List<PlateRead> plateReads, GlobParameters globParameters)
        {
            // A null setup means no changed setup file was found, so the stored setup stays.
            if (plateSetup != null)
            {
                edo2.PlateSetup2Data = plateSetup;
                if (!globParameters.PartialGlobUpdatedItems.Contains(PartialGlobUpdatableItems.PlateSetup))
                {
                    globParameters.PartialGlobUpdatedItems.Add(PartialGlobUpdatableItems.PlateSetup);
                }
            }
            // Recorded only when at least one new read was loaded; a duplicate entry is never
            // added.
            if (plateReads.Count > 0 && !globParameters.PartialGlobUpdatedItems.Contains(PartialGlobUpdatableItems.PlateReads))
            {
                globParameters.PartialGlobUpdatedItems.Add(PartialGlobUpdatableItems.PlateReads);
            }

            // This is the list object RunData already holds, so reads are appended to the stored
            // data directly; the assignment at the end matters only when interpolation built a new
            // list.
            List<PlateRead> existingPlateReads = edo2.RunData.PlateReadsData;
            foreach (PlateRead plateRead in plateReads)
            {
                existingPlateReads.Add(plateRead);
            }

            plateReads = existingPlateReads;
            AuditChangeDetail plateReadsChangeDetail;
            // Reads interpolated on an earlier update are still in the list, so a real read
            // arriving later for the same step and cycle takes that slot in place of the
            // interpolated one.
            AddInterpolatedPlateReads(ref plateReads, out plateReadsChangeDetail);

            edo2.RunData.PlateReadsData = plateReads;
            return new Results(true);
        }

        /// <summary>
        /// Same flow as the C1000 branch, plus loading the stats file, remapping plate-read step
        /// numbers against the protocol, and running MJRun.FillInPlateReads over the result.
        /// </summary>
        private static PriviNor.Common.Results GlobMiniRIPFolder(string pathToRIP, GlobParameters globParameters, ref ExperimentalData2 edo2)
        {
            List < PlateRead>               plateReads = null; 
            List < CalibrationData>         calibrations = null;
            PlateSetup2                     plateSetup = null;
            Protocol2                       protocol = null;
            List < DiagnosticsLogItem>      runLogItems = null;
            GlobData                        globData = null;
            string                          runReport = string.Empty;
            string                          ohCalData = string.Empty;
            PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo = null;
            WellFactorsCollection wellFactors = null;

            bool hasVerboseDiagnostics = false;
            // Same filtering, snapshot replacement and dump rule as the C1000 branch.
            var filesInRIP = GetFilteredRIPFiles(pathToRIP, edo2, globParameters);
            if (globParameters.GlobType == GlobType.Full)
            {
                hasVerboseDiagnostics = true;
            }
            //Dump the list of files in the RIP folder
            if (hasVerboseDiagnostics)
            {
                DumpListOfFilesInRip(pathToRIP, filesInRIP);
            }

            Results results = LoadRIPFolder(filesInRIP,
                                            globParameters,
                                            out plateReads,
                                            out calibrations,
                                            out plateSetup,
                                            out protocol,
                                            out runLogItems,
                                            out globData,
                                            out ohCalData,
                                            out runReport,
                                            out runInfo,
                                            out wellFactors);
            // The loader's message gets the MiniOpticon heading and the folder path; GlobRIPFolder
            // then restores the snapshot.
            if (results.IsFailed())
            {
                results.MessageBuilder.AppendLine().Append(PriviNor.PCR.Glob.Resources.MiniOpticonRIPFolderLoadFailure);
                results.MessageBuilder.AppendLine().Append(pathToRIP);
                return results;
            }
            PlateThermalCyclerStatusVector thermalCollection = null;

            // A missing stats file fails a full glob, but on any partial update, including the
            // first one, it is allowed and the vector stays null.
            PriviNor.Common.Results statusResults = LoadMiniOpticonStatsFileFromRIP(filesInRIP,
                    globParameters, out thermalCollection);
            if (statusResults.IsFailed())
            {
                statusResults.MessageBuilder.AppendLine().Append(PriviNor.PCR.Glob.Resources.MiniOpticonRIPFolderLoadFailure);
                statusResults.MessageBuilder.AppendLine().Append(pathToRIP);
                return statusResults;
            }



                Protocol2 protocol2;
                // Later partial updates do not load the protocol, so the one already stored in the
                // object drives the remap.
                if (globParameters.GlobType == GlobType.PartialUpdate && !globParameters.IsInitialPartialUpdate)
                {
                    protocol2 = edo2.Protocol2Data;
                }
                else
                {
                    protocol2 = protocol ;
                }
                // For the mini the plate reads don't indicate step number - instead all plate reads are in one step
                // So go through all plate reads and remap the step number based on the one long step is broken up
                // from the original protocol
                PriviNor.Common.Results remapResults = RemapPlateReadStepNumbers(RIPFolderInstrumentType.MiniOpticon, plateReads, protocol2);
                bool failure = remapResults.IsFailed();
                // Only the newly loaded reads were remapped above; reads already stored were
                // remapped when they arrived, so none is mapped twice.
                if (globParameters.GlobType == GlobType.PartialUpdate && !globParameters.IsInitialPartialUpdate)
                {
                    return AddMiniOpticonPartialUpdate(edo2, plateSetup, plateReads, thermalCollection, globParameters);
                }

                //All values get updated on a full update
                foreach ( var v in Enum.GetValues(typeof(PartialGlobUpdatableItems)))
                {
                    globParameters.PartialGlobUpdatedItems.Add((PartialGlobUpdatableItems) v);
                }
                AuditChangeDetail plateReadsChangeDetail;
                // Must come after the remap, because interpolation groups reads by their step
                // number.
                AddInterpolatedPlateReads(ref plateReads, out plateReadsChangeDetail);

                CalibrationCollection cals = new CalibrationCollection(calibrations, PriviNor.PCR.Glob.Glob.GetMasterFluorList());
                cals.ImportFluorophorData(plateSetup.Fluors);
                plateSetup.ImportFluorophorIds(cals.Fluorophors); 
                RunData runData = new RunData();
                runData.Calibrations = cals;
                runData.PlateReadsData = plateReads;
                // A fixed channel count is used rather than one taken from the reads.
                runData.ChannelsCount = c_NumberChannelsInMiniOpticon;
                runData.WellsCount = plateSetup.WellsCount;
                runData.ThermalCyclerStatusVector = thermalCollection;
                
                // FillInPlateReads runs on the finished run data after interpolation and before
                // the data is written into the object.
                MJRun mjRun = new MJRun();
                mjRun.RunData = runData;
                mjRun.FillInPlateReads();

                PopulateEdo2(globParameters,
                             edo2,
                             plateSetup,
                             protocol,
                             runLogItems,
                             globData,
                             ohCalData,
                             runReport,
                             runInfo,
                             wellFactors,
                             plateReadsChangeDetail,
                             runData);
            
                return new Results(true);
        }

        /// <summary>
        /// MiniOpticon version of the C1000 merge; in addition, a new stats vector replaces the
        /// stored one, and FillInPlateReads runs again over the stored run data.
        /// </summary>
        private static Results AddMiniOpticonPartialUpdate(ExperimentalData2 edo2, PlateSetup2 plateSetup, List<PlateRead> plateReads, PlateThermalCyclerStatusVector statsCollection, GlobParameters globParameters)
        {
            if (plateSetup != null)
            {
                edo2.PlateSetup2Data = plateSetup;
                if (!globParameters.PartialGlobUpdatedItems.Contains(PartialGlobUpdatableItems.PlateSetup))
                {
                    globParameters.PartialGlobUpdatedItems.Add(PartialGlobUpdatableItems.PlateSetup);
                }
            }
            if (plateReads.Count > 0 && !globParameters.PartialGlobUpdatedItems.Contains(PartialGlobUpdatableItems.PlateReads))
            {
                globParameters.PartialGlobUpdatedItems.Add(PartialGlobUpdatableItems.PlateReads);
            }

            List<PlateRead> existingPlateReads = edo2.RunData.PlateReadsData;
            foreach (PlateRead plateRead in plateReads)
            {
                existingPlateReads.Add(plateRead);
            }

            plateReads = existingPlateReads;
            // Null means the stats file did not change during this update, so the stored vector is
            // kept.
            if (statsCollection != null)
            {
                edo2.RunData.ThermalCyclerStatusVector = statsCollection;
            }
            AuditChangeDetail plateReadsChangeDetail;
            AddInterpolatedPlateReads(ref plateReads, out plateReadsChangeDetail);

            edo2.RunData.PlateReadsData = plateReads;
            // Works on edo2.RunData, so it sees the merged and gap-filled list.
            MJRun mjRun = new MJRun();
            mjRun.RunData = edo2.RunData;
            mjRun.FillInPlateReads();

            return new Results(true);
        }

        /// <summary>
        /// Loads each kind of file from the given listing into its out parameter. A failure from
        /// the setup, plate-read, calibration, protocol or run-log loader ends the load at once.
        /// Glob data, optical-head data, run report, run info and well factors are optional: their
        /// failures are ignored and leave those outputs null or empty.
        /// </summary>
        static PriviNor.Common.Results LoadRIPFolder(FileInfo[] filesInRIP,
                                                   GlobParameters globParameters,
                                                   out List<PlateRead> plateReads,
                                                   out List<CalibrationData> calibrations,
                                                   out PlateSetup2 plateSetup,
                                                   out Protocol2 protocol,
                                                   out List<PriviNor.Common.DiagnosticsLogger.DiagnosticsLogItem> runLogItems,
                                                   out GlobData globData,
                                                   out string OHCalData,
                                                   out string runReport,
                                                   out PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo,
                                                   out WellFactorsCollection wellFactors)
        {
            // Every out parameter is set first, so each early return leaves defined values.
            plateSetup = null;
            plateReads = null ; 
            calibrations = null;
            protocol = null;
            runLogItems = null;
            globData = null;
            OHCalData = string.Empty;
            runReport = string.Empty;
            runInfo = null;
            wellFactors = null;

            bool loadPlateSetup = true;
            bool loadPlateReads = true;
            bool loadCalibrationData = true;
            bool loadProtocol = true;
            bool loadRunLog = true;
            bool loadGlobData = true;
            bool loadOpticalHeadCalData = true;
            bool loadRunReport = true;
            bool loadRunInfo = true;
            bool loadWellFactors = true;

            
            // Partial updates never load the run log; later partial updates load only the plate
            // setup and plate reads. PopulateEdo2 uses the run log only on a full glob, so the
            // null list on a first partial update is never read.
            if (globParameters.GlobType == GlobType.PartialUpdate)
            {
                loadRunLog = false;
                if (!globParameters.IsInitialPartialUpdate)
                {
                    loadCalibrationData = false;
                    loadProtocol = false;
                    loadGlobData = false;
                    loadOpticalHeadCalData = false;
                    loadRunReport = false;
                    loadRunInfo = false;
                    loadWellFactors = false;
                }
            }

            if (loadPlateSetup)
            {
                Results results = LoadPlateSetupFileFromRIP(filesInRIP, globParameters, out plateSetup);
                if (results.IsFailed())
                {
                    return results;
                }
                // New well group GUIDs are created only when the setup is loaded for a full or
                // first glob; later partial updates skip this step.
                bool isPartialUpdate = globParameters.GlobType == GlobType.PartialUpdate && !globParameters.IsInitialPartialUpdate;

                if (plateSetup != null && !isPartialUpdate)
                {
                    plateSetup.CreateNewWellGroupGUIDs();
                }
            }

            if (loadPlateReads)
            {
                Results results = LoadPlateReadFilesFromRIP(filesInRIP, globParameters, out plateReads);
                if (results.IsFailed())
                {
                    return results;
                }

            }

            if (loadCalibrationData)
            {
                Results results = LoadCalibrationFilesFromRIP(filesInRIP, globParameters, out calibrations);
                if (results.IsFailed())
                {
                    return results;
                }
            }

            if (loadProtocol)
            {
                Results results = LoadProtocolFileFromRIP(filesInRIP, globParameters, out protocol);
                if (results.IsFailed())
                {
                    return results;
                }
            }

            if (loadRunLog)
            {
                Results results = LoadRunLogFromRIP(filesInRIP, globParameters, out runLogItems);
                if (results.IsFailed())
                {
                    return results;
                }
            }
            if (loadGlobData)
            {
                Results results = LoadGlobDataFromRIP(filesInRIP, globParameters, out globData);
                if (results.IsFailed())
                {
                    // nonexistence of glob data is not a reason for failure - we're fine with creating data analysis parameters if we don't have glob data
                }
            }
            if (loadOpticalHeadCalData)
            {
                Results results = LoadOpticalHeadDataFromRIP(filesInRIP, globParameters, out OHCalData);
                if (results.IsFailed())
                {
                    //nonexistence of OHCalData is ok
                }
            }
            // Run report and run info are optional as well: their failures leave runReport empty
            // and runInfo null.
            if (loadRunReport)
            {
                Results results = LoadRunReport(filesInRIP, globParameters, out runReport);
                if (results.IsFailed())
                {
                }
            }
            if (loadRunInfo)
            {
                Results results = LoadRunInfo(filesInRIP, globParameters, out runInfo);
                if (results.IsFailed())
                {
                }
            }
            if (loadWellFactors)
            {
                Results results = LoadWellFactors(filesInRIP, globParameters, out wellFactors);

                // Well Factors file may not exist for this machine
                // it's okay if it doesn't
                if (results.IsFailed())
                {
                }
            }

            // Success is returned even when some optional files were missing.
            return new Results(true);
        }

        /// <summary>
        /// Stores the loaded pieces in the object, replacing earlier values, and on a full glob
        /// gathers diagnostics into the run log array.
        /// </summary>
        private static void PopulateEdo2(GlobParameters globParameters,
                                        ExperimentalData2 edo2,
                                        PlateSetup2 plateSetup,
                                        Protocol2 protocol,
                                        List<DiagnosticsLogItem> runLogItems,
                                        GlobData globData,
                                        string OHCalData,
                                        string runReport,
                                        PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo,
                                        WellFactorsCollection wellFactors,
                                        AuditChangeDetail plateReadsChangeDetail,
                                        RunData runData)
        {
            //initializes TADLoadingParametersSets data structure
            Dictionary<string, TADLoadingParameterSet> loadedTADParameters = new Dictionary<string, TADLoadingParameterSet>();
            // Creates one empty TAD loading parameter set per well group name; a repeated name
            // makes Dictionary.Add throw, and GlobRIPFolder turns that into a failed result.
            foreach (string wgName in plateSetup.WellGroupNames())
            {
                TADLoadingParameterSet tadLoadingParameters = new TADLoadingParameterSet(wgName);
                loadedTADParameters.Add(wgName, tadLoadingParameters);
            }

            edo2.PlateSetup2Data = plateSetup;
            edo2.Protocol2Data = protocol;
            edo2.RunData = runData;
            edo2.TADLoadingParameterSets = loadedTADParameters;
            edo2.OpticalHeadCalibrationInfo = OHCalData;
            edo2.RunReport = runReport;
            edo2.RunInfo = runInfo;
            edo2.WellFactorsCollection = wellFactors;
            // Called only after the new protocol and run data are stored in the object.
            edo2.UpdateExperimentalTypeByStepList();

            List<DiagnosticsLogItem> diagnosticsLogItems = new List<DiagnosticsLogItem>();
            // Without glob data, default analysis parameters are created and an info item records
            // the missing file; otherwise the glob data fills the object and returns its own log
            // items, using the interpolation change detail.
            if (globData == null)
            {
                edo2.CreateDataAnalysisParametersSet();
                diagnosticsLogItems.Add(DiagnosticsLogService.GetService.GetDiagnosticsLog(WellKnownLogName.Globber).GetInfoLogItem(Resources.NonExistentGlobData));
            }
            else
            {
                globData.PopulateEDO2(edo2, plateReadsChangeDetail, out diagnosticsLogItems);
            }

            // Only a full glob writes the diagnostic array; on the first partial update the run
            // log was never loaded and the collected items are dropped.
            if (globParameters.GlobType == GlobType.Full)
            {
                if (diagnosticsLogItems.Count > 0)
                {
                    foreach (var item in diagnosticsLogItems)
                        {
                            runLogItems.Add(item);
                        }
                }
                // Log well factors starting point only if EDO is configured for 384
                if (wellFactors == null && (int)edo2.PlateSetup2Data.PlateSize == 384)
                {
                    runLogItems.Add(DiagnosticsLogService.GetService.GetDiagnosticsLog(WellKnownLogName.Globber).GetInfoLogItem(Resources.NonExistentWellFactors));
                }

                // Replaces any earlier array with the loaded run log items plus the items added
                // above.
                edo2.DiagnosticLogItemsArray = runLogItems.ToArray();
            }
        }

        /// <summary>
        /// The stored snapshot is overwritten with the full current listing even on a partial
        /// update, so the next partial update compares against this call (unless it failed, see
        /// GlobRIPFolder) and not against the last full glob.
        /// </summary>
        private static FileInfo[] GetFilteredRIPFiles(string pathToRIP, ExperimentalData2 edo2, GlobParameters globParameters)
        {
            // Lists the folder through FileUtilities; for MiniOpticon the files in the Logs
            // subfolder are appended, so they are snapshotted and compared too.
            FileInfo[] filesInRIP = PriviNor.Common.FileUtilities.GetFolderContents(pathToRIP);
            if (globParameters.InstrumentType == RIPFolderInstrumentType.MiniOpticon)
            {
                // add the Logs folder as a special case for Opticon: the diagnostic log is placed there
                AddMiniOpticonLogsToFilesInRIP(pathToRIP, ref filesInRIP);
            }

            FileInfo[] filteredFiles = filesInRIP; // initial assumption (for Full Glob)
            if (globParameters.GlobType == GlobType.PartialUpdate)
            {
                // For example, an old listing with read1 and read2 and a current one where read2
                // was rewritten and read3 added returns read2 and read3.
                filteredFiles = FindChangedFiles(filesInRIP, edo2.FilesInRIP);
            }
            edo2.FilesInRIP = filesInRIP;
            return filteredFiles;
        }

        /// <summary>
        /// Matches files by full path: a file counts as changed when it is new or its LastWriteTime
        /// differs from the stored one. Files that disappeared are not reported, and if the old
        /// list repeats a path, its last entry is the one compared.
        /// </summary>
        private static FileInfo[] FindChangedFiles(FileInfo[] currentFiles, FileInfo[] previousFiles)
        {
            Dictionary<string, FileInfo> previousFilesRIP = new Dictionary<string, FileInfo>();
            foreach (FileInfo fi in previousFiles)
            {
                previousFilesRIP[fi.FullName] = fi;
            }

            FileInfo matchingPreviousFile;

            List<FileInfo> filteredFiles = new List<FileInfo>();
            foreach (FileInfo currentFile in currentFiles)
            {
                if (previousFilesRIP.TryGetValue(currentFile.FullName, out matchingPreviousFile))
                {
                    if (matchingPreviousFile.LastWriteTime != currentFile.LastWriteTime)
                    {
                        filteredFiles.Add(currentFile);
                    }
                }
                else
                {
                    // new file that didn't exist previously
                    filteredFiles.Add(currentFile);
                }
            }

            return filteredFiles.ToArray();
        }


        /// <summary>
        /// Returns success whether or not the Logs folder exists, and only its top-level files are
        /// added.
        /// </summary>
        private static  PriviNor.Common.Results AddMiniOpticonLogsToFilesInRIP(string pathToRIP, ref FileInfo []filesInRIP)
        {
            string mjrLogPath = System.IO.Path.Combine(pathToRIP, c_MiniOpticonLogsFolderName);

            if (!System.IO.Directory.Exists(mjrLogPath))
            {
                return new PriviNor.Common.Results(true);
            }

            DirectoryInfo  mjrDirInfo = new DirectoryInfo(mjrLogPath);

            FileInfo[] mjrLogFiles = mjrDirInfo.GetFiles();

            // A new array is built because arrays cannot grow; root files come first, then the
            // Logs files.
            List<FileInfo> extendedFilesInRip = new List<FileInfo>(filesInRIP);
            foreach (FileInfo file in mjrLogFiles)
            {
                extendedFilesInRip.Add(file);
            }

            filesInRIP = extendedFilesInRip.ToArray();


            return new PriviNor.Common.Results(true);
        }

        /// <summary>
        /// A missing protocol is a failure; a file with the native extension is read through
        /// PersistenceUtility, one with the MJ extension through the V31 reader and then converted.
        /// </summary>
        static Results LoadProtocolFileFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out Protocol2 protocol)
        {
            protocol = null;
            FileInfo fileInfo = GetProtocolFile(filesInRIP);
            if (fileInfo == null)
            {
                Results noProtocolResults = new Results(false);
                noProtocolResults.Message = PriviNor.PCR.Glob.Resources.NonExistentProtocolFile;
                return noProtocolResults;
            }
            // Substring(1) drops the leading dot that FileInfo.Extension includes.
            if (String.Compare(fileInfo.Extension.Substring(1), PersistenceUtility.ProtocolFileExtension, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                protocol = (Protocol2)PersistenceUtility.PersistableDataStoreRead(fileInfo.FullName, typeof(Protocol2));
            }
            else if (fileInfo.Extension.Substring(1) == PersistenceUtility.MJProtocolFileExtension)
            {
                MJProtocolOMFileSystemV31 reader = new MJProtocolOMFileSystemV31();
                MJProtocol mjProtocol = reader.LoadFile(fileInfo.FullName);
                if (mjProtocol == null)
                {
                    Results results = new Results(false);
                    results.Message = PriviNor.PCR.Glob.Resources.ProtocolFileLoadFailure;
                    results.MessageBuilder.AppendLine().Append(fileInfo.FullName);
                    return results;
                }

                // The conversion is given an empty int-to-int map.
                protocol = mjProtocol.ConvertToProtocol2(new Dictionary<int, int>());
            }

        
            return new Results(true);
        }

        /// <summary>
        /// Returns the first file in listing order whose extension, without its dot, matches the
        /// protocol extension ignoring case; the length check keeps Substring(1) away from files
        /// with no extension or a bare dot.
        /// </summary>
        internal static FileInfo GetProtocolFile(FileInfo[] fileInfos)
        {
            string protocolFileExtension = PersistenceUtility.ProtocolFileExtension;
            foreach (FileInfo fileInfo in fileInfos)
            {

                if (fileInfo.Extension.Length > 1 &&
                    String.Compare(fileInfo.Extension.Substring(1), protocolFileExtension, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return fileInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// A missing setup is normal on a later partial update, meaning no changed setup file, and
        /// a failure otherwise; a reader that returns null also fails with the file path.
        /// </summary>
        static Results LoadPlateSetupFileFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out PlateSetup2 plateSetup)
        {
            plateSetup = null;
            FileInfo fileInfo = GetPlateSetupFile(filesInRIP);
            if (fileInfo == null )
            {
                if (globParameters.GlobType == GlobType.PartialUpdate && !globParameters.IsInitialPartialUpdate)
                {
                    return new Results(true);
                }

                Results noPlateSetupResults = new Results(false);
                noPlateSetupResults.Message = PriviNor.PCR.Glob.Resources.NonExistentPlateSetupFile;
                return noPlateSetupResults;
            }
            if (String.Compare(fileInfo.Extension.Substring(1), PersistenceUtility.PlateSetupFileExtension, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                plateSetup = (PlateSetup2)PersistenceUtility.PersistableDataStoreRead(fileInfo.FullName, typeof(PlateSetup2));
            }
            else if (fileInfo.Extension.Substring(1) == PersistenceUtility.MJPlateSetupFileExtension)
            {
                MJPlateSetupOMFileSystemV31 reader = new MJPlateSetupOMFileSystemV31();
                MJPlateSetup mjPlateSetup = reader.LoadFile(fileInfo.FullName);
                if (mjPlateSetup == null)
                {
                    Results results = new Results(false);
                    results.Message = PriviNor.PCR.Glob.Resources.PlateSetupFileLoadFailure;
                    results.MessageBuilder.AppendLine().Append(fileInfo.FullName);

                    return results;
                }

                plateSetup = new PlateSetup2(mjPlateSetup);
            }

            return new Results(true);
        }

        /// <summary>
        /// Returns the first file in listing order whose extension, without its dot, matches the
        /// setup extension ignoring case.
        /// </summary>
        internal static FileInfo GetPlateSetupFile(FileInfo[] fileInfos)
        {
            string plateSetupFileExtension = PersistenceUtility.PlateSetupFileExtension;
            foreach (FileInfo fileInfo in fileInfos)
            {
                if (fileInfo.Extension.Length > 0 &&
                    String.Compare(fileInfo.Extension.Substring(1), plateSetupFileExtension, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return fileInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Loads every calibration file for the instrument and stops at the first failure, adding a
        /// heading and the file path; a folder with no calibration files yields an empty list and
        /// success.
        /// </summary>
        internal static Results LoadCalibrationFilesFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out List < CalibrationData> calibrations)
        {
            List < FileInfo > calFiles = GetCalibrationFiles(filesInRIP, globParameters.InstrumentType);
            calibrations = new List<CalibrationData>();

            foreach (FileInfo fileInfo in calFiles)
            {
                CalibrationData calibrationData = null;
                Results results = null;
                if (globParameters.InstrumentType == RIPFolderInstrumentType.MiniOpticon)
                {
                    results = LoadMiniOpticonCalibrationFile(fileInfo, out calibrationData);
                }
                else
                {
                    results = LoadC1000CalibrationFile(fileInfo, out calibrationData);
                }

                if (results.IsFailed())
                {
                    results.MessageBuilder.AppendLine().Append(PriviNor.PCR.Glob.Resources.CalibrationFileLoadFailure).AppendLine().Append(fileInfo.FullName);
                    return results;
                }

                calibrations.Add(calibrationData);

            }
           
            return new Results(true);
        }

        /// <summary>
        /// Bchv2 and Alcedo match no file here, so they get an empty list.
        /// </summary>
        private static List < FileInfo > GetCalibrationFiles(FileInfo[] fileInfos, RIPFolderInstrumentType instrumentType)
        {
            List<FileInfo> fileList = new List<FileInfo>();
            foreach (FileInfo fileInfo in fileInfos)
            {
                if (instrumentType == RIPFolderInstrumentType.MiniOpticon)
                {
                    if (IsMiniOpticonCalibrationFile(fileInfo))
                    {
                        fileList.Add(fileInfo);
                    }
                }
                else if (instrumentType == RIPFolderInstrumentType.C1000)
                {
                    if (IsC1000CalibrationFile(fileInfo))
                    {
                        fileList.Add(fileInfo);
                    }
                }
            }

            return fileList;
        }

        /// <summary>
        /// Recognises a MiniOpticon calibration file by content: the name must contain an
        /// underscore, and the first bytes must spell the dye-file id string.
        /// </summary>
        private static bool IsMiniOpticonCalibrationFile(FileInfo fileInfo)
        {
            if (fileInfo.Name.IndexOf('_') == -1)
            {
                return false;
            }

            string fileLine;
            FileStream fs = null;
            try
            {
                fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                fs.Position = 0;
                // Reads exactly as many bytes as the id string has characters; a shorter file
                // fails the count check and is rejected.
                byte[] byteData = new byte[c_MiniOpticonDyeFileIdString.Length];
                int bytesRead = fs.Read(byteData, 0, c_MiniOpticonDyeFileIdString.Length);
                if (bytesRead != c_MiniOpticonDyeFileIdString.Length)
                {
                    return false;
                }

                System.Text.StringBuilder stringBuilder = new StringBuilder();
                // Each byte is widened directly to a char, so the comparison only matches
                // single-byte text.
                foreach (byte b in byteData)
                {
                    stringBuilder.Append((char)b);
                }
                fileLine = stringBuilder.ToString();
            }
            catch (SystemException)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            if (fileLine.CompareTo(c_MiniOpticonDyeFileIdString) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the extension with its leading dot, as FileInfo returns it, ignoring case.
        /// </summary>
        private static bool IsC1000CalibrationFile(FileInfo fileInfo)
        {
            if (string.Compare(fileInfo.Extension, DyeFolderManager.c_CalibrationFileExtension, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The target object is created first and filled by the reader; on failure it is dropped,
        /// so the caller gets null.
        /// </summary>
        private static Results LoadMiniOpticonCalibrationFile(FileInfo calibrationFile, out CalibrationData calibrationData)
        {
            CalibrationDataOMFileSystemV31 calibrationDataOMFileSystem = new CalibrationDataOMFileSystemV31();
            calibrationData = new CalibrationData();
            Results results = calibrationDataOMFileSystem.ReadFile(calibrationFile.FullName, calibrationData);
            if (results.IsFailed())
            {
                calibrationData = null;
            }
            return results;
        }

        private static Results LoadC1000CalibrationFile(FileInfo calibrationFile, out CalibrationData calibrationData)
        {
            return CalibrationData.LoadC1000IcfCalibrationFile(calibrationFile.FullName, out calibrationData);
        }

        /// <summary>
        /// Public entry that loads plate reads with full-glob settings; DumpRawPlateReadData uses
        /// it.
        /// </summary>
        public static Results LoadPlateReadFilesFromRIP(FileInfo[] filesInRIP, RIPFolderInstrumentType instrumentType, out List<PlateRead> plateReads)
        {
            return LoadPlateReadFilesFromRIP(filesInRIP, new GlobParameters(instrumentType, GlobType.Full), out plateReads);
        }

        /// <summary>
        /// Loads the reads in file-number order and stops at the first failing file, adding a
        /// heading and its path; with no plate-read files the list is empty and the result
        /// succeeds.
        /// </summary>
        private static Results LoadPlateReadFilesFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out List<PlateRead> plateReads)
        {
            List<FileInfo> fileInfos = GetOrderedPlateReadFiles(filesInRIP, globParameters.InstrumentType);

            plateReads = new List<PlateRead>();
            foreach (FileInfo fileInfo in fileInfos)
            {
                PlateRead plateRead = null;
                Results results = null;
                if (globParameters.InstrumentType == RIPFolderInstrumentType.MiniOpticon)
                {
                    results = LoadMiniOpticonPlateReadFile(fileInfo, out plateRead);
                }
                else
                {
                    results = LoadC1000PlateReadFile(fileInfo, out plateRead);
                }
                
                if (results.IsFailed())
                {
                    results.MessageBuilder.AppendLine().Append(PriviNor.PCR.Glob.Resources.PlateReadFileLoadFailure).AppendLine().Append(fileInfo.FullName);
                    return results;
                }
                plateReads.Add(plateRead);
            }

            return new Results(true);
        }

        /// <summary>
        /// Collects plate-read files by the number after the prefix and returns them in ascending
        /// numeric order, skipping gaps; a repeated number keeps the file seen later. For example,
        /// MiniOpticon files read2, read0 and read5 come back as read0, read2, read5.
        /// </summary>
        public static List<FileInfo> GetOrderedPlateReadFiles(FileInfo[] fileInfos, RIPFolderInstrumentType instrumentType)
        {
            System.Collections.Generic.Dictionary<int, FileInfo> plateReadFilesByNumber = new Dictionary<int, FileInfo>();
            int maxStep = -1;

            if (instrumentType == RIPFolderInstrumentType.MiniOpticon)
            {
                foreach (FileInfo fi in fileInfos)
                {
                    // MiniOpticon read files have no extension, and everything after the prefix
                    // must parse as an integer, so a name like readme is skipped.
                    if (fi.Extension.Length == 0)
                    {
                        string name = fi.Name;
                        if (name.StartsWith(c_MiniOpticonPlateReadFilenamePrefix, StringComparison.InvariantCultureIgnoreCase) &&
                            name.Length > c_MiniOpticonPlateReadFilenamePrefix.Length)
                        {
                            string sNumber = name.Substring(c_MiniOpticonPlateReadFilenamePrefix.Length);
                            int number = -1;

                            if (sNumber.Length > 0 && Int32.TryParse(sNumber, out number))
                            {
                                maxStep = Math.Max(number, maxStep);
                                plateReadFilesByNumber[number] = fi;
                            }
                        }
                    }
                }
            }
            else if (instrumentType == RIPFolderInstrumentType.C1000)
            {
                foreach (FileInfo fi in fileInfos)
                {
                    string name = fi.Name;
                    string extension = fi.Extension;
                    if (name.Length > c_C1000PlateReadFilenamePrefix.Length)
                    {
                        bool hasPlatereadPrefix = name.StartsWith(c_C1000PlateReadFilenamePrefix, StringComparison.InvariantCultureIgnoreCase);
                        // Prefix and extension are both checked ignoring case.
                        bool hasPlateReadExtension = String.Compare(extension, Shared.c_DefaultPlateReadExtension, true, System.Globalization.CultureInfo.InvariantCulture) == 0;
                        if (hasPlatereadPrefix)
                        {
                            if (hasPlateReadExtension)
                            {
                                // The number is taken from the name without its extension, so
                                // read12 with the plate-read extension gives 12.
                                string nameWithOutExtension = Path.GetFileNameWithoutExtension(name);
                                if (nameWithOutExtension.Length > c_C1000PlateReadFilenamePrefix.Length)
                                {
                                    string sNumber = nameWithOutExtension.Substring(c_C1000PlateReadFilenamePrefix.Length);
                                    int number = -1;
                                    if (Int32.TryParse(sNumber, out number))
                                    {
                                        maxStep = Math.Max(number, maxStep);
                                        plateReadFilesByNumber[number] = fi; 
                                    }
                                }
                            }
                        }
                    }
                }
            }

            List<FileInfo> fileInfoList = new List<FileInfo>();
            int rangeStart;
            if (instrumentType == RIPFolderInstrumentType.MiniOpticon)
            {
                rangeStart = 0;
            }
            else if (instrumentType == RIPFolderInstrumentType.C1000)
            {
                //C1000 steps are numbered from 1, while MJR steps are numbered 0,1,2,...
                rangeStart = 1;
            }
            else
            {
                rangeStart = 0;
            }
            // Walks every number up to the largest one seen, so the order is numeric and not the
            // listing order; when nothing matched, maxStep is still -1 and the loop does not run.
            for (int i = rangeStart; i <= maxStep; i++)
            {
                FileInfo fi;
                if (plateReadFilesByNumber.TryGetValue(i, out fi))
                {
                    fileInfoList.Add(fi);
                }
            }

            return fileInfoList;
        }

        /// <summary>
        /// On failure the result carries the reader's own error text and plateRead is null.
        /// </summary>
        private static Results LoadMiniOpticonPlateReadFile(FileInfo prInfo, out PlateRead plateRead)
        {
            plateRead = null;
            MJPlateReadOMFileSystemV31 omReader = new MJPlateReadOMFileSystemV31();
            Results result = new Results();
            string errorMsg = string.Empty;
            if (!omReader.ReadFile(prInfo.FullName, prInfo.Name, ref plateRead, ref errorMsg))
            {
                plateRead = null;
                result.SetFailed(errorMsg);
            }
            else
            {
                result.SetSuccess();
            }
            return result ;
        }

        /// <summary>
        /// A null FileInfo returns at once with plateRead null; when deserialising fails, plateRead
        /// is an empty PlateRead rather than null and the result is failed.
        /// </summary>
        public static Results LoadC1000PlateReadFile(FileInfo prInfo, out PlateRead plateRead)
        {
            plateRead = null;
            Results result = new Results();
            if (prInfo == null)
            {
                return result;
            }

            PriviNor.WinCE.PCR.InstrumentData.IO.PlateReadDataBundle plateReadDataBundle;
            string errorMsg;
            if (PriviNor.WinCE.PCR.InstrumentData.IO.PlateReadFileDeserialize(prInfo.FullName, out plateReadDataBundle, out errorMsg))
            {
                plateRead = new PlateRead(plateReadDataBundle);
                result.SetSuccess();
            }
            else
            {
                plateRead = new PlateRead();
                result.SetFailed();
            }
            return result;

        }

        /// <summary>
        /// Groups reads by step, lays each step out as an array indexed by cycle number minus one,
        /// and fills every empty slot with a read interpolated from that step's real reads. The
        /// list is replaced only when at least one read was added or took the slot of another;
        /// otherwise the caller's list is left as it was.
        /// </summary>
        private static Results AddInterpolatedPlateReads(ref List<PlateRead> plateReads, out AuditChangeDetail plateReadsChangeDetail)
        {
            // Stays null unless at least one read is interpolated.
            plateReadsChangeDetail = null;
            StringBuilder cycleIndexString = new StringBuilder();
            StringBuilder stepString = new StringBuilder();
            // Groups reads by StepNumber; within a step they keep their list order.
            Dictionary<int, List<PlateRead>> stepDictionary = new Dictionary<int, List<PlateRead>>();
            foreach (PlateRead plateRead in plateReads)
            {
                if (!stepDictionary.ContainsKey(plateRead.StepNumber))
                {
                    stepDictionary.Add(plateRead.StepNumber, new List<PlateRead>());
                }
                stepDictionary[plateRead.StepNumber].Add(plateRead);
            }


            Dictionary<int, PlateRead[]> stepArrayDictionary = new Dictionary<int, PlateRead[]>();
            bool HasPlateReadsReplaced = false;
            foreach (int stepNumber in stepDictionary.Keys)
            {
                // maxCycle is a zero-based slot index because cycle numbers start at 1: a step
                // whose highest cycle is 40 gets an array of 40 slots.
                int maxCycle = -1;
                foreach (PlateRead plateRead in stepDictionary[stepNumber])
                {
                    if (plateRead.CycleNumber - 1 > maxCycle)//Cycle Number start from 1
                    {
                        maxCycle = plateRead.CycleNumber - 1;
                    }
                }

                // A step whose cycle numbers are all below 1, or whose highest exceeds 10001, ends
                // the method with a failed result and leaves the list and change detail untouched.
                if (maxCycle < 0 || maxCycle > 10000)
                {
                    //THis is safeguard just in case it deadlocks. We don't expect more than 500 cycles.
                    return new Results(false);
                }

                PlateRead[] plateReadArray = new PlateRead[maxCycle + 1];

                for (int index = 0; index < maxCycle + 1; index++)
                {
                    plateReadArray[index] = null;
                }
                foreach (PlateRead plateRead in stepDictionary[stepNumber])
                {
                    // When two reads share a step and cycle, the one later in the list takes the
                    // slot, and the flag forces a rebuild so the earlier one is dropped.
                    HasPlateReadsReplaced |= plateReadArray[plateRead.CycleNumber - 1] != null;
                    plateReadArray[plateRead.CycleNumber - 1] = plateRead;
                }

                stepArrayDictionary[stepNumber] = plateReadArray;

            }

            bool HasInterpolatedPlateReadsAdded = false;

            foreach (int stepNumber in stepArrayDictionary.Keys)
            {
                PlateRead[] plateReadArray = stepArrayDictionary[stepNumber];
                cycleIndexString.Length = 0;
                for (int i = 0; i < plateReadArray.Length; i++)
                {
                    if (plateReadArray[i] == null)
                    {
                        // Interpolated from the step's grouped reads, which on a partial update
                        // can include reads interpolated earlier. For example, a step with cycles
                        // 1, 2 and 4 gets maxCycle 3; slot 2 stays empty and receives an
                        // interpolated read for cycle 3.
                        PlateRead pr = PlateRead.CreateInterpolatedPlateRead(i+1, stepDictionary[stepNumber]);
                        plateReadArray[i] = pr;

                        HasInterpolatedPlateReadsAdded = true;
                        if (cycleIndexString.Length > 0)
                        {
                            cycleIndexString.Append(", ");
                        }
                        cycleIndexString.Append(i + 1);
                    }
                }
                if (cycleIndexString.Length > 0)
                {
                    if (stepString.Length > 0)
                    {
                        stepString.Append(". ");
                    }
                    // Steps are shown one-based, so the example above gives "Step - 1 : Cycles -
                    // 3" for step 0; steps are joined by ". " and cycles by ", ".
                    stepString.AppendFormat("Step - {0} : Cycles - {1}", stepNumber + 1, cycleIndexString.ToString());
                }
            }
            if (!HasInterpolatedPlateReadsAdded && !HasPlateReadsReplaced)
            {
                return new Results(true);
            }

            // The new list runs step after step in dictionary order, each step in cycle order;
            // steps are not sorted here.
            plateReads = new List<PlateRead>();
            foreach (PlateRead[] plateReadArray in stepArrayDictionary.Values)
            {
                plateReads.AddRange(plateReadArray);
            }

            // Only interpolation produces an audit detail; a rebuild caused only by duplicates
            // leaves it null.
            if (stepString.Length > 0)
            {
                plateReadsChangeDetail = new AuditChangeDetail();
                plateReadsChangeDetail.NewValue = stepString.ToString();
                plateReadsChangeDetail.OldValue = string.Empty;
                plateReadsChangeDetail.Description = "Interpolated Plate Reads added for missing plate reads";
                plateReadsChangeDetail.Auditable = AuditableItems.Auditable.PlateRead;
            }
            return new Results(true);
        }

        /// <summary>
        /// A missing stats file gives success with a null vector on any partial update, the first
        /// one included, and a failure on a full glob; a reader that returns null is a failure with
        /// the file path.
        /// </summary>
        static Results LoadMiniOpticonStatsFileFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out PlateThermalCyclerStatusVector statsCollection)
        {
            statsCollection = null;
            FileInfo fileInfo = GetStatsFile(filesInRIP, RIPFolderInstrumentType.MiniOpticon);
            if (fileInfo == null )
            {
                if (globParameters.GlobType == GlobType.PartialUpdate)
                {
                    return new Results(true);
                }

                Results noResults = new Results(false);
                noResults.Message = PriviNor.PCR.Glob.Resources.NonExistentStatsFile;
                return noResults;
            }
            MJPTCStatOMFileSystemV31 reader = new MJPTCStatOMFileSystemV31();
            statsCollection = reader.LoadFile(fileInfo.FullName);
            if (statsCollection == null)
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.StatsFileLoadFailure;
                results.MessageBuilder.AppendLine().Append(fileInfo.FullName);
                return results;
            }

            return new Results(true);
        }

        /// <summary>
        /// Only MiniOpticon has a stats file, found by the exact name "stats" ignoring case; every
        /// other type gets null.
        /// </summary>
        private static FileInfo GetStatsFile(FileInfo[] fileInfos, RIPFolderInstrumentType instrumentType)
        {
            if (instrumentType == RIPFolderInstrumentType.MiniOpticon)
            {
                foreach (FileInfo fileInfo in fileInfos)
                {
                    if (String.Compare("stats", fileInfo.Name, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        return fileInfo;
                    }
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Other instrument types leave the result failed and the list null.
        /// </summary>
        static PriviNor.Common.Results LoadRunLogFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out List<DiagnosticsLogItem> runLogItems)
        {
            PriviNor.Common.Results results = new Results(false);
            switch (globParameters.InstrumentType)
            {
                case RIPFolderInstrumentType.C1000:
                    results = GetRunLogItemsForC1000(filesInRIP, out runLogItems);
                    break;
                case RIPFolderInstrumentType.MiniOpticon:
                    results = GetRunLogItemsForMiniOpticon(filesInRIP, out runLogItems);
                    break;
                default:
                    runLogItems = null;
                    break;
            }

            if (results.IsFailed())
            {
                return results;
            }

            return new Results(true);
        }

        /// <summary>
        /// Looks for the file named by Rip.c_C1000RunLogFilename, just as the C1000 version does;
        /// the first match is read as diagnostics XML, and no match leaves an empty list with
        /// success.
        /// </summary>
        private static Results GetRunLogItemsForMiniOpticon(FileInfo[] filesInRIP, out List<DiagnosticsLogItem> runLogItems)
        {
            runLogItems = new List<DiagnosticsLogItem>();
            DiagnosticsLogItem[] items ;

            foreach (FileInfo fI in filesInRIP)//extra Search is to Find the MJR RunItems file
            {
                if (String.Compare(fI.Name, Rip.c_C1000RunLogFilename, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    items = DiagnosticsXMLReader.ReadDiagnosticsFile(fI.FullName);
                    runLogItems = new List<DiagnosticsLogItem>(items) ;
                    break;
                }
            }

            
            return new Results(true);
        }

        /// <summary>
        /// Reads the first file with the run-log name as diagnostics XML; no such file gives an
        /// empty list and success.
        /// </summary>
        private static Results GetRunLogItemsForC1000(FileInfo[] filesInRIP, out List<DiagnosticsLogItem> runLogItems)
        {
            runLogItems = new List<DiagnosticsLogItem>();
            DiagnosticsLogItem[] items ;

            foreach (FileInfo fI in filesInRIP)//extra Search is to Find the MJR RunItems file
            {
                if (String.Compare(fI.Name, Rip.c_C1000RunLogFilename, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    items = DiagnosticsXMLReader.ReadDiagnosticsFile(fI.FullName);
                    runLogItems = new List<DiagnosticsLogItem>(items) ;
                    break;
                }
            }

            
            return new Results(true);
        }

        /// <summary>
        /// Glob data is parsed from the XML text of the file named by Shared.c_GlobDataFileName;
        /// only a missing file produces failure, which LoadRIPFolder ignores.
        /// </summary>
        private static PriviNor.Common.Results LoadGlobDataFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out GlobData globData)
        {
            globData = null;
            FileInfo globDataFile = GetGlobDataFile(filesInRIP);
            if (globDataFile != null)
            {
                string xmlData = File.ReadAllText(globDataFile.FullName);
                globData = new GlobData();
                globData.FromXml(xmlData);
            }
            if (globData == null)
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.NonExistentGlobData;
                return results;
            }

            return new Results(true);
        }

        internal static FileInfo GetGlobDataFile(FileInfo[] fileInfos)
        {
            string globDataFileName = Shared.c_GlobDataFileName;
            foreach (FileInfo fileInfo in fileInfos)
            {
                if (String.Compare(fileInfo.Name, globDataFileName, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return fileInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// The whole device-properties file is kept as text; a missing file and an empty one both
        /// fail, and the caller treats either as absent data.
        /// </summary>
        static Results LoadOpticalHeadDataFromRIP(FileInfo[] filesInRIP, GlobParameters globParameters, out string OHCalData)
        {
            OHCalData = string.Empty;
            foreach (FileInfo fileInfo in filesInRIP)
            {
                if (String.Compare(fileInfo.Name, Shared.c_DevicePropertiesFileName, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    OHCalData = File.ReadAllText(fileInfo.FullName);
                    break;
                }
            }
            if (string.IsNullOrEmpty(OHCalData))
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.NonExistentOHCalData;
                return results;
            }
            return new Results(true);
        }

        #region Miscellaneous

        /// <summary>
        /// The first file with the run-report name is read whole; empty text counts as missing.
        /// </summary>
        static Results LoadRunReport(FileInfo[] filesInRIP, GlobParameters globParameters, out string runReport)
        {
            runReport = string.Empty;
            foreach (FileInfo fileInfo in filesInRIP)
            {
                if (String.Compare(fileInfo.Name, Rip.c_ThermalCyclerRunReportFilename, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    runReport = File.ReadAllText(fileInfo.FullName);
                    break;
                }
            }
            if (string.IsNullOrEmpty(runReport))
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.NonExistentRunReportFile;
                return results;
            }
            return new Results(true);
        }

        /// <summary>
        /// Run info is read through RunInfo.Read; a null return counts as missing, the same as
        /// having no file.
        /// </summary>
        internal static Results LoadRunInfo(FileInfo[] filesInRIP, GlobParameters globParameters, out PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo)
        {
            runInfo = null;
            foreach (FileInfo fileInfo in filesInRIP)
            {
                if (String.Compare(fileInfo.Name, Shared.c_RunInfoFileName, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    runInfo = PriviNor.WinCE.PCR.RemoteCommands.RunInfo.Read(fileInfo.FullName);
                    break;
                }
            }
            if (runInfo == null)
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.NonExistentRunInfo;
                return results;
            }
            return new Results(true);
        }

        /// <summary>
        /// Well factors come from the file with the name CommApi defines; a missing file fails,
        /// which LoadRIPFolder ignores and PopulateEdo2 may log for a 384-well plate.
        /// </summary>
        internal static Results LoadWellFactors(FileInfo[] filesInRIP, GlobParameters globParameters, out WellFactorsCollection wellFactors)
        {
            wellFactors = null;
            foreach (FileInfo fileInfo in filesInRIP)
            {
                if (String.Compare(fileInfo.Name, PriviNor.WinCE.PCR.RemoteCommands.CommApi.c_WellFactorsDataFileName, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    wellFactors = WellFactorsCollection.CreateFromFile(fileInfo.FullName);
                    break;
                }
            }
            if (wellFactors == null)
            {
                Results results = new Results(false);
                results.Message = "Glob could not find the Well Factors file in the RIP folder.";
                return results;
            }
            return new Results(true);
        }

        #endregion


        /// <summary>
        /// Rewrites each read's StepNumber in place, from a run-definition step to a protocol step,
        /// using the protocol's mapping; for MiniOpticon the mapping is built with the first step
        /// removed. The result is always success.
        /// </summary>
        static private Results RemapPlateReadStepNumbers(RIPFolderInstrumentType instrumentType, List<PlateRead> plateReads, Protocol2 protocol)
        {
            Results results = new Results(true);
            bool removeFirstStep = (instrumentType == RIPFolderInstrumentType.MiniOpticon) ; //Mo protocol needs first step removed
            ProtocolStepMapper protocolStepToRunDefinitionStepMapping ;
            protocolStepToRunDefinitionStepMapping = protocol.GetRunDefinitionToProtocolStepMapping( removeFirstStep );
            foreach (PlateRead pr in plateReads)
            {
                pr.StepNumber = protocolStepToRunDefinitionStepMapping.ProtocolStepFromRunDefinitionStep(pr.StepNumber);
            }
            return results;
        }

        /// <summary>
        /// Fetches the master fluorophor list from the ReferenceDataService registered with the
        /// ServiceProvider; both glob branches need it to build their calibration collection.
        /// </summary>
        public static Fluorophor[] GetMasterFluorList()
        {

                ServiceProvider serviceProvider = ServiceProvider.GetInstance();
                ReferenceDataService referenceDataService = (ReferenceDataService)serviceProvider.GetService(typeof(ReferenceDataService));

                return referenceDataService.GetMasterFluors();
        }

        /// <summary>
        /// Writes the full paths of the given files, one per line, to the first free
        /// globberfilesN.txt in the RIP folder, counting N from 1; with globberfiles1.txt present,
        /// the next dump goes to globberfiles2.txt. Any exception is swallowed, so a failed dump
        /// never fails the glob.
        /// </summary>
        private static void DumpListOfFilesInRip(string pathToRIP, FileInfo[] filesInRIP)
        {
            try
            {
                StringBuilder str = new StringBuilder();
                foreach (FileInfo file in filesInRIP)
                {
                    str.AppendLine(file.FullName);
                }
                int i = 0;
                string fileName;
                string fullFileName;
                do
                {
                    i++;
                    fileName = "globberfiles" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".txt";
                    fullFileName = System.IO.Path.Combine(pathToRIP, fileName);
                } while (System.IO.File.Exists(fullFileName));
                System.IO.File.WriteAllText(fullFileName, str.ToString());
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Loads plate reads from the folder's top-level files only, without the Logs folder or any
        /// filtering, and writes them to outputPath as comma-separated text; the reads are neither
        /// interpolated nor remapped.
        /// </summary>
        public static PriviNor.Common.Results DumpRawPlateReadData(string ripPath, string outputPath, RIPFolderInstrumentType instrumentType)
        {
            if (Path.IsPathRooted(ripPath) == false)
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.NonRootedRIPFolder;
                results.MessageBuilder.AppendLine().Append(ripPath);
                return results;
            }

            if (Directory.Exists(ripPath) == false)
            {
                Results results = new Results(false);
                results.Message = PriviNor.PCR.Glob.Resources.NonExistentRIPFolder;
                results.MessageBuilder.AppendLine().Append(ripPath);
                return results;
            }

            DirectoryInfo  ripDir = new DirectoryInfo(ripPath);
            FileInfo[] filesInRIP = ripDir.GetFiles();
            List<PlateRead> plateReads = null;
            Results loadResults = LoadPlateReadFilesFromRIP(filesInRIP, instrumentType, out plateReads);

            if (loadResults.IsFailed())
            {
                return loadResults ;
            }

            string[,] plateReadMatrix ;
            Results createResults = CreateRawPlateReadData(plateReads, out plateReadMatrix);
            if (createResults.IsFailed())
            {
                return createResults;
            }

            StringBuilder str = new StringBuilder();
            // The text is transposed against the matrix: each output line is one matrix column, so
            // a line holds one step, well and channel followed by its value for each cycle, and
            // the first line holds the cycle labels. Every field, including the last on a line, is
            // followed by a comma.
            for (int j = 0; j < plateReadMatrix.GetLength(1); j++)
            {
                for (int i = 0; i < plateReadMatrix.GetLength(0); i++)
                {
                    str.Append(plateReadMatrix[i,j]);
                    str.Append(',');
                }
                str.AppendLine();

            }

            System.IO.File.WriteAllText(outputPath, str.ToString());

            return new Results(true);
        }

        /// <summary>
        /// Builds a matrix with three header rows (step, well, channel) and one row per cycle;
        /// column 0 holds cycle labels, and each step takes wells times channels columns, sized
        /// from the first read. For example, two steps, 48 wells, 2 channels and 40 cycles give 43
        /// rows and 193 columns.
        /// </summary>
        private static Results CreateRawPlateReadData(List<PlateRead> plateReads, out string[,] outputMatrix)
        {
            // An empty list gives a one-cell table holding the no-data text and still counts as
            // success.
            if (plateReads.Count == 0)
            {
                outputMatrix = new string[1, 1];
                outputMatrix[0, 0] = Resources.NoRawPlatereadData;
                return new Results(true);
            }

            int maxCycle = 0;

            Dictionary<int, List<PlateRead>> stepDictionary = new Dictionary<int, List<PlateRead>>();
            foreach (PlateRead plateRead in plateReads)
            {
                if (!stepDictionary.ContainsKey(plateRead.StepNumber))
                {
                    stepDictionary.Add(plateRead.StepNumber, new List<PlateRead>());
                }
                stepDictionary[plateRead.StepNumber].Add(plateRead);
                // A cycle number of 0 is changed to 1 on the read itself, so it shares a row with
                // cycle 1, and the change stays on the caller's reads.
                if ( plateRead.CycleNumber == 0)
                {
                    plateRead.CycleNumber = 1;
                }
                if (plateRead.CycleNumber > maxCycle)
                {
                    maxCycle = plateRead.CycleNumber;
                }
            }

            int nSteps = stepDictionary.Count;
            int nChannels = plateReads[0].ChannelCount;
            int nWells = plateReads[0].WellsCount;

            int nEntriesPerWell= nChannels ;
            int nEntriesPerStep = nWells * nEntriesPerWell    ;
            int extraRows = 3 ; //Columns for the Step, Well and Channel
            int stepStartColumn = 1 ;
            int numRows = maxCycle + extraRows;
            int numCols = nEntriesPerStep * nSteps + stepStartColumn;

            outputMatrix = new string[numRows, numCols];
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    outputMatrix[i, j] = "";
                }
            }

            //Add Cycle Header 
            for (int i = 0; i < maxCycle; i++)
            {
                outputMatrix[i + extraRows, 0] = Resources.RawPlatereadDataCycleHeader + " " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)  ;
            }

            //Add Step Header
            List<int> steps = new List<int>();
            foreach (int key in stepDictionary.Keys)
            {
                steps.Add(key);
            }
            // Steps are sorted so their columns run in ascending order; the step header shows the
            // raw step number, while wells and channels are labelled from 1.
            steps.Sort();


            int stepIndex = 0;

            foreach (int key in steps)
            {
                int stepStart = stepStartColumn + stepIndex * nEntriesPerStep;
                outputMatrix[0, stepStart] = Resources.RawPlatereadDataStepHeader + " " + key.ToString(System.Globalization.CultureInfo.InvariantCulture);
                List<PlateRead> stepPlateReads = stepDictionary[key];

                for (int iWell = 0; iWell < nWells; iWell++)
                {
                    int wellStart = stepStart + iWell * nEntriesPerWell;
                    outputMatrix[1, wellStart] = Resources.RawPlatereadDataWellHeader + " " + (iWell + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

                    for (int iChannel = 0; iChannel < nChannels; iChannel++)
                    {
                        int channelCol = wellStart + iChannel;
                        outputMatrix[2, channelCol] = Resources.RawPlatereadDataChannelHeader + " " + (iChannel + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        foreach (PlateRead plateRead in stepPlateReads)
                        {
                            // Each value goes to its cycle's row; if two reads share a step and
                            // cycle, the later one overwrites the cell.
                            int row = plateRead.CycleNumber - 1 + extraRows;
                            // GetWellAvg is called with the channel index first, then the well
                            // index.
                            outputMatrix[row, channelCol] = plateRead.GetWellAvg(iChannel, iWell).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                }

                stepIndex++;
            }

            return new Results(true);
        }

    }
}
