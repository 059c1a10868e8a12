// Stand-in for the analysis engine of the CFX Manager assemblies (PriviNor.PCR.Analysis): an
// engine holds its analysis objects by name and runs the scenarios queued on it in order, on a
// worker thread when an update is forced. A scenario that fails is reported as an error and the
// next one runs. Scenarios: core (the experiment to analyse), baseline correction of the core,
// the well group store, quantitation (PCRQuant). No high resolution melt. A real-time engine (its
// global data has "RealTime") follows a running instrument: it starts with its quantitation,
// MyPCRQuant1, which each new core input leaves out of date.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Threading;
using PriviNor.Common;
using PriviNor.Common.ExecutableObject;
using PriviNor.PCR.Analysis.CoreAnalysisEngine;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.ExperimentalDataNS;

namespace PriviNor.PCR.Analysis
{
    public class PCR_Constants
    {
        public enum ScenarioID { CoreAnalysisEngine, BaselineCorrectionScenario, XStoreScenario, PCRQuantScenario, HrmScenario }
    }

    public class ErrorReportingEventArgs : EventArgs
    {
        public ErrorReportingEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public interface IAnalysisObject
    {
        event EventHandler<DataChangedEventArgs> DataUpdatedEvent;
        event EventHandler<DataChangedEventArgs> DataDirtyEvent;
        bool IsValidDataEmpty { get; }
        void AsynchUpdate(ListDictionary globalData);
        ListDictionary GetData(ListDictionary request);
    }

    /// <summary>
    /// The analysis objects by name; the queue of scenarios is the synch object.
    /// </summary>
    public class DataAnalysis : Hashtable
    {
        private readonly ExecutablePriorityQueue m_Queue = new ExecutablePriorityQueue();

        public object SynchObject
        {
            get { return m_Queue; }
        }
    }

    public class DataAnalysisEngine : DataAnalysis
    {
        private readonly ListDictionary m_GlobalData;
        private readonly PCRQuant m_RealTimeQuant;

        /// <summary>
        /// The global data holds the experiment ("EDO") and its "DataAccessHelper".
        /// </summary>
        public DataAnalysisEngine(ListDictionary globalData)
        {
            m_GlobalData = globalData;
            if (globalData.Contains("RealTime"))
            {
                m_RealTimeQuant = new PCRQuant("MyPCRQuant1");
                this["MyPCRQuant1"] = m_RealTimeQuant;
            }
        }

        public event EventHandler<ErrorReportingEventArgs> ErrorReportingEvent;

        public void QueueUpScenario(PCR_Constants.ScenarioID scenarioId, string objectName, object[] args)
        {
            ((ExecutablePriorityQueue)SynchObject).Enqueue(() => RunScenario(scenarioId, objectName, args));
            if (scenarioId == PCR_Constants.ScenarioID.CoreAnalysisEngine && m_RealTimeQuant != null)
            {
                m_RealTimeQuant.OnDataDirty();
            }
        }

        /// <summary>
        /// One update runs at a time.
        /// </summary>
        internal void RunQueuedScenarios()
        {
            lock (SynchObject)
            {
                ((ExecutablePriorityQueue)SynchObject).Execute();
            }
        }

        private void RunScenario(PCR_Constants.ScenarioID scenarioId, string objectName, object[] args)
        {
            try
            {
                switch (scenarioId)
                {
                    case PCR_Constants.ScenarioID.CoreAnalysisEngine:
                        // Real-time input comes under key 6, its experiment with the plate reads of the run
                        // folder; without it the experiment of the global data.
                        Dictionary<int, object> input = args[0] as Dictionary<int, object>;
                        this[objectName] = new CoreAnalysis(input != null ? ((RealTimeInputData)input[6]).LoadPlateReads() : (ExperimentalData2)m_GlobalData["EDO"]);
                        break;
                    case PCR_Constants.ScenarioID.BaselineCorrectionScenario:
                        ((CoreAnalysis)this[objectName]).BaselineMode = (ExperimentalDataConventions.PCRBaseLineMode)args[0];
                        break;
                    case PCR_Constants.ScenarioID.XStoreScenario:
                        this[objectName] = args[0];
                        break;
                    case PCR_Constants.ScenarioID.PCRQuantScenario:
                        PCRQuant quant = this[objectName] as PCRQuant ?? new PCRQuant(objectName);
                        this[objectName] = quant;
                        quant.Quantify((CoreAnalysis)this[PCR_Constants.ScenarioID.CoreAnalysisEngine.ToString()], (int)args[0], (DataAccessHelper)m_GlobalData["DataAccessHelper"]);
                        break;
                    default:
                        throw new NotSupportedException("The PriviNor stand-in has no " + scenarioId + ".");
                }
            }
            catch (Exception e)
            {
                EventHandler<ErrorReportingEventArgs> handler = ErrorReportingEvent;
                if (handler != null)
                {
                    handler(this, new ErrorReportingEventArgs(scenarioId + ": " + e.Message));
                }
            }
        }
    }

    /// <summary>
    /// The experiment an engine analyses, and how its curves' baselines are taken off.
    /// </summary>
    public class CoreAnalysis
    {
        public CoreAnalysis(ExperimentalData2 edo)
        {
            Edo = edo;
        }

        public ExperimentalData2 Edo { get; private set; }
        public ExperimentalDataConventions.PCRBaseLineMode? BaselineMode { get; set; }
    }

    public class QueuedForceDataUpdate
    {
        public delegate void LoadDataCallback();

        private readonly ListDictionary m_GlobalData;
        private readonly LoadDataCallback m_Callback;

        public QueuedForceDataUpdate(ListDictionary globalData, LoadDataCallback callback)
        {
            m_GlobalData = globalData;
            m_Callback = callback;
        }

        /// <summary>
        /// Runs the scenarios queued on the global data's engine on a worker thread, then calls back.
        /// </summary>
        public void AsynchUpdate()
        {
            DataAnalysisEngine engine = (DataAnalysisEngine)m_GlobalData["DataAnalysisEngine"];
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    engine.RunQueuedScenarios();
                }
                finally
                {
                    m_Callback();
                }
            });
        }
    }

    public class WellDataAnalysisParams
    {
        public Color WellColor { get; set; }
    }

    /// <summary>
    /// What an analysis reads of an experiment: well groups, the steps with plate reads, and each
    /// well's analysis parameters (the colour of its fluorophor). An object that is no
    /// ExperimentalData2 has none of these.
    /// </summary>
    public class DataAccessHelper
    {
        private readonly ExperimentalData2 m_Edo;

        public DataAccessHelper(object edo)
        {
            m_Edo = edo as ExperimentalData2;
        }

        public List<string> WellGroupGuidStrings
        {
            get
            {
                if (m_Edo == null || m_Edo.PlateSetup2Data == null || m_Edo.PlateSetup2Data.WellGroups == null)
                {
                    return new List<string>();
                }
                return m_Edo.PlateSetup2Data.WellGroups.ConvertAll(g => g.Guid);
            }
        }

        public int[] DataReadingStepNumbers
        {
            get
            {
                if (m_Edo == null || m_Edo.RunData == null || m_Edo.RunData.PlateReadsData == null)
                {
                    return new int[0];
                }
                return m_Edo.RunData.PlateReadsData.Select(r => r.StepNumber).Distinct().OrderBy(s => s).ToArray();
            }
        }

        public string GetWellGroupName(string wellGroupGuid)
        {
            return m_Edo.PlateSetup2Data.GetWellGroupName(wellGroupGuid);
        }

        public WellDataAnalysisParams GetWellDataAnalysisParams(string wellGroupGuid, int fluorId, int plateIndex)
        {
            return new WellDataAnalysisParams { WellColor = Color.FromArgb(Array.Find(m_Edo.PlateSetup2Data.Fluors, f => f.FluorId == fluorId).Color) };
        }
    }
}
