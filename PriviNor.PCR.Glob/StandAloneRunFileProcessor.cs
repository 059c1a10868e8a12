/*
 * Unpacks a zipped run file into its own temporary folder and makes the run data there available:
 * run info, protocol, plate setup, and a datafile built from the folder. The constructor unzips
 * first, then adds a protocol file and a glob data file when the archive lacks them. Each step
 * that writes or deletes a file resets the cached folder listing, so the next lookup scans the
 * folder again. Calibrations are loaded once per instance and shared by default-plate creation and
 * plate validation. Dispose deletes the folder, so callers should dispose every instance they
 * create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PriviNor.WinCE.PCR.RemoteCommands;
using PriviNor.WinCE.PCR.InstrumentData;
using PriviNor.Common;
using PriviNor.Persistence;
using PriviNor.WinCE.Persistence;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.Machine;
using PriviNor.PCR.Data.ExperimentalDataNS;

namespace PriviNor.PCR.Glob
{
    public class StandAloneRunFileProcessor : IDisposable
    {
        #region Constructors and destructors

        /// <summary>
        /// Keeps every instance tied to an unpacked run file.
        /// </summary>
        private StandAloneRunFileProcessor()
        {
        }

        /// <summary>
        /// If unzipping throws, the exception leaves directly, and the temporary path field is
        /// still empty at that point.
        /// </summary>
        public StandAloneRunFileProcessor(string runFilePath)
        {
            m_StandaloneRunFilePath = runFilePath;
            UnpackZippedRip(runFilePath);
            try
            {
                PopulateRip();
            }
            catch
            {
                // No instance reaches the caller, so the unpacked folder is removed here.
                Dispose();
                // A bare throw keeps the original exception and stack trace after cleanup.
                throw;
            }
        }

        #endregion // Constructors and destructors

        #region Public members

        /// <summary>
        /// Each call reloads run info from the current folder listing with C1000, full-glob
        /// parameters. A null result becomes a FileNotFoundException that carries the loader's
        /// message. Several private steps call this, including the protocol repair during
        /// construction.
        /// </summary>
        public RunInfo GetRunInfo()
        {
            RunInfo runInfo;
            var result = Glob.LoadRunInfo(GetTemporaryRipContents(), new Glob.GlobParameters(Glob.RIPFolderInstrumentType.C1000, Glob.GlobType.Full), out runInfo);
            if (runInfo == null)
            {
                throw new FileNotFoundException(result.Message);
            }

            return runInfo;
        }

        /// <summary>
        /// Returns null when the folder holds no protocol file. After construction one normally
        /// exists, because EnsureProtocolExists writes one if it is missing.
        /// </summary>
        public Protocol2 GetProtocol()
        {
            FileInfo protocolFile = Glob.GetProtocolFile(GetTemporaryRipContents());
            if(protocolFile == null)
            {
                return null;
            }

            return (Protocol2)PersistenceUtility.PersistableDataStoreRead(protocolFile.FullName, typeof(Protocol2));
        }

        public bool ContainsPlateSetup()
        {
            return (Glob.GetPlateSetupFile(GetTemporaryRipContents()) != null);
        }


        public PlateSetup2 GetPlateSetup()
        {
            FileInfo plateSetupFile = Glob.GetPlateSetupFile(GetTemporaryRipContents());
            if (plateSetupFile == null)
            {
                return null;
            }

            return (PlateSetup2)PersistenceUtility.PersistableDataStoreRead(plateSetupFile.FullName, typeof(PlateSetup2));
        }

        /// <summary>
        /// The plate is read and validated against cached calibrations and run info. Only a valid
        /// plate replaces the existing plate setup file. The result is returned whether or not the
        /// plate was added.
        /// </summary>
        public ValidatePlateResult AddPlateSetup(string plateSetupPath)
        {
            PlateSetup2 plate = (PlateSetup2)PersistenceUtility.PersistableDataStoreRead(plateSetupPath, typeof(PlateSetup2));
            ValidatePlateResult validateResult = ValidatePlate(plate);
            if (validateResult.IsValid)
            {
                RemoveCurrentPlateSetupFromTempRip();
                AddFileToRIP(plateSetupPath);
            }

            return validateResult;
        }

        /// <summary>
        /// The generated plate is written as DefaultPlate and replaces any plate setup file already
        /// in the folder.
        /// </summary>
        public void AddDefaultPlateSetup()
        {
            PlateSetup2 defaultPlate = GetDefaultPlate();
            AddPlateToRIP(defaultPlate);
        }

        /// <summary>
        /// Builds from the temporary folder rather than the zipped file, so plate setup changes
        /// made through this instance end up in the datafile.
        /// </summary>
        public Results CreateDatafile(string datafilePath)
        {
            return Glob.CreateDatafileFromRIPFolder(m_TemporaryRipPath, datafilePath, Glob.RIPFolderInstrumentType.C1000);
        }

        #endregion // Public members

        #region Private members

        private void AddFileToRIP(string filePath)
        {
            // Keeps the source file name and overwrites a file of the same name. Clearing the
            // cache makes the next listing include the copy.
            File.Copy(filePath, Path.Combine(m_TemporaryRipPath, Path.GetFileName(filePath)), true);
            m_TempRipFolderContents = null;
        }

        private PlateSetup2 GetDefaultPlate()
        {
            // Calibrations load only on first use and are then reused, so calibration files added
            // to the folder later are not seen. ValidatePlate fills the same cache.
            if (m_CalibrationCollectionCache == null)
            {
                // Load the calibration files
                List<CalibrationData> calibrations;
                Glob.LoadCalibrationFilesFromRIP(GetTemporaryRipContents(), new Glob.GlobParameters(Glob.RIPFolderInstrumentType.C1000, Glob.GlobType.Full), out calibrations);
                m_CalibrationCollectionCache = new CalibrationCollection(calibrations, (Fluorophor[])null);
            }

            // Get the run info
            RunInfo runInfo = this.GetRunInfo();
            return PlateSetupUtility.GetDefaultPlate(runInfo, m_CalibrationCollectionCache);
        }

        private void AddPlateToRIP(PlateSetup2 plate)
        {
            // Removing the old plate first leaves the new file as the only plate setup for
            // Glob.GetPlateSetupFile to find.
            RemoveCurrentPlateSetupFromTempRip();

            string plateFile = Path.Combine(m_TemporaryRipPath, "DefaultPlate." + PersistenceUtility.PlateSetupFileExtension);
            PersistenceUtility.PersistableDataStoreWrite(plate, plateFile, false, typeof(PlateSetup2));
            m_TempRipFolderContents = null;
        }

        private void UnpackZippedRip(string zippedRipPath)
        {
            // Returns early once a folder has been unpacked for this instance.
            if (!String.IsNullOrEmpty(m_TemporaryRipPath))
            {
                return;
            }

            m_TemporaryRipPath = String.Empty;

            string appname = "zpcr";

            // A new GUID gives each instance a distinct folder, named "zpcr." plus the GUID, under
            // the application temp directory. Separate processors therefore never share files.
            string newtempdir = System.Guid.NewGuid().ToString();
            string path = Path.Combine(ApplicationPath.TempDirectory, (appname + "." + newtempdir));

            IZipEngine zipEngine = new XceedZip();
            
            // A false result raises ApplicationException. The path field then stays empty, so
            // Dispose has nothing to delete.
            bool unzipSuccessful = zipEngine.ExtractAllFromZipFile(zippedRipPath, path);
            if (!unzipSuccessful)
            {
                throw new ApplicationException("Failed to decompress ZPCR.");
            }

            // The path is assigned only after extraction succeeds.
            m_TemporaryRipPath = path;
        }

        /// <summary>
        /// The listing is cached until a writer sets the field to null. Code that changes the
        /// folder without resetting the cache would read stale contents.
        /// </summary>
        private FileInfo[] GetTemporaryRipContents()
        {
            if (m_TempRipFolderContents == null)
            {
                m_TempRipFolderContents = FileUtilities.GetFolderContents(m_TemporaryRipPath);
            }

            return m_TempRipFolderContents;
        }

        private void PopulateRip()
        {
            // The protocol is checked first, then glob data. Both may call GetRunInfo, which needs
            // the run info file from the archive.
            EnsureProtocolExists();
            EnsureGlobDataExists();
        }

        // For ZPCRs created on the instrument, there should already be a protocol file, and we shouldn't need to do anything here.
        private void EnsureProtocolExists()
        {
            FileInfo[] contents = GetTemporaryRipContents();
            if ((Glob.GetProtocolFile(contents) != null))
            {
                // There's already a protocol, so there's nothing to do.
                return;
            }
            // The ZPCR has no protocol, so we need to create one.
            const string unserializeDefaultDataChecksum = "";
            const string protocolChecksum = "";
            PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo = this.GetRunInfo();
            // When no protocol file exists, the protocol is rebuilt from the run definition stored
            // in run info.
            PriviNor.WinCE.PCR.InstrumentData.Protocol2 protocol = PriviNor.WinCE.PCR.InstrumentData.Protocol2.UnserilizeRunDefinition(runInfo.RunDefinition);
            IPersistableHeader header = PersistenceUtility.CreateStaticPersistableHeader(unserializeDefaultDataChecksum, protocolChecksum, PersistenceUtility.GetEDOVersion(PersistenceUtility.PersistenceVersion.Unknown), PersistenceUtility.GetProtocolTag());
            PersistableIdentifier identifier = new PersistableIdentifier();
            protocol.Header = header;
            protocol.Identifier = identifier;
            // Set the file path.
            string protocolFilename;
            // Directory and extension are stripped from the recorded protocol path, and the name
            // is made legal. If that throws, or no name is recorded, the resource fallback name is
            // used.
            if (!string.IsNullOrEmpty(runInfo.ProtocolFile))
            {
                try
                {
                    protocolFilename = Path.GetFileNameWithoutExtension(runInfo.ProtocolFile);
                    protocolFilename = FileUtilities.GetLegalFilenameFromPotentiallyIllegalFilename(protocolFilename);
                }
                catch
                {
                    protocolFilename = Resources.UnknownProtocolFilename;
                }
            }
            else
            {
                protocolFilename = Resources.UnknownProtocolFilename;
            }
            string filePath = Path.Combine(m_TemporaryRipPath, protocolFilename);
            // The base name has no extension at this point, so the protocol extension is normally
            // appended. For example, "MyRun" becomes "MyRun." plus the extension.
            if (Path.GetExtension(filePath) != PersistenceUtility.ProtocolFileExtension)
            {
                filePath = filePath + "." + PersistenceUtility.ProtocolFileExtension;
            }
            // Write the file.
            PersistenceUtility.PersistableDataStoreWrite(protocol, filePath, false, typeof(PriviNor.WinCE.PCR.InstrumentData.Protocol2));
            // Resets the cache so the new protocol file is visible to later lookups.
            m_TempRipFolderContents = null;
        }

        private void EnsureGlobDataExists()
        {
            if(ContainsGlobData())
            {
                return;
            }

            PriviNor.WinCE.PCR.RemoteCommands.RunInfo runInfo = this.GetRunInfo();
            GlobData globData = new GlobData();
            // Glob data is seeded from run info notes and sample id, with an empty third value and
            // an unknown experiment type.
            globData.Init(runInfo.Notes, runInfo.SampleId, string.Empty, ExperimentalDataConventions.PCRExperimentType.Unknown);

            string globDataFile = Path.Combine(m_TemporaryRipPath, Shared.c_GlobDataFileName);
            // Written as XML text under the shared glob data file name, where Glob.GetGlobDataFile
            // looks for it.
            File.WriteAllText(globDataFile, globData.ToXml());
            m_TempRipFolderContents = null;
        }

        private bool ContainsGlobData()
        {
            return (Glob.GetGlobDataFile(GetTemporaryRipContents()) != null);
        }

        private ValidatePlateResult ValidatePlate(PlateSetup2 plateSetup)
        {
            // Fills the same lazy calibration cache that GetDefaultPlate uses.
            if (m_CalibrationCollectionCache == null)
            {
                // Load the calibration files
                List<CalibrationData> calibrations;
                Glob.LoadCalibrationFilesFromRIP(GetTemporaryRipContents(), new Glob.GlobParameters(Glob.RIPFolderInstrumentType.C1000, Glob.GlobType.Full), out calibrations);
                m_CalibrationCollectionCache = new CalibrationCollection(calibrations, (Fluorophor[])null);
            }

            RunInfo runInfo = this.GetRunInfo();

            return PlateSetupUtility.ValidatePlate(plateSetup, m_CalibrationCollectionCache, runInfo);
        }

        private void RemoveCurrentPlateSetupFromTempRip()
        {
            FileInfo plateSetupFile = Glob.GetPlateSetupFile(GetTemporaryRipContents());
            if (plateSetupFile == null)
            {
                return;
            }

            // Attributes are cleared first because File.Delete throws on a read-only file.
            FileUtilities.RemoveFileAttributesForWrite(plateSetupFile.FullName);
            File.Delete(plateSetupFile.FullName);
            m_TempRipFolderContents = null;
        }

        #endregion //Private members

        #region IDisposable Members

        /// <summary>
        /// Exceptions are swallowed, so a call from the constructor's catch block cannot hide the
        /// original error. Once the path is cleared, further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!String.IsNullOrEmpty(m_TemporaryRipPath))
            {
                try
                {
                    if (Directory.Exists(m_TemporaryRipPath))
                    {
                        // Directory.Delete fails on read-only files, so attributes are cleared on
                        // every listed file first.
                        FileInfo[] fileInfos = FileUtilities.GetFolderContents(m_TemporaryRipPath);
                        foreach (FileInfo fileInfo in fileInfos)
                        {
                            FileUtilities.RemoveFileAttributesForWrite(fileInfo.FullName);
                        }

                        Directory.Delete(m_TemporaryRipPath, true);
                        // The path is cleared only after a successful delete, so a failed attempt
                        // leaves it set for a later call.
                        m_TemporaryRipPath = String.Empty;
                    }
                }
                catch
                {
                }
            }
        }

        #endregion // IDisposable Members

        #region Private data

        private string m_StandaloneRunFilePath = String.Empty;
        private string m_TemporaryRipPath = String.Empty;
        /// <summary>
        /// Cached listing of the temporary folder. Null means it must be rescanned.
        /// </summary>
        private FileInfo[] m_TempRipFolderContents = null;
        /// <summary>
        /// Built lazily from the calibration files in the folder. Used for both default plates and
        /// plate validation.
        /// </summary>
        private PriviNor.PCR.Data.ExperimentalData2.CalibrationCollection m_CalibrationCollectionCache = null;
        #endregion // Private data
    }
}
