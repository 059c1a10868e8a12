// Stand-in for the analysis plate view settings of the CFX Manager assemblies
// (PriviNor.PCR.UserControls.Analysis): what the wells of an analysis plate show, kept in a data
// file's view settings.
namespace PriviNor.PCR.UserControls.Analysis
{
    public class WellCellType
    {
        public enum WellCellTextType { SampleName }
    }

    public class AnalysisPlateControlViewSettings
    {
        public AnalysisPlateControlViewSettings()
        {
        }

        public AnalysisPlateControlViewSettings(WellCellType.WellCellTextType wellCellText)
        {
            WellCellText = wellCellText;
        }

        public WellCellType.WellCellTextType WellCellText { get; set; }
    }
}
