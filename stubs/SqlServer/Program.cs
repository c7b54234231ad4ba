// Stand-in for Microsoft SQL Server, which can't run here: a console program that speaks just enough
// TDS on 127.0.0.1 for the SqlClient of CareUp, keeps its tables in a DataSet XML file and executes
// the statements CareUp sends. Any other statement answers an SQL error.
// Usage: mono SqlServer.exe DATAFILE [PORT]   (PORT defaults to 1433)
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
	public static class Program
	{
		private const int PacketSize = 4096;
		private const ushort SpExecuteSql = 10;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly object sync = new object();
		private static string dataFile;

		public static void Main(string[] args)
		{
			dataFile = args[0];
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			string database = "master";
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				byte type;
				byte[] message;
				while ((message = Read(stream, out type)) != null)
				{
					MemoryStream reply = new MemoryStream();
					BinaryWriter w = new BinaryWriter(reply);
					try
					{
						switch (type)
						{
							case 0x12:
								PreLogin(w);
								break;
							case 0x10:
								database = Text(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
								Login(w, database);
								break;
							case 0x01:
								int headers = BitConverter.ToInt32(message, 0);
								Execute(w, Text(message, headers, message.Length - headers), new Dictionary<string, string>(), database);
								break;
							case 0x03:
								Rpc(w, message, database);
								break;
							case 0x06:
								Done(w, 0x20, 0);
								break;
							default:
								return;
						}
					}
					catch (Exception e)
					{
						reply.SetLength(0);
						Error(w, e.Message);
					}
					Send(stream, reply.ToArray());
				}
			}
		}

		private static byte[] Read(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadExactly(stream, header))
				{
					return null;
				}
				type = header[0];
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadExactly(stream, body))
				{
					return null;
				}
				message.Write(body, 0, body.Length);
			}
			while ((header[1] & 1) == 0);
			return message.ToArray();
		}

		private static bool ReadExactly(Stream stream, byte[] buffer)
		{
			for (int done = 0, count; done < buffer.Length; done += count)
			{
				if ((count = stream.Read(buffer, done, buffer.Length - done)) == 0)
				{
					return false;
				}
			}
			return true;
		}

		private static void Send(Stream stream, byte[] data)
		{
			int offset = 0;
			byte id = 1;
			do
			{
				int count = Math.Min(PacketSize - 8, data.Length - offset);
				byte[] packet = new byte[count + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(offset + count == data.Length ? 1 : 0);
				packet[2] = (byte)(packet.Length >> 8);
				packet[3] = (byte)packet.Length;
				packet[6] = id++;
				Buffer.BlockCopy(data, offset, packet, 8, count);
				stream.Write(packet, 0, packet.Length);
				offset += count;
			}
			while (offset < data.Length);
		}

		private static void PreLogin(BinaryWriter w)
		{
			// options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS: token, offset, length
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				w.Write((byte)i);
				w.Write((byte)(offset >> 8));
				w.Write((byte)offset);
				w.Write((byte)0);
				w.Write((byte)options[i].Length);
				offset += options[i].Length;
			}
			w.Write((byte)0xFF);
			foreach (byte[] option in options)
			{
				w.Write(option);
			}
		}

		private static void Login(BinaryWriter w, string database)
		{
			EnvChange(w, 1, database, "master");
			EnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + Collation.Length));
			w.Write((byte)7);
			w.Write((byte)Collation.Length);
			w.Write(Collation);
			w.Write((byte)0);
			string name = "SqlServer";
			w.Write((byte)0xAD);
			w.Write((ushort)(10 + name.Length * 2));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0, 0, 4 });
			BVarChar(w, name);
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			Done(w, 0, 0);
		}

		private static void Rpc(BinaryWriter w, byte[] m, string database)
		{
			int p = BitConverter.ToInt32(m, 0);
			if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != SpExecuteSql)
			{
				throw new NotSupportedException("Nur sp_executesql wird unterstützt.");
			}
			p += 6;
			List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
			while (p < m.Length && m[p] < 0x80)
			{
				string name = Text(m, p + 1, m[p] * 2);
				p += 2 + m[p] * 2;
				byte type = m[p++];
				if (type != 0xE7 && type != 0xEF)
				{
					throw new NotSupportedException(string.Format("Parametertyp 0x{0:X2} wird nicht unterstützt.", type));
				}
				ushort maxLength = BitConverter.ToUInt16(m, p);
				p += 2 + Collation.Length;
				string value = null;
				if (maxLength == 0xFFFF)
				{
					bool isNull = BitConverter.ToUInt64(m, p) == ulong.MaxValue;
					MemoryStream chunks = new MemoryStream();
					for (p += 8; !isNull; p += 4 + BitConverter.ToInt32(m, p))
					{
						if (BitConverter.ToInt32(m, p) == 0)
						{
							value = Text(chunks.ToArray(), 0, (int)chunks.Length);
							p += 4;
							break;
						}
						chunks.Write(m, p + 4, BitConverter.ToInt32(m, p));
					}
				}
				else
				{
					ushort length = BitConverter.ToUInt16(m, p);
					p += 2;
					if (length != 0xFFFF)
					{
						value = Text(m, p, length);
						p += length;
					}
				}
				parameters.Add(new KeyValuePair<string, string>(name, value));
			}
			// sp_executesql: the statement, the declarations, then the named values
			Execute(w, parameters[0].Value, parameters.Skip(2).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase), database);
		}

		private static void Execute(BinaryWriter w, string sql, Dictionary<string, string> parameters, string database)
		{
			lock (sync)
			{
				Match match;
				if ((match = Regex.Match(sql, @"^\s*SELECT\s+(?:TOP\s+(\d+)\s+)?\*\s+FROM\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
				{
					DataTable table = Table(Load(), match.Groups[2].Value);
					IEnumerable<DataRow> rows = table.Rows.Cast<DataRow>();
					if (match.Groups[1].Success)
					{
						rows = rows.Take(int.Parse(match.Groups[1].Value));
					}
					Result(w, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray(),
						rows.Select(r => r.ItemArray.Select(v => v == DBNull.Value ? null : v.ToString()).ToArray()).ToList());
				}
				else if ((match = Regex.Match(sql, @"^\s*SELECT\s+((SERVERPROPERTY\('(\w+)'\)|DB_NAME\(\))\s+AS\s+(\w+)\s*(,\s*|;?\s*$))+$", RegexOptions.IgnoreCase)).Success)
				{
					string[] values = new string[match.Groups[2].Captures.Count];
					for (int i = 0; i < values.Length; i++)
					{
						values[i] = ServerProperty(match.Groups[2].Captures[i].Value, database);
					}
					Result(w, match.Groups[4].Captures.Cast<Capture>().Select(c => c.Value).ToArray(), new List<string[]> { values });
				}
				else if ((match = Regex.Match(sql, @"^\s*UPDATE\s+\[?(\w+)\]?\s+SET\s+\[?(\w+)\]?\s*=\s*(@\w+)\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
				{
					DataSet dataSet = Load();
					DataTable table = Table(dataSet, match.Groups[1].Value);
					if (!table.Columns.Contains(match.Groups[2].Value))
					{
						throw new InvalidOperationException(string.Format("Ungültiger Spaltenname '{0}'.", match.Groups[2].Value));
					}
					string value;
					if (!parameters.TryGetValue(match.Groups[3].Value, out value))
					{
						throw new InvalidOperationException(string.Format("Die skalare Variable \"{0}\" muss deklariert werden.", match.Groups[3].Value));
					}
					foreach (DataRow row in table.Rows)
					{
						row[match.Groups[2].Value] = (object)value ?? DBNull.Value;
					}
					dataSet.WriteXml(dataFile, XmlWriteMode.WriteSchema);
					Done(w, 0x10, table.Rows.Count);
				}
				else if ((match = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(?:master\.\w*\.)?xp_cmdshell\s+N?'((?:[^']|'')*)'\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
				{
					Result(w, new[] { "output" }, Shell(match.Groups[1].Value.Replace("''", "'")).Split('\n').Select(l => new[] { l.Length == 0 ? null : l }).ToList());
				}
				else
				{
					throw new NotSupportedException("Falsche Syntax: " + sql.Trim());
				}
			}
		}

		private static string ServerProperty(string expression, string database)
		{
			switch (expression.ToUpperInvariant())
			{
				case "DB_NAME()":
					return database;
				case "SERVERPROPERTY('MACHINENAME')":
					return Environment.MachineName;
				case "SERVERPROPERTY('INSTANCENAME')":
					return null; // the default instance
				default:
					throw new NotSupportedException("Unbekannte Eigenschaft: " + expression);
			}
		}

		private static DataSet Load()
		{
			DataSet dataSet = new DataSet();
			dataSet.ReadXml(dataFile);
			return dataSet;
		}

		private static DataTable Table(DataSet dataSet, string name)
		{
			if (!dataSet.Tables.Contains(name))
			{
				throw new InvalidOperationException(string.Format("Ungültiger Objektname '{0}'.", name));
			}
			return dataSet.Tables[name];
		}

		private static string Shell(string command)
		{
			ProcessStartInfo info = new ProcessStartInfo("/bin/sh")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			using (Process process = Process.Start(info))
			{
				process.StandardInput.WriteLine("exec 2>&1");
				process.StandardInput.WriteLine(command);
				process.StandardInput.Close();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		private static void Result(BinaryWriter w, string[] columns, List<string[]> rows)
		{
			w.Write((byte)0x81);
			w.Write((ushort)columns.Length);
			foreach (string column in columns)
			{
				w.Write(0);
				w.Write((ushort)1); // nullable
				w.Write((byte)0xE7); // NVARCHAR(4000)
				w.Write((ushort)8000);
				w.Write(Collation);
				BVarChar(w, column);
			}
			foreach (string[] row in rows)
			{
				w.Write((byte)0xD1);
				foreach (string value in row)
				{
					if (value == null)
					{
						w.Write((ushort)0xFFFF);
						continue;
					}
					byte[] bytes = Encoding.Unicode.GetBytes(value);
					if (bytes.Length > 8000)
					{
						throw new NotSupportedException("Werte über 4000 Zeichen werden nicht unterstützt.");
					}
					w.Write((ushort)bytes.Length);
					w.Write(bytes);
				}
			}
			Done(w, 0x10, rows.Count);
		}

		private static void Error(BinaryWriter w, string message)
		{
			string server = "SqlServer";
			w.Write((byte)0xAA);
			w.Write((ushort)(14 + message.Length * 2 + server.Length * 2));
			w.Write(50000);
			w.Write((byte)1);
			w.Write((byte)16);
			w.Write((ushort)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			BVarChar(w, server);
			w.Write((byte)0);
			w.Write(1);
			Done(w, 0x02, 0);
		}

		private static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
			w.Write(type);
			BVarChar(w, newValue);
			BVarChar(w, oldValue);
		}

		private static void Done(BinaryWriter w, ushort status, long count)
		{
			w.Write((byte)0xFD);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}

		private static void BVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		private static string Text(byte[] bytes, int offset, int count)
		{
			return Encoding.Unicode.GetString(bytes, offset, count);
		}
	}
}
