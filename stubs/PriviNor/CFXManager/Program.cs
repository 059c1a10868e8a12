// Stand-in for the CFX Manager program (PriviNorCFXManager.exe in the CFX Manager folder). The device
// model reads its file version (3: CFX Manager 3, which the model drives through the bridge) and
// starts it with a data file to open for editing, waiting until it exits. The stand-in writes the
// file's wells (plate index, name, and the sample id of each fluor) and runs until the user closes
// it: a line on its standard input, or its end.
using System;
using System.Linq;
using System.Reflection;
using PriviNor.Persistence;
using PriviNor.PCR.Data.ExperimentalData2;

[assembly: AssemblyFileVersion("3.0.0.0")]

namespace PriviNorCFXManager
{
    static class Program
    {
        static void Main(string[] args)
        {
            var edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(args[0], typeof(ExperimentalData2));
            foreach (var well in edo2.PlateSetup2Data.Experiments.SelectMany(e => e.Wells))
            {
                Console.WriteLine("{0}: {1} {2}", well.PlateIndex, well.WellName, string.Join(" ", well.WellSamples.Select(s => s.Fluor.FluorName + "=" + s.SampleId)));
            }
            Console.ReadLine();
        }
    }
}
