// Stand-in for the instrument server of CFX Manager, the program that the FlagshipServerName
// setting names and that the loader starts with six arguments: the instrument folder, the folder
// and name of the connected-instruments file it keeps, whether the instruments are simulated,
// "False", and the enclosure's maximum temperature. The stand-in finds no instruments of its own
// (the simulated ones reach the loader through the file its emulation writes); it runs until a
// "shutdown" file appears in the instrument folder, or the folder is gone.
using System.IO;
using System.Threading;

namespace FlagshipServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string shutdown = Path.Combine(args[0], "shutdown");
            while (!File.Exists(shutdown) && Directory.Exists(args[0]))
            {
                Thread.Sleep(100);
            }
        }
    }
}
