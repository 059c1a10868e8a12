namespace Utilities.PrintHelpers
{
	using System.Diagnostics;
	using System.IO;

	/// <summary>
	/// Sends a string unchanged, as one raw job, to a named printer through the system's spooler
	/// (CUPS: lp -d NAME -o raw, the data on standard input).
	/// </summary>
	public class Printer
	{
		private readonly string printerName;

		public Printer(string printerName)
		{
			this.printerName = printerName;
		}

		public void Print(string data)
		{
			var info = new ProcessStartInfo("lp", "-d \"" + printerName + "\" -o raw") {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (var lp = Process.Start(info)) {
				lp.StandardInput.Write(data);
				lp.StandardInput.Close();
				lp.StandardOutput.ReadToEnd();
				var error = lp.StandardError.ReadToEnd();
				lp.WaitForExit();
				if (lp.ExitCode != 0)
					throw new IOException(error);
			}
		}
	}
}
