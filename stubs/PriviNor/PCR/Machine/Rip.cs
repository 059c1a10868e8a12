// Stand-in for the names of the instrument's run folder (RIP) files in the CFX Manager assemblies
// (PriviNor.PCR.Machine).
namespace PriviNor.PCR.Machine
{
    public static class Rip
    {
        public const string c_C1000RunLogFilename = "runlog.xml";
        public const string c_ThermalCyclerRunReportFilename = "RunReport.txt";
    }

    public static class DyeFolderManager
    {
        public const string c_CalibrationFileExtension = ".Dcal";
    }
}
