using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Obvetec.Lib
{
	public static class mc
	{
		public static string nz(object value)
		{
			return nz(value, string.Empty);
		}

		public static string nz(object value, string defaultValue)
		{
			string s = value == null || value == DBNull.Value ? null : value.ToString();
			return string.IsNullOrEmpty(s) ? defaultValue : s;
		}

		public static int nz(object value, int defaultValue)
		{
			int i;
			return int.TryParse(nz(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
		}

		public static string ReadFile(string url)
		{
			return ReadFile(url, null);
		}

		public static string ReadFile(string url, string cookies)
		{
			try
			{
				using (WebClient client = new WebClient())
				{
					client.Encoding = Encoding.UTF8;
					if (!string.IsNullOrEmpty(cookies))
					{
						client.Headers.Add(HttpRequestHeader.Cookie, cookies);
					}
					return client.DownloadString(url);
				}
			}
			catch
			{
				return null;
			}
		}

		public static string FileVersion(string path)
		{
			return File.Exists(path) ? nz(FileVersionInfo.GetVersionInfo(path).FileVersion) : string.Empty;
		}
	}
}
