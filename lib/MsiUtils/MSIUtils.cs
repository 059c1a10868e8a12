using System.Runtime.InteropServices;
using System.Text;

namespace MsiUtils
{
	public static class MSIUtils
	{
		private const int ERROR_SUCCESS = 0;
		private const int ERROR_MORE_DATA = 234;

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern int MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref int len);

		/// <summary>
		/// The install folder that Windows Installer records for the product ("{GUID}"); null when
		/// the product is not installed or has no such record.
		/// </summary>
		public static string GetProductInstallLocation(string productCode)
		{
			var value = new StringBuilder(260);
			int len = value.Capacity;
			int result = MsiGetProductInfo(productCode, "InstallLocation", value, ref len);
			if (result == ERROR_MORE_DATA)
			{
				// len is the length without the terminating null.
				value = new StringBuilder(++len);
				result = MsiGetProductInfo(productCode, "InstallLocation", value, ref len);
			}
			return result == ERROR_SUCCESS ? value.ToString() : null;
		}
	}
}
