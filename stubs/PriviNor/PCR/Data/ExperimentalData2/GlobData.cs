// Stand-in for GlobData of the CFX Manager assemblies: the run's own notes that the instrument
// leaves in the RIP folder (GlobData.xml, in the stand-in's XML format), put into the experiment
// by a glob.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using PriviNor.Common.AuditTracking;
using PriviNor.Common.DiagnosticsLogger;
using PriviNor.PCR.Data.ExperimentalDataNS;

namespace PriviNor.PCR.Data.ExperimentalData2
{
    public class GlobData
    {
        public string Notes { get; set; }
        public string SampleId { get; set; }
        public string Description { get; set; }
        public ExperimentalDataConventions.PCRExperimentType ExperimentType { get; set; }

        public void Init(string notes, string sampleId, string description, ExperimentalDataConventions.PCRExperimentType experimentType)
        {
            Notes = notes;
            SampleId = sampleId;
            Description = description;
            ExperimentType = experimentType;
        }

        public string ToXml()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(GlobData)).Serialize(writer, this);
            return writer.ToString();
        }

        public void FromXml(string xml)
        {
            GlobData read = (GlobData)new XmlSerializer(typeof(GlobData)).Deserialize(new StringReader(xml));
            Init(read.Notes, read.SampleId, read.Description, read.ExperimentType);
        }

        /// <summary>
        /// Gives the experiment its analysis parameters and returns log items for the audit change
        /// of the glob, if there is one.
        /// </summary>
        public void PopulateEDO2(ExperimentalData2 edo2, AuditChangeDetail changeDetail, out List<DiagnosticsLogItem> logItems)
        {
            edo2.CreateDataAnalysisParametersSet();
            logItems = new List<DiagnosticsLogItem>();
            if (changeDetail != null)
            {
                logItems.Add(DiagnosticsLogService.GetService.GetDiagnosticsLog(WellKnownLogName.Globber).GetInfoLogItem(changeDetail.Description + ": " + changeDetail.NewValue));
            }
        }
    }
}
