// Stand-in for the run manager of the CFX Manager assemblies (PriviNor.PCR.RunControl.RealTime):
// whether a data file is in use, and the start of a run on the instrument.
using System.IO;
using PriviNor.Common;
using PriviNor.PCR.Machine.Pcr;
using PriviNor.PCR.RunControl;

namespace PriviNor.PCR.RunControl.RealTime
{
    public static class RunManager
    {
        /// <summary>
        /// A data file is in use when it exists and cannot be opened for writing alone.
        /// </summary>
        public static bool IsDataFileUsed(string path, out string error)
        {
            error = string.Empty;
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                return false;
            }
            catch (IOException e)
            {
                error = e.Message;
                return true;
            }
        }

        /// <summary>
        /// The instrument runs the parameters' protocol and plate, and writes the data file at the
        /// end; the file names given here are not used.
        /// </summary>
        public static Results StartRun(PrepareRunInstrumentParameters parameters, string protocolFilename, string plateSetupFilename)
        {
            ((PcrMachine)parameters.Machine).StartRun(parameters);
            parameters.RunStarted = true;
            return new Results(true);
        }
    }
}
