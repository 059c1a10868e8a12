// Stand-in for the analysis selection of the CFX Manager assemblies (PriviNor.PCR.Data): the wells
// and fluorophors that a data file opens with selected, kept in its view settings.
using System.Collections.Generic;

namespace PriviNor.PCR.Data
{
    public class FluorWellSelection
    {
        public FluorWellSelection()
        {
        }

        public FluorWellSelection(List<int> wells, List<int> fluorIds)
        {
            Wells = wells;
            FluorIds = fluorIds;
        }

        public List<int> Wells { get; set; }
        public List<int> FluorIds { get; set; }
    }

    public class GeneConditionSelection
    {
    }

    public class AnalysisSelection
    {
        public AnalysisSelection()
        {
        }

        public AnalysisSelection(FluorWellSelection fluorWellSelection, GeneConditionSelection geneConditionSelection)
        {
            FluorWellSelection = fluorWellSelection;
            GeneConditionSelection = geneConditionSelection;
        }

        public FluorWellSelection FluorWellSelection { get; set; }
        public GeneConditionSelection GeneConditionSelection { get; set; }

        public void ReplaceWellSelections(List<int> wells)
        {
            FluorWellSelection.Wells = wells;
        }
    }
}
