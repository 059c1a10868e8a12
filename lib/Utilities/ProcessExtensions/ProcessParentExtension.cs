using System.Diagnostics;
using System.Management;

namespace Utilities.ProcessExtensions
{
	public static class ProcessParentExtension
	{
		/// <summary>
		/// The process that started this one, as Windows records it; null when there is no record.
		/// Throws if the parent has exited.
		/// </summary>
		public static Process Parent(this Process process)
		{
			using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + process.Id))
			{
				foreach (ManagementObject row in searcher.Get())
				{
					return Process.GetProcessById((int)(uint)row["ParentProcessId"]);
				}
			}
			return null;
		}
	}
}
