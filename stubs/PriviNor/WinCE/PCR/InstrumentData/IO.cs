// Stand-in for the instrument's plate read files and RIP folder names in the CFX Manager
// assemblies (PriviNor.WinCE.PCR.InstrumentData): IO reads and writes one plate read per file in
// a plain XML format of the stand-in's own (the bundle's data contract).
using System;
using PriviNor.Persistence;

namespace PriviNor.WinCE.PCR.InstrumentData
{
    public static class Shared
    {
        public const string c_DefaultPlateReadExtension = ".Plateread";
        public const string c_GlobDataFileName = "GlobData.xml";
        public const string c_DevicePropertiesFileName = "DeviceProperties.xml";
        public const string c_RunInfoFileName = "RunInfo.xml";
    }

    public class IO
    {
        /// <summary>
        /// One plate read: the value of each well in each channel, channel by channel.
        /// </summary>
        public class PlateReadDataBundle
        {
            public int StepNumber { get; set; }
            public int CycleNumber { get; set; }
            public int ChannelCount { get; set; }
            public int WellsCount { get; set; }
            public float[] Values { get; set; }
        }

        public static bool PlateReadFileDeserialize(string path, out PlateReadDataBundle bundle, out string errorMsg)
        {
            bundle = null;
            errorMsg = string.Empty;
            try
            {
                bundle = (PlateReadDataBundle)PersistenceUtility.PersistableDataStoreRead(path, typeof(PlateReadDataBundle));
                return true;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                return false;
            }
        }

        public static void PlateReadFileSerialize(string path, PlateReadDataBundle bundle)
        {
            PersistenceUtility.PersistableDataStoreWrite(bundle, path, false, typeof(PlateReadDataBundle));
        }
    }
}
