/*
 * Runs the example named by the first argument and returns 0, or prints the usage and returns 1
 * when no name or an unknown one is given.
 */
using System;
using System.Linq;

namespace Examples
{
    /// <summary>
    /// One short example per library: mono Examples.exe &lt;name&gt; [arguments].
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "curvefit": CurveFitting.Run(args); break;
                case "label": LabelExample.Run(args); break;
                case "dataexchange": DataExchangeExample.Run(args); break;
                // Only this example is passed the arguments without the name; the others skip
                // args[0] themselves.
                case "word": WordBarcodes.Run(args.Skip(1).ToArray()); break;
                case "devices": DeviceModelHost.Run(args); break;
                default:
                    Console.WriteLine("usage: Examples.exe <example> [arguments]");
                    return 1;
            }
            return 0;
        }
    }
}
