/*
 * Runs PCR data analysis outside an interactive session: an instance packs an experiment data
 * object and flags for its file type and melt mode into a shared dictionary, builds a
 * DataAnalysisEngine over it, queues analysis scenarios and blocks until the engine's completion
 * callback fires. The static entry points load or accept that data object, run one such instance,
 * count the error events it collected, and then read gene expression or high resolution melt
 * results out of the finished engine by well-known object names. After reading, they abort and
 * clear the engine's work queue. Static helpers map file extensions, data object types and
 * FileType values onto each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Threading;
using PriviNor.Common;
using PriviNor.Common.DiagnosticsLogger;
using PriviNor.PCR.Analysis;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.Persistence;

namespace Cfx96DriverLoader
{
    public class PriviNorCfx96StandaloneAnalyzeEngine
    {
        /// Enumeration of analysis file types
        public enum FileType
        {
            Unassigned,
            OPD,
            ODM,
            TAD,
            PCRD
        };

        static readonly string c_odm = PersistenceUtility.MyiQEDOFileExtension;
        static readonly string c_opd = PersistenceUtility.EDOFileExtension;
        static readonly string c_pcrd = PersistenceUtility.EDO2FileExtension;
        static readonly string c_tad = PersistenceUtility.MJTADFileExtension;
        /// <summary>
        /// Set to -1 in the constructors, so the wait in AnalyzeAllData has no time limit.
        /// </summary>
        readonly int c_TimeOutPeriod;

        PriviNor.PCR.Analysis.QueuedForceDataUpdate.LoadDataCallback m_AccessClientDataCallback;
        DataAccessHelper m_DataAccessHelper;
        DataAnalysisEngine m_DataAnalysisEngine;
        /// <summary>
        /// Collects every error the engine reports during this instance's analysis;
        /// StandAloneAnalyzeFile returns its count to the caller.
        /// </summary>
        List<ErrorReportingEventArgs> m_ErrorReportingObjects;
        ListDictionary m_GlobalData;
        /// <summary>
        /// Static, so each new instance reassigns the single log that all instances share.
        /// </summary>
        static DiagnosticsLog m_Log;
        /// <summary>
        /// Created unsignalled; ComputationCompletedEventHandler sets it, releasing the wait in
        /// AnalyzeAllData.
        /// </summary>
        AutoResetEvent m_WaitObject;

        PriviNorCfx96StandaloneAnalyzeEngine()
        {
            c_TimeOutPeriod = -1;
            m_ErrorReportingObjects = new List<ErrorReportingEventArgs>();
        }

        public PriviNorCfx96StandaloneAnalyzeEngine(FileType fileType, object edo)
            : this(fileType, edo, false)
        {
        }
        /// <summary>
        /// Keys added with null values act as flags the engine can test for presence. Each key is
        /// added once, since ListDictionary.Add throws on a duplicate key. ODM and OPD both set the
        /// same "OPD" flag, and Unassigned sets no file type flag at all.
        /// </summary>
        public PriviNorCfx96StandaloneAnalyzeEngine(FileType fileType, object edo, bool useHrm)
        {
            c_TimeOutPeriod = -1;
            m_ErrorReportingObjects = new List<ErrorReportingEventArgs>();

            m_AccessClientDataCallback = new PriviNor.PCR.Analysis.QueuedForceDataUpdate.LoadDataCallback(ComputationCompletedEventHandler);
            m_WaitObject = new AutoResetEvent(false);

            var globalData = new ListDictionary();

            m_Log = DiagnosticsLogService.GetService.GetDiagnosticsLog(WellKnownLogName.DiagLoggerConfig);

            m_Log.Debug("Log created.");
            m_Log.Debug("Testing_Logger");
            globalData.Add("DiagnosticsLogger", m_Log);

            m_DataAccessHelper = new DataAccessHelper(edo);
            globalData.Add("EDO", edo);
            globalData.Add("DataAccessHelper", m_DataAccessHelper);

            if (useHrm)
            {
                globalData.Add("UseHrm", null);
                globalData.Add("OnlyHrm", null);
            }

            if (fileType.CompareTo(FileType.ODM) == 0 ||
            fileType.CompareTo(FileType.OPD) == 0)
            {
                globalData.Add("OPD", null);
            }
            else if (fileType.CompareTo(FileType.TAD) == 0)
            {
                globalData.Add("TAD", null);
            }
            else if (fileType.CompareTo(FileType.PCRD) == 0)
            {
                globalData.Add("PCRD", null);
            }

            m_DataAnalysisEngine = new DataAnalysisEngine(globalData);
            // The same engine object is added under both "DataAnalysis" and "DataAnalysisEngine",
            // after the engine was built, into the same dictionary instance it was given.
            DataAnalysis dataAnalysis = m_DataAnalysisEngine;

            globalData.Add("DataAnalysis", dataAnalysis);
            globalData.Add("DataAnalysisEngine", m_DataAnalysisEngine);

            m_GlobalData = globalData;

            // Subscribed last, so errors are recorded only for work queued after construction.
            m_DataAnalysisEngine.ErrorReportingEvent += m_DataAnalysisEngine_ErrorReportingEvent;
        }

        /// <summary>
        /// Queues the core, linear baseline correction and well group scenarios, then the
        /// quantification and melt curve scenarios unless their step number is -1. It then starts
        /// an asynchronous update and blocks the calling thread until that update's callback
        /// signals completion.
        /// </summary>
        internal void AnalyzeAllData(string wellGroupGuidString, int quantStepNumber, int meltCurveStepNumber)
        {
            object dummyObject = null; // arguments not needed for core scenario
            m_DataAnalysisEngine.QueueUpScenario(PriviNor.PCR.Analysis.PCR_Constants.ScenarioID.CoreAnalysisEngine,
                                "CoreAnalysisEngine",
                                new object[] {
				dummyObject 
				});

            m_DataAnalysisEngine.QueueUpScenario(PriviNor.PCR.Analysis.PCR_Constants.ScenarioID.BaselineCorrectionScenario,
                                "CoreAnalysisEngine",
                                new object[] {
				PriviNor.PCR.Data.ExperimentalDataNS.ExperimentalDataConventions.PCRBaseLineMode.PCR_BASELINE_MODE_LIN
				});

            // The well group scenario is given the group's name, looked up from its GUID string.
            string wellGroupName = m_DataAccessHelper.GetWellGroupName(wellGroupGuidString);
            m_DataAnalysisEngine.QueueUpScenario(PriviNor.PCR.Analysis.PCR_Constants.ScenarioID.XStoreScenario,
                "MyWellGroups1",
                new object[] {
				wellGroupName
					});

            if (quantStepNumber != -1)
            {
                m_DataAnalysisEngine.QueueUpScenario(PriviNor.PCR.Analysis.PCR_Constants.ScenarioID.PCRQuantScenario,
                    "MyPCRQuant1",
                    new object[] {
				    quantStepNumber
					    });
            }

            if (meltCurveStepNumber != -1)
            {
                m_DataAnalysisEngine.QueueUpScenario(PriviNor.PCR.Analysis.PCR_Constants.ScenarioID.HrmScenario,
                    "MyMeltCurve1",
                    new object[] {
					meltCurveStepNumber
					});
            }

            PriviNor.PCR.Analysis.QueuedForceDataUpdate e = new PriviNor.PCR.Analysis.QueuedForceDataUpdate(
                                                m_GlobalData,
                                                m_AccessClientDataCallback);
            
            e.AsynchUpdate();

            // With a timeout of -1 this waits indefinitely; if the callback never runs, the caller
            // never returns.
            m_WaitObject.WaitOne(c_TimeOutPeriod, false);
        }

        

        void ComputationCompletedEventHandler()
        {
            m_WaitObject.Set();
        }

        /// <summary>
        /// Matches the file name's end case-insensitively. OPD and ODM map to ExperimentalData,
        /// while TAD and PCRD both map to ExperimentalData2. Any other name gives null, which is
        /// then passed on to PersistableDataStoreRead by LoadEdo.
        /// </summary>
        static Type GetEDOType(string fileName)
        {
            Type edoType = null;

            if (fileName.EndsWith(c_opd, StringComparison.InvariantCultureIgnoreCase)
                || fileName.EndsWith(c_odm, StringComparison.InvariantCultureIgnoreCase))
            {
                return typeof(PriviNor.PCR.Data.ExperimentalDataNS.ExperimentalData);
            }

            if (fileName.EndsWith(c_tad, StringComparison.InvariantCultureIgnoreCase))
            {
                return typeof(PriviNor.PCR.Data.ExperimentalData2.ExperimentalData2);
            }

            if (fileName.EndsWith(c_pcrd, StringComparison.InvariantCultureIgnoreCase))
            {
                edoType = typeof(PriviNor.PCR.Data.ExperimentalData2.ExperimentalData2);
            }

            return edoType;
        }

        /// <summary>
        /// Returns the upper-cased extension for the type (upper-cased in the current culture), or
        /// an empty string for Unassigned.
        /// </summary>
        public static string GetFileExtension(FileType fileType)
        {
            string fileExtension = String.Empty;
            if (fileType.CompareTo(FileType.ODM) == 0)
            {
                return PersistenceUtility.MyiQEDOFileExtension.ToUpper().ToString(CultureInfo.InvariantCulture);
            }
            
            else if (fileType.CompareTo(FileType.OPD) == 0)
            {
                return PersistenceUtility.EDOFileExtension.ToUpper().ToString(CultureInfo.InvariantCulture);
            }

            else if (fileType.CompareTo(FileType.TAD) == 0)
            {
                return PersistenceUtility.MJTADFileExtension.ToUpper().ToString(CultureInfo.InvariantCulture);
            }

            else if (fileType.CompareTo(FileType.PCRD) == 0)
            {
                fileExtension = PersistenceUtility.EDO2FileExtension.ToUpper().ToString(CultureInfo.InvariantCulture);
            }

            return fileExtension;
        }

        /// <summary>
        /// Returns FileType enum from EDO object.
        /// </summary>
        /// <param name="edo">edo data</param>
        /// <returns>FileType value not set if edo type not recognized</returns>
        public static FileType GetFileType(object edo)
        {
            // ExperimentalData2 is tested first because it is also accepted wherever
            // ExperimentalData is expected, so this order keeps it from being reported as OPD. TAD
            // and ODM are never returned from here.
            if (edo is ExperimentalData2)
            {
                return FileType.PCRD;
            }

            if (edo is ExperimentalData)
            {
                return FileType.OPD;
            }

            return FileType.Unassigned;
        }

        /// <summary>
        /// Accepts an extension with or without leading dots, as Path.GetExtension returns ".pcrd"
        /// and that becomes "pcrd". Only leading dots are trimmed, so a whole file name such as
        /// "run.pcrd" is compared as it stands and gives Unassigned.
        /// </summary>
        public static FileType GetFileType(string extension)
        {
            bool ignoreCase = true;
            if (extension.Contains("."))
            {
                extension=extension.TrimStart(new char[] { '.' });
            }

            if (String.Compare(c_opd, extension, ignoreCase) == 0)
                return FileType.OPD;

            if (String.Compare(c_odm, extension, ignoreCase) == 0)
                return FileType.ODM;

            if (String.Compare(c_tad, extension, ignoreCase) == 0)
                return FileType.TAD;

            if (String.Compare(c_pcrd, extension, ignoreCase) == 0)
            {
                return FileType.PCRD;
            }

            return FileType.Unassigned;
        }

        /// <summary>
        /// The engine is indexed as a Hashtable to fetch the analysis object named
        /// "MyGeneExpression1". That object is then asked for its data store through a request
        /// dictionary whose key carries a null value. If no such object exists, rtai is null and
        /// GetData throws.
        /// </summary>
        private static GeneExpressionDataStore GetGeneExpressionDataStore(DataAnalysisEngine dataAnalysisEngine)
        {
            Hashtable hashTable = dataAnalysisEngine as Hashtable;
            IAnalysisObject rtai = hashTable["MyGeneExpression1"] as IAnalysisObject;

         
            ListDictionary requestDictionary = new ListDictionary();
            requestDictionary.Add("GeneExpressionDataStore", null);

            ListDictionary resultDictionary = rtai.GetData(requestDictionary);

            return resultDictionary["GeneExpressionDataStore"] as GeneExpressionDataStore;
        }

        /// <summary>
        /// Analyses only the first well group and the first data reading step the file lists;
        /// indexing throws if either list is empty.
        /// </summary>
        public static GeneExpressionDataStore GetGeneExpressionDataStore(string fileName, ref int errorCount)
        {
            var edo = LoadEdo(fileName); 

            DataAccessHelper dataAccessHelper = new DataAccessHelper(edo);
            string wellGroupGuidString = dataAccessHelper.WellGroupGuidStrings[0];
            int quantStepNumber = dataAccessHelper.DataReadingStepNumbers[0];
            var fileType = GetFileType(Path.GetExtension(fileName));

            return GetGeneExpressionDataStore(fileType, edo, wellGroupGuidString, quantStepNumber, ref errorCount);
        }

        /// <summary>
        /// Runs quantification only: the melt curve step is -1 and melt analysis is off.
        /// </summary>
        public static GeneExpressionDataStore GetGeneExpressionDataStore(FileType fileType, object edo, string wellGroupGuidString
            , int quantStepNumber, ref int errorCount)
        {
            PriviNor.PCR.Analysis.DataAnalysisEngine d;
            d = StandAloneAnalyzeFile(
                fileType,
                edo,
                wellGroupGuidString,
                quantStepNumber,
                -1,
                false,
                ref errorCount);

            GeneExpressionDataStore geneExpressionDataStore;
            try
            {
                geneExpressionDataStore = GetGeneExpressionDataStore(d);
            }
            finally
            {
                // Runs even when extraction throws: it flags the engine's queue as aborting and
                // empties it, so no queued work still runs against this engine.
                if (d != null)
                {
                    ExecutablePriorityQueue queue = (ExecutablePriorityQueue)d.SynchObject;
                    queue.SetAbortingFlag(true);
                    queue.Clear();
                }
            }
	
	        return geneExpressionDataStore;
        }

        /// <summary>
        /// Returns null when the engine produced no melt data store, otherwise one dataset per
        /// fluor in that store.
        /// </summary>
        static List<HighResMeltImportedDataset> GetHrmStudyDatasetFromEngine(ExperimentalData edo,
            string wellGroupGuidString,
            int meltCurveStepNumber,
            PriviNor.PCR.Analysis.DataAnalysisEngine dae)
        {
            // recover the data store objects produced by the analysis through the engine
            HighResMeltDataStore hrmDataStore = ((HighResMelt)((Hashtable)dae)["MyHighResMelt1"]).GetData_HrmDataStore();
            if (hrmDataStore == null)
            {
                return null;
            }

            string wellGroupName;
            // Stays -1 unless the data is ExperimentalData2, which supplies the median Tm of its
            // melt calibration.
            double tmCalib = -1d;
            ExperimentalData2 edo2 = edo as ExperimentalData2;
            if (edo2 != null)
            {
                wellGroupName = edo2.PlateSetup2Data.GetWellGroupName(wellGroupGuidString);
                tmCalib = edo2.DataAnalysisParametersSet.HrmCalibration.GetMedianTm();
            }
            else
            {
                wellGroupName = "All Wells";
            }

            // fullKeyBase used a unique identifier to make sure we don't confuse datasets coming from
            // different engines.
            string fullKeyBase = string.Format("{0}_{1}_{2}",
                edo.Header.FullyQualifiedName,
                wellGroupGuidString,
                (meltCurveStepNumber).ToString(CultureInfo.InvariantCulture));

            DateTime runStartTime;
            string instrumentSerialNumber;
            if (edo2 != null && edo2.RunInfo != null)
            {
                runStartTime = edo2.RunInfo.RunStartTime;
                instrumentSerialNumber = edo2.RunInfo.OHSerialNumber;
            }
            else
            {
                // Data without run information gets DateTime.MinValue and an empty serial number
                // rather than null.
                runStartTime = DateTime.MinValue;
                instrumentSerialNumber = string.Empty;
            }

            int rowsCount; int columnsCount;
            string fileName;
            if (edo2 != null)
            {
                rowsCount = edo2.PlateSetup2Data.RowsCount;
                columnsCount = edo2.PlateSetup2Data.ColumnsCount;
                fileName = edo2.Header.FullyQualifiedName;
            }
            else
            {
                rowsCount = edo.PlateSetupObj.RowsCount;
                columnsCount = edo.PlateSetupObj.ColumnsCount;
                fileName = edo.Header.FullyQualifiedName;
            }

            List<HighResMeltImportedDataset> hrmDatasets = new List<HighResMeltImportedDataset>();

            foreach (HighResMeltFluorDataSet fluorData in hrmDataStore.HighResMeltFluorDataSets.Values)
            {
                // Each fluor dataset's applied parameters are returned to the NORMAL context
                // before the dataset is wrapped.
                fluorData.GetAppliedDataAnalysisParameters().AnalysisContext = PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl.HrmAnalysisContext.NORMAL;
                // full key used to represent one dataset, and must take into account 
                // several variables: measure step, wellGroup, and fluor
                string fullKey = fullKeyBase + "_" + fluorData.Fluor.FluorName;

                var hrmDataset = new HighResMeltImportedDataset(fluorData,
                                                                meltCurveStepNumber,
                                                                wellGroupName,
                                                                fullKey,
                                                                instrumentSerialNumber,
                                                                runStartTime,
                                                                rowsCount,
                                                                columnsCount,
                                                                fileName,
                                                                tmCalib);

                hrmDatasets.Add(hrmDataset);
            }

            return hrmDatasets;
        }

        /// <summary>
        /// Melt analysis parameters for this well group and step are put into the DEBUG context for
        /// the run and set back to NORMAL once it finishes. If the analysis throws, the reset is
        /// skipped and they stay DEBUG.
        /// </summary>
        public static List<HighResMeltImportedDataset> GetHrmStudyDatasets(FileType fileType,
            ExperimentalData2 edo,
            string wellGroupGuidString,
            int meltCurveStepNumber,
            ref int errorCount)
        {
            foreach (PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl.FluorAnalysisParameters fluorAnalysisParams in edo.DataAnalysisParametersSet[wellGroupGuidString, meltCurveStepNumber].FluorDataAnalysisParamArray)
            {
                fluorAnalysisParams.HrmDataAnalysisParams.AnalysisContext = PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl.HrmAnalysisContext.DEBUG;
            }
            PriviNor.PCR.Analysis.DataAnalysisEngine d;
            d = StandAloneAnalyzeFile(
                                                fileType,
                                                edo,
                                                wellGroupGuidString,
                                                -1,
                                                meltCurveStepNumber,
                                                true,
                                                ref errorCount);

            // overwrite analysis context
            foreach (PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl.FluorAnalysisParameters fluorAnalysisParams in edo.DataAnalysisParametersSet[wellGroupGuidString, meltCurveStepNumber].FluorDataAnalysisParamArray)
            {
                fluorAnalysisParams.HrmDataAnalysisParams.AnalysisContext = PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl.HrmAnalysisContext.NORMAL;
            }

            List<HighResMeltImportedDataset> hrmDatasets;
            try
            {
                hrmDatasets = GetHrmStudyDatasetFromEngine(edo, wellGroupGuidString, meltCurveStepNumber, d);

            }
            finally
            {
                // As with the gene expression result, the queue is aborted and cleared even if
                // dataset extraction fails.
                if (d != null)
                {
                    ExecutablePriorityQueue queue = (ExecutablePriorityQueue)d.SynchObject;
                    queue.SetAbortingFlag(true);
                    queue.Clear();
                }
            }
	
	        return hrmDatasets;
        }

        /// <summary>
        /// The file's extension chooses the data type to deserialise.
        /// </summary>
        public static object LoadEdo(string fileName)
        {
            Type edoType = GetEDOType(fileName);

            return PersistenceUtility.PersistableDataStoreRead(fileName, edoType);
        }

        void m_DataAnalysisEngine_ErrorReportingEvent(object sender, ErrorReportingEventArgs args)
        {
            m_ErrorReportingObjects.Add(args);
        }

        /// <summary>
        /// The file type comes from the object's runtime type, so only PCRD, OPD or Unassigned can
        /// result here, and melt analysis is always off.
        /// </summary>
        public static PriviNor.PCR.Analysis.DataAnalysisEngine StandAloneAnalyzeFile(
            object edo,
            string wellGroupGuidString, int quantStepNumber, int meltCurveStepNumber,
            ref int errorCount)
        {
            return StandAloneAnalyzeFile(GetFileType(edo),
                edo,
                wellGroupGuidString, quantStepNumber, meltCurveStepNumber,
                false,
                ref errorCount);
        }

        /// <summary>
        /// The file type comes from the name's extension, and melt analysis is off.
        /// </summary>
        public static PriviNor.PCR.Analysis.DataAnalysisEngine StandAloneAnalyzeFile(
            string fileName,
            string wellGroupGuidString,
            int quantStepNumber, int meltCurveStepNumber,
            ref int errorCount)
        {
            var edo = LoadEdo(fileName);
            return StandAloneAnalyzeFile(GetFileType(Path.GetExtension(fileName)),
                                        edo, 
                                        wellGroupGuidString, quantStepNumber, meltCurveStepNumber,
                                        false,
                                        ref errorCount);
        }

        /// <summary>
        /// Blocks until the analysis completes and closes the wait handle afterwards. It reports
        /// the number of collected error events through errorCount and returns the engine, whose
        /// queue the caller must abort and clear when done, as the callers above do.
        /// </summary>
        public static PriviNor.PCR.Analysis.DataAnalysisEngine StandAloneAnalyzeFile(
            FileType fileType,
            object edo,
            string wellGroupGuidString,
            int quantStepNumber, int meltCurveStepNumber, bool useHrm,
            ref int errorCount)
        {
            PriviNorCfx96StandaloneAnalyzeEngine engine = new PriviNorCfx96StandaloneAnalyzeEngine(fileType,
                edo, useHrm);

            engine.AnalyzeAllData(wellGroupGuidString, quantStepNumber, meltCurveStepNumber);
            engine.m_WaitObject.Close();

            errorCount = engine.ErrorReportingObjects.Count;
            return engine.DataAnalysisEngine;
        }


        public DataAnalysisEngine DataAnalysisEngine
        {
            get { return m_DataAnalysisEngine; }
        }

        public List<ErrorReportingEventArgs> ErrorReportingObjects
        {
            get { return m_ErrorReportingObjects; }
        }

    }
}
