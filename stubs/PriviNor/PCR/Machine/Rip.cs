// Stand-in for the names of the instrument's run folder (RIP) files in the CFX Manager assemblies
// (PriviNor.PCR.Machine), and the empty marker files that tell the instrument server what to do.
using System.IO;

namespace PriviNor.PCR.Machine
{
    public static class Rip
    {
        public const string c_C1000RunLogFilename = "runlog.xml";
        public const string c_ThermalCyclerRunReportFilename = "RunReport.txt";

        public static void CreateMarker(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Create(path).Dispose();
        }
    }

    public static class DyeFolderManager
    {
        public const string c_CalibrationFileExtension = ".Dcal";
    }
}
