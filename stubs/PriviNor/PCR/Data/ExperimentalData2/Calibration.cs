// Stand-in for the dye calibrations of the CFX Manager assemblies
// (PriviNor.PCR.Data.ExperimentalData2). A calibration file (.Dcal) holds one CalibrationData in
// the stand-in's XML format, written and read by PersistenceUtility.
using System;
using System.Collections.Generic;
using PriviNor.Common;
using PriviNor.Persistence;
using PriviNor.PCR.Data.PlateSetups;

namespace PriviNor.PCR.Data.ExperimentalData2
{
    public class CalibrationData
    {
        public string FluorName { get; set; }
        public string PlateTypeName { get; set; }
        public int RowsCount { get; set; }
        public int ColumnsCount { get; set; }
        public int ChannelsCount { get; set; }
        public int Channel { get; set; }
        public bool IsIdCalibration { get; set; }

        public int GetNumberRows() { return RowsCount; }
        public int GetNumberColumns() { return ColumnsCount; }
        public int GetNumberChannels() { return ChannelsCount; }

        public static CalibrationData CreateIdCalibration(string fluorName, string plateTypeName, int rows, int columns, int channels, int idChannelIndex, bool isIdCalibration)
        {
            return new CalibrationData { FluorName = fluorName, PlateTypeName = plateTypeName, RowsCount = rows, ColumnsCount = columns, ChannelsCount = channels, Channel = idChannelIndex, IsIdCalibration = isIdCalibration };
        }

        public static Results LoadC1000IcfCalibrationFile(string path, out CalibrationData calibrationData)
        {
            calibrationData = null;
            Results results = new Results();
            try
            {
                // A failed read or a wrong type leaves calibrationData null and puts the exception
                // message in the results instead of throwing.
                calibrationData = (CalibrationData)PersistenceUtility.PersistableDataStoreRead(path, typeof(CalibrationData));
                results.SetSuccess();
            }
            catch (Exception e)
            {
                results.SetFailed(e.Message);
            }
            return results;
        }
    }

    /// <summary>
    /// The calibrations of a run and the fluorophors they and the plate name; each fluorophor
    /// takes its id from the master list where that list names it.
    /// </summary>
    public class CalibrationCollection
    {
        private Fluorophor[] m_MasterFluors;

        public CalibrationCollection()
        {
        }

        public CalibrationCollection(List<CalibrationData> calibrations, Fluorophor[] masterFluors)
        {
            m_MasterFluors = masterFluors ?? new Fluorophor[0];
            Calibrations = calibrations;
            Fluorophors = new Fluorophor[0];
            foreach (CalibrationData calibration in calibrations)
            {
                AddFluorophor(calibration.FluorName, 0);
            }
        }

        public List<CalibrationData> Calibrations { get; set; }
        public Fluorophor[] Fluorophors { get; set; }

        public void ImportFluorophorData(Fluorophor[] fluors)
        {
            foreach (Fluorophor fluor in fluors)
            {
                AddFluorophor(fluor.FluorName, fluor.FluorId);
            }
        }

        private void AddFluorophor(string fluorName, int fluorId)
        {
            if (Array.Exists(Fluorophors, f => Fluorophor.IsNamed(f, fluorName)))
            {
                return;
            }
            Fluorophor master = Array.Find(m_MasterFluors, f => Fluorophor.IsNamed(f, fluorName));
            List<Fluorophor> fluorophors = new List<Fluorophor>(Fluorophors);
            // If the name is already present, its first entry is kept. A master-list id wins over
            // the id passed in, so entries from the constructor get 0 only where the master list
            // lacks their name.
            fluorophors.Add(new Fluorophor { FluorName = fluorName, FluorId = master != null ? master.FluorId : fluorId });
            Fluorophors = fluorophors.ToArray();
        }
    }
}
