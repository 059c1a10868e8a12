// Stand-in for the plate setup types of the CFX Manager assemblies
// (PriviNor.PCR.Data.PlateSetups): the plate's size, type, scan mode, fluorophors and well groups.
// A plate setup file (.pltd) holds one PlateSetup2 in the stand-in's XML format, written and read
// by PersistenceUtility.
using System;
using System.Collections.Generic;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.WinCE.PCR.RemoteCommands;

namespace PriviNor.PCR.Data.PlateSetups
{
    public class PlateSetupConventions
    {
        public enum PlateScanMode { AllChannels, Internal }
    }

    public class Fluorophor
    {
        public string FluorName { get; set; }
        public int FluorId { get; set; }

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

    public class PlateSetup2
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
