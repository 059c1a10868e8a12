using System;
using System.Diagnostics;
using System.IO;
using Cfx96DriverBridge;
using Cfx96DriverLoader;

namespace Cfx96
{
	public partial class PriviNorCfx96Lower
	{
		#region Drivers loading

		/// <summary>
		/// CFX Manager 3 (file version 3.x of its program) is driven through the bridge and its helper
		/// program; other versions through the loader in an application domain based in the CFX
		/// Manager folder, where the loader finds the CFX Manager assemblies.
		/// </summary>
		void LoadDriver()
		{
			if (FileVersionInfo.GetVersionInfo(Path.Combine(_priviNorPath, "PriviNorCFXManager.exe")).FileMajorPart == 3)
				_version = CfxVersion.Unknown3;

			if (_version == CfxVersion.Unknown3)
			{
				var bridge = new CfxDriverBridge(_version, _priviNorPath);
				// The bridge's monitor does not relay its log.
				bridge.NeedLog += _log.Log;
				_driverLoader = bridge;
				_driverMonitor = new CfxBridgeMonitor(bridge);
			}
			else
			{
				_driverDomain = AppDomain.CreateDomain("PriviNor CFX 96 driver", null, new AppDomainSetup { ApplicationBase = _priviNorPath });
				var loader = (PriviNorCfx96DriverLoader)_driverDomain.CreateInstanceAndUnwrap("cfxDataExchange3", typeof(PriviNorCfx96DriverLoader).FullName);
				_driverLoader = loader;
				_driverMonitor = (ICfxDriverMonitor)_driverDomain.CreateInstanceAndUnwrap("cfxDataExchange3", typeof(PriviNorCfx96DriverMonitor).FullName,
					false, 0, null, new object[] { loader }, null, null);
			}

			StartDriverLoader(_isInEmulationMode, _deviceSerialNumber);
		}

		#endregion
	}
}
