// Stand-in for the run preparation of the CFX Manager assemblies (PriviNor.PCR.RunControl): the
// parameters of a run on an instrument and their checks. The stand-in instrument takes every
// protocol and firmware, so the checks add no results.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PriviNor.Common;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.Machine;
using PriviNor.WinCE.PCR.InstrumentData;

namespace PriviNor.PCR.RunControl
{
    public enum RunOption { RunAtComputer, RunAtInstrument }

    public enum CyclerMode { Fast }

    public class PrepareRunInstrumentParameters
    {
        public PrepareRunInstrumentParameters()
        {
            ValidationResultsList = new List<Results>();
        }

        public IMachine Machine { get; set; }
        public double RampRate { get; set; }
        public CyclerMode CyclerMode { get; set; }
        public string InstrumentDisplayName { get; set; }
        public int Volume { get; set; }
        public double LidTemperature { get; set; }
        public string LidForce { get; set; }
        public string LidPosition { get; set; }
        public string Id { get; set; }
        public double StepTemperature { get; set; }
        public ExperimentalDataConventions.PCRExperimentType ExperimentType { get; set; }
        public bool SystemChangedSampleVolume { get; set; }
        public IPlateSetup Plate { get; set; }
        public bool StartAtInstrument { get; set; }
        public Protocol2 Protocol { get; set; }
        public List<Results> ValidationResultsList { get; private set; }
        public string DataFileName { get; set; }
        public string MJPlateSetupFilename { get; set; }
        public bool RunStarted { get; set; }
    }

    public static class PrepareRun
    {
        public static void GetProtocolForInstrument(Protocol2 protocol, PrepareRunInstrumentParameters parameters)
        {
            parameters.Protocol = protocol;
        }

        public static void ValidateRunParameters(PrepareRunInstrumentParameters parameters)
        {
        }

        public static void ValidateFirmwareVersion(PrepareRunInstrumentParameters parameters)
        {
        }

        /// <summary>
        /// The plate's wells, with no warnings.
        /// </summary>
        public static void GetPlateInformation(IPlateSetup plate, out string warnings, out ArrayList wells)
        {
            warnings = string.Empty;
            wells = new ArrayList(((PlateSetup2)plate).AllWells().ToList());
        }
    }
}
