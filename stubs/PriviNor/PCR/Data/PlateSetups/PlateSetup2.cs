// Stand-in for the plate setup types of the CFX Manager assemblies
// (PriviNor.PCR.Data.PlateSetups): the plate's size, type, scan mode, fluorophors (with the colour
// of their curves, as ARGB), well groups, and its experiments with their wells and each well's
// samples by fluorophor. A well's name is its sample name. Every well belongs to every well group.
// A plate setup file (.pltd) holds one PlateSetup2 in the stand-in's XML format, written and read
// by PersistenceUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.WinCE.PCR.RemoteCommands;

namespace PriviNor.PCR.Data.PlateSetups
{
    public class PlateSetupConventions
    {
        public enum PlateScanMode { AllChannels, Internal }
        public enum SampleType { Unknown, Std, Quant, Rnastd, Nac, Pos, Neg }
        public enum ExperimentTypes { Amplification }
    }

    public interface IPlateSetup
    {
    }

    public class Fluorophor
    {
        public string FluorName { get; set; }
        public int FluorId { get; set; }
        public int Color { get; set; }

        internal static bool IsNamed(Fluorophor fluor, string fluorName)
        {
            return string.Equals(fluor.FluorName, fluorName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class WellGroup
    {
        public string Name { get; set; }
        public string Guid { get; set; }
    }

    public class MJPlateSetup
    {
    }

    public class WellSample
    {
        public Fluorophor Fluor { get; set; }
        public int OldWellIndex { get; set; }
        public int PlateIndex { get; set; }
        public PlateSetupConventions.SampleType WellSampleType { get; set; }
        public string SampleId { get; set; }
    }

    public class Well
    {
        public Well()
        {
            WellSamples = new List<WellSample>();
        }

        public string WellName { get; set; }
        public int OldWellIndex { get; set; }
        public int PlateIndex { get; set; }
        public List<WellSample> WellSamples { get; set; }

        public void AddWellSample(WellSample sample)
        {
            WellSamples.Add(sample);
        }
    }

    public class Experiment
    {
        public Experiment()
        {
            Wells = new List<Well>();
        }

        public string Name { get; set; }
        public int Number { get; set; }
        public PlateSetupConventions.ExperimentTypes ExperimentType { get; set; }
        public Fluorophor[] Fluors { get; set; }
        public List<Well> Wells { get; set; }

        public void AddWell(Well well)
        {
            Wells.Add(well);
        }

        public void RemoveWells(Well[] wells)
        {
            foreach (Well well in wells)
            {
                Wells.Remove(well);
            }
        }
    }

    public class PlateGeometry
    {
        public int WellCount { get; set; }
    }

    public class PlateSetup2 : IPlateSetup
    {
        public PlateSetup2()
        {
        }

        public PlateSetup2(MJPlateSetup mjPlateSetup)
        {
            throw new NotSupportedException(PriviNor.PCR.Data.ProtocolStepMapper.c_MiniOpticonNotSupported);
        }

        public int RowsCount { get; set; }
        public int ColumnsCount { get; set; }
        public string PlateTypeName { get; set; }
        public PlateSetupConventions.PlateScanMode PlateScanMode { get; set; }
        public Fluorophor[] Fluors { get; set; }
        public List<WellGroup> WellGroups { get; set; }
        public List<Experiment> Experiments { get; set; } = new List<Experiment>();

        public PlateGeometry Geometry
        {
            get { return new PlateGeometry { WellCount = WellsCount }; }
        }

        public int WellsCount
        {
            get { return RowsCount * ColumnsCount; }
        }

        public int PlateSize
        {
            get { return WellsCount; }
        }

        public IEnumerable<string> WellGroupNames()
        {
            return WellGroups.ConvertAll(g => g.Name);
        }

        /// <summary>
        /// The wells of all experiments, each plate index once.
        /// </summary>
        internal IEnumerable<Well> AllWells()
        {
            return Experiments.SelectMany(e => e.Wells).GroupBy(w => w.PlateIndex).Select(g => g.First());
        }

        public Well CreateWell(int oldWellIndex, int plateIndex)
        {
            return new Well { OldWellIndex = oldWellIndex, PlateIndex = plateIndex };
        }

        public WellSample CreateWellSample(int experimentNumber, Fluorophor fluor, int oldWellIndex, int plateIndex, PlateSetupConventions.SampleType sampleType)
        {
            return new WellSample { Fluor = fluor, OldWellIndex = oldWellIndex, PlateIndex = plateIndex, WellSampleType = sampleType };
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public string GetWellGroupName(string wellGroupGuid)
        {
            WellGroup wellGroup = WellGroups.Find(g => g.Guid == wellGroupGuid);
            return wellGroup == null ? null : wellGroup.Name;
        }

        /// <summary>
        /// Gives the wells at the plate indexes the sample name, in every experiment. The stand-in
        /// raises no change notice.
        /// </summary>
        public void SetSampleCondition(List<int> plateIndexes, string sampleName, bool notify)
        {
            foreach (Well well in Experiments.SelectMany(e => e.Wells).Where(w => plateIndexes.Contains(w.PlateIndex)))
            {
                well.WellName = sampleName;
            }
        }

        public void CreateNewWellGroupGUIDs()
        {
            foreach (WellGroup wellGroup in WellGroups)
            {
                wellGroup.Guid = System.Guid.NewGuid().ToString();
            }
        }

        public void ImportFluorophorIds(Fluorophor[] fluorophors)
        {
            foreach (Fluorophor fluor in Fluors)
            {
                Fluorophor match = Array.Find(fluorophors, f => Fluorophor.IsNamed(f, fluor.FluorName));
                if (match != null)
                {
                    fluor.FluorId = match.FluorId;
                }
            }
        }
    }

    public class ValidatePlateResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }

    public static class PlateSetupUtility
    {
        /// <summary>
        /// A plate of the run's size with every calibrated fluorophor, in one well group.
        /// </summary>
        public static PlateSetup2 GetDefaultPlate(RunInfo runInfo, CalibrationCollection calibrations)
        {
            PlateSetup2 plate = new PlateSetup2();
            plate.RowsCount = int.Parse(runInfo.GetValue("NumberPlateRows"));
            plate.ColumnsCount = int.Parse(runInfo.GetValue("NumberPlateColumns"));
            plate.PlateTypeName = calibrations.Calibrations.Count > 0 ? calibrations.Calibrations[0].PlateTypeName : string.Empty;
            plate.Fluors = Array.ConvertAll(calibrations.Fluorophors, f => new Fluorophor { FluorName = f.FluorName, FluorId = f.FluorId });
            plate.WellGroups = new List<WellGroup> { new WellGroup { Name = "Default" } };
            return plate;
        }

        /// <summary>
        /// A plate fits the run when it has the run's size and every fluorophor on it is calibrated.
        /// </summary>
        public static ValidatePlateResult ValidatePlate(PlateSetup2 plate, CalibrationCollection calibrations, RunInfo runInfo)
        {
            List<string> errors = new List<string>();
            string rows = runInfo.GetValue("NumberPlateRows");
            string columns = runInfo.GetValue("NumberPlateColumns");
            if (rows != null && columns != null && (plate.RowsCount != int.Parse(rows) || plate.ColumnsCount != int.Parse(columns)))
            {
                errors.Add("The plate is " + plate.RowsCount + " x " + plate.ColumnsCount + ", the run " + rows + " x " + columns + ".");
            }
            foreach (Fluorophor fluor in plate.Fluors)
            {
                if (!calibrations.Calibrations.Exists(c => Fluorophor.IsNamed(fluor, c.FluorName)))
                {
                    errors.Add(fluor.FluorName + " is not calibrated.");
                }
            }
            return new ValidatePlateResult { IsValid = errors.Count == 0, Message = string.Join(" ", errors) };
        }
    }
}
