/*
 * Builds an app-version header value by prefixing the device-reported version with "v".
 */
using System;
using QuabeRia.Apps.Common.PlatformServices;

namespace QuabeRia.Apps.Common.Utils
{
	public static class AppPropertiesExtensions
	{
		public static string ObtainAppVersionHeaderValue(this IDeviceHardwareService deviceHardwareService)
		{
			string version = deviceHardwareService.GetAppVersion();
			// Commas become dots, so "1,2,3" yields "v1.2.3".
			return $"v{version.Replace(",", ".")}";
		}
	}
}
