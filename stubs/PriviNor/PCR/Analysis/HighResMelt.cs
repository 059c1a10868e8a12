// Stand-in for the gene expression and high resolution melt results of the CFX Manager assemblies
// (PriviNor.PCR.Analysis). The stand-in has neither analysis: these only compile.
using System;
using System.Collections.Generic;
using PriviNor.PCR.Data.ExperimentalDataNS.DataAnalysisControl;
using PriviNor.PCR.Data.PlateSetups;

namespace PriviNor.PCR.Analysis
{
    public class GeneExpressionDataStore
    {
    }

    public class HighResMelt
    {
        /// <summary>
        /// Every call throws NotSupportedException here, so this stub never yields a melt data
        /// store or any fluorophor data set from one.
        /// </summary>
        public HighResMeltDataStore GetData_HrmDataStore() { throw new NotSupportedException(c_NoMelt); }

        internal const string c_NoMelt = "The PriviNor stand-in has no high resolution melt analysis.";
    }

    public class HighResMeltDataStore
    {
        public Dictionary<string, HighResMeltFluorDataSet> HighResMeltFluorDataSets { get; set; }
    }

    public class HighResMeltFluorDataSet
    {
        public Fluorophor Fluor { get; set; }

        public HrmDataAnalysisParams GetAppliedDataAnalysisParameters() { throw new NotSupportedException(HighResMelt.c_NoMelt); }
    }

    public class HighResMeltImportedDataset
    {
        public HighResMeltImportedDataset(HighResMeltFluorDataSet fluorData, int meltCurveStepNumber, string wellGroupName, string fullKey, string instrumentSerialNumber, DateTime runStartTime, int rowsCount, int columnsCount, string fileName, double tmCalib)
        {
            throw new NotSupportedException(HighResMelt.c_NoMelt);
        }
    }
}
