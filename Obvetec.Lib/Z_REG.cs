using System.Linq;
using Microsoft.Win32;

namespace Obvetec.Lib
{
	public static class Z_REG
	{
		public static string GetSetting(string appName, string key, string valueName)
		{
			return Read(Registry.CurrentUser, appName, key, valueName, null);
		}

		public static string GetMachineSetting(string appName, string key, string valueName, string defaultValue)
		{
			return Read(Registry.LocalMachine, appName, key, valueName, defaultValue);
		}

		private static string Read(RegistryKey root, string appName, string key, string valueName, string defaultValue)
		{
			string path = string.Join("\\", new[] { "Software", "Obvetec", appName, key }.Where(s => !string.IsNullOrEmpty(s)));
			using (RegistryKey k = root.OpenSubKey(path))
			{
				return k == null ? defaultValue : mc.nz(k.GetValue(valueName), defaultValue);
			}
		}
	}
}
