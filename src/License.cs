/*
 * Builds and parses the plain-text messages of a license activation exchange, and reads module
 * entries from license XML. Query fields and cookie values are hex-encoded from UTF-8, and
 * GetLizenz reverses that hex on the server's reply. All fields are comma-separated using the
 * shared SEP constant. XML is read with regular expressions, with GetModul relying on
 * GetTagContent to pull each module's name and expiry. Every member is static, and the private
 * constructor blocks instantiation.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Updater
{
    public sealed class License
    {
        public const string TRADEMARK = "MELTARO®";
        public const string Tel = "+00 (00) 0000000-0";
        public const string Fax = "+00 (00) 0000000-60";

        private License() { }

        /// <summary>
        /// Hashes the Windows-1252 bytes of the input with MD5, writes the 16 bytes as 32 uppercase
        /// hex digits, and keeps the 8 digits at positions 3 to 10; for example, a digest string
        /// starting 0123456789AB yields 3456789A.
        /// </summary>
        public static string CalcSanity(string plain)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] b = Encoding.GetEncoding(1252).GetBytes(plain);
                byte[] h = md5.ComputeHash(b);
                string s = string.Empty;
                for (int i = 0; i < h.Length; i++)
                {
                    s += h[i].ToString("X2");
                }
                return s.Substring(3, 8);
            }
        }

        /// <summary>
        /// Scans Modul elements in order and returns the requested name once a matching entry has
        /// either no Gueltig_bis value or one that parses, with the current culture, to today or
        /// later. An unparseable or past date moves on to the next entry, and null means no entry
        /// qualified. The name comparison is exact and case-sensitive.
        /// </summary>
        public static string GetModul(string xml, string modul)
        {
            string regexModulText = string.Format(@"(?<={0}>)[\S\s]*?(?=\<\/{0})", "Modul");
            for (Match match = Regex.Match(xml, regexModulText, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace); match.Success; match = match.NextMatch())
            {
                if (GetTagContent(match.Value, "Name", null) == modul)
                {
                    string date = GetTagContent(match.Value, "Gueltig_bis", null);
                    if (string.IsNullOrEmpty(date))
                    {
                        return modul;
                    }
                    DateTime validation;
                    if (DateTime.TryParse(date, out validation))
                    {
                        if (validation >= DateTime.Today)
                        {
                            return modul;
                        }
                    }
                }
            }
            return null;
        }

        public static string GetTagContent(string xml, string element, string defaultValue = null)
        {
            // Lazily captures the text between the first element> and the following </element, so
            // only the first occurrence is returned; the element name enters the pattern
            // unescaped.
            string regexText = string.Format(@"(?<={0}>)[\S\s]*?(?=\<\/{0})", element);
            Match match = Regex.Match(xml, regexText, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace);
            if (match.Success)
            {
                return match.Value;
            }
            return defaultValue;
        }

        public static string GetQuery(int kundeID, string serverHash, string instanz, string datenbank)
        {
            serverHash = serverHash ?? string.Empty;
            instanz = instanz ?? string.Empty;
            datenbank = datenbank ?? string.Empty;
            // Joins ACTIVATE, the customer id, the raw server hash and the hex of instance and
            // database; for example, id 7, hash H, instance AB and a null database give
            // ACTIVATE,7,H,4142, with the empty trailing field kept.
            string q = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}", SEP, ACTIVATE, kundeID, serverHash, hex(instanz), hex(datenbank));

            return string.Format("https://support.licensing.example/mcLizenzServer/request.aspx?q={0}", q);
        }

        private static string hex(string s)
        {
            return hex(bytes(s));
        }

        private static string hex(byte[] b)
        {
            // BitConverter emits dash-separated pairs such as 41-42, and removing the dashes gives
            // 4142.
            return BitConverter.ToString(b).Replace("-", "");
        }

        private static byte[] bytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        public static string GetLizenz(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }
            // A reply must begin with OK and carry its hex payload as the second comma-separated
            // field; for example, OK,4142 decodes to AB.
            if (!response.StartsWith(OK))
            {
                return null;
            }
            string[] split = response.Split(SEP[0]);
            if (split.Length < 2)
            {
                return null;
            }

            return unhex(split[1]);
        }

        private static string unhex(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            s = s.Replace("-", "");
            s = s.Replace(" ", "");
            if (s.Length < 2)
            {
                return null;
            }

            string r = string.Empty;
            while (s.Length >= 2)
            {
                // Each pair becomes the char with that code, so bytes are not decoded as UTF-8,
                // and only ASCII text round-trips exactly through hex.
                char c = (char)Convert.ToInt32(s.Substring(0, 2), 16);
                r += c.ToString();
                s = s.Substring(2);
            }
            return r;
        }

        public static string GetCookies(string device, string notizen)
        {
            List<string> list = new List<string>();
            string deviceCookie = GetCookie("device", device);
            if (!string.IsNullOrEmpty(deviceCookie))
            {
                list.Add(deviceCookie);
            }
            string notizenCookie = GetCookie("notizen", notizen);
            if (!string.IsNullOrEmpty(notizenCookie))
            {
                list.Add(notizenCookie);
            }

            // The result looks like device=...; notizen=..., with empty values omitted and null
            // when neither is present.
            if (list.Count > 0)
            {
                return string.Join("; ", list);
            }

            return null;
        }

        private static string GetCookie(string name, string value)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
            {
                return null;
            }
            string h = hex(value);
            // 4000 hex digits are the first 2000 UTF-8 bytes, and the even limit never splits a
            // byte's pair.
            if (h.Length > 4000)
            {
                h = h.Substring(0, 4000);
            }
            return string.Format("{0}={1}", name, h);
        }

        /// <summary>
        /// These static initializers run before any static method uses them, so their place after
        /// the methods does not matter.
        /// </summary>
        private static readonly string SEP = ",";
        private static readonly string ACTIVATE = "ACTIVATE";
        private static readonly string OK = "OK";
    }
}
