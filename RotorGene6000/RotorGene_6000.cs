/*
 * Configures a Rotor-Gene device on top of a shared generic base. It lists the selectable rotor
 * units, registers seven optical channels, reports the model string, and sends run-result
 * processing to the base's newer processing path. The low-level driver is built from the device
 * type and handed to the base constructor.
 */
using DeviceDriverLib;
using RotorGene6000.Properties;
using RotorGeneBase;
using System.Collections.Generic;
using CalculationLib;

namespace RotorGene6000
{
    public class RotorGene_6000 : RotorGeneBase<RotorGene6000LowerDriver>
    {
        public override DeviceUnit[] Units
        {
            get
            {
                // A fresh array is built on every read, so changes a caller makes to it do not
                // affect later reads. Rotor72 and Disc72 both have capacity 72 and differ only in
                // their code.
                return new[]
                {
                    new DeviceUnit {Name = Resources.Rotor36, Capacity = 36, DeviceUnitCode = "Rotor36"},
                    new DeviceUnit {Name = Resources.Rotor72, Capacity = 72, DeviceUnitCode = "Rotor72"},
                    new DeviceUnit {Name = Resources.RotorDisc72, Capacity = 72, DeviceUnitCode = "Disc72"},
                    new DeviceUnit {Name = Resources.RotorDisc100, Capacity = 100, DeviceUnitCode = "Disc100"}
                };
            }
        }
        /// <summary>
        /// With no arguments, the device type defaults to RotorGeneQ.
        /// </summary>
        public RotorGene_6000() : this(RotorGeneDeviceType.RotorGeneQ)
        {
        }

        public RotorGene_6000(RotorGeneDeviceType deviceType) : base(new RotorGene6000LowerDriver(deviceType))
        {
            Name = "Rotor-Gene 6000";
            // Channels are appended in this fixed order. Each one uses the same string for both
            // constructor arguments.
            Channels.Add(new DeviceChannel("Green", "Green"));
            Channels.Add(new DeviceChannel("Yellow", "Yellow"));
            Channels.Add(new DeviceChannel("Orange", "Orange"));
            Channels.Add(new DeviceChannel("Red", "Red"));
            Channels.Add(new DeviceChannel("Crimson", "Crimson"));
            Channels.Add(new DeviceChannel("Blue", "Blue"));
            Channels.Add(new DeviceChannel("Cy5", "Cy5"));
        }

        public override Dictionary<long, RunInfo> GetProcessedRunResults(string taskResultsFilePath,
            IEnumerable<MethodicProcessingSettings> methodicsProcessingSettings, bool isNeedToUpdateNormalisationSettings, RunInfo srcRunResults)
        {
            // Passes all four arguments unchanged to the base's GetProcessedRunResultsNew.
            return GetProcessedRunResultsNew(taskResultsFilePath, methodicsProcessingSettings, isNeedToUpdateNormalisationSettings, srcRunResults);
        }

        protected override string RotorGeneModel
        {
            get { return "6000"; }
        }
    }
}
