// Stand-in for PriviNor.PCR.Data.ExperimentalData2.ExperimentalData2 of the CFX Manager
// assemblies: the experiment that a data file holds, with the view settings it opens with. It
// keeps what is set; PersistenceUtility writes and reads it as XML.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PriviNor.Common.DiagnosticsLogger;
using PriviNor.Common.Xml;
using PriviNor.Persistence;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.WinCE.Persistence;
using PriviNor.WinCE.PCR.InstrumentData;
using PriviNor.WinCE.PCR.RemoteCommands;

namespace PriviNor.PCR.Data.ExperimentalData2
{
    public class ExperimentalData2 : ExperimentalData
    {
        private FileInfo[] m_FilesInRIP = new FileInfo[0];

        public PersistableIdentifier Identifier { get; set; }
        public PlateSetup2 PlateSetup2Data { get; set; }
        public Protocol2 Protocol2Data { get; set; }
        public RunData RunData { get; set; }
        public Dictionary<string, TADLoadingParameterSet> TADLoadingParameterSets { get; set; }
        public string OpticalHeadCalibrationInfo { get; set; }
        public string RunReport { get; set; }
        public RunInfo RunInfo { get; set; }
        public WellFactorsCollection WellFactorsCollection { get; set; }
        public DiagnosticsLogItem[] DiagnosticLogItemsArray { get; set; }
        public DataAnalysisParametersSet DataAnalysisParametersSet { get; set; }
        public PersistableData ViewSettings { get; set; }

        /// <summary>
        /// The RIP folder files seen by the last glob; not part of the data file.
        /// </summary>
        [IgnoreDataMember]
        public FileInfo[] FilesInRIP
        {
            get { return m_FilesInRIP ?? (m_FilesInRIP = new FileInfo[0]); }
            set { m_FilesInRIP = value; }
        }

        // The stand-in keeps no experiment type and no analysis parameters.
        public void UpdateExperimentalTypeByStepList()
        {
        }

        public void CreateDataAnalysisParametersSet()
        {
        }

        public void SetViewSettings(PersistableData viewSettings)
        {
            ViewSettings = viewSettings;
        }

        /// <summary>
        /// Writes the experiment back to the file it was read from.
        /// </summary>
        public void WriteExperimentalData()
        {
            PersistenceUtility.PersistableDataStoreWrite(this, Header.FullyQualifiedName, true, typeof(ExperimentalData2));
        }
    }

    /// <summary>
    /// Analysis parameters by well group and step, and the melt calibration.
    /// </summary>
    public class DataAnalysisParametersSet
    {
        public List<DataAnalysisParameters> Parameters { get; set; }
        public HrmCalibration HrmCalibration { get; set; }

        public DataAnalysisParameters this[string wellGroupGuid, int stepNumber]
        {
            get { return Parameters.Find(p => p.WellGroupGuid == wellGroupGuid && p.StepNumber == stepNumber); }
        }
    }

    public class DataAnalysisParameters
    {
        public string WellGroupGuid { get; set; }
        public int StepNumber { get; set; }
        public FluorAnalysisParameters[] FluorDataAnalysisParamArray { get; set; }
    }

    public class HrmCalibration
    {
        public double[] MeltTemperatures { get; set; }

        public double GetMedianTm()
        {
            double[] sorted = MeltTemperatures.OrderBy(t => t).ToArray();
            return (sorted[(sorted.Length - 1) / 2] + sorted[sorted.Length / 2]) / 2;
        }
    }

    public class TADLoadingParameterSet
    {
        public TADLoadingParameterSet()
        {
        }

        public TADLoadingParameterSet(string wellGroupName)
        {
            WellGroupName = wellGroupName;
        }

        public string WellGroupName { get; set; }
    }

    public class WellFactorsCollection
    {
        public float[] Factors { get; set; }

        public static WellFactorsCollection CreateFromFile(string path)
        {
            return (WellFactorsCollection)PersistenceUtility.PersistableDataStoreRead(path, typeof(WellFactorsCollection));
        }
    }
}
