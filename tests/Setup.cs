using System;
using System.CodeDom.Compiler;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using Updater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CareUp.Tests
{
	// One test's installation folder, update server folder (files/care31), System table and
	// registry settings, and the wizard run as Program runs it. The SQL Server stand-in (port 14330,
	// as in App.config) and an update server on 127.0.0.1 start once for all tests.
	public sealed class Setup : IDisposable
	{
		public const string MdeState = "/tmp/MDEServer.running";
		private static readonly string RunDir = Path.Combine(Path.GetTempPath(), "careup-tests");
		private static readonly string DataFile = Path.Combine(RunDir, "CARE3.xml");
		private static readonly int Port;
		private static string webRoot;
		public static bool Slow;

		public readonly string Install;
		public readonly string Root;
		public UpdaterForm Form;

		static Setup()
		{
			Directory.CreateDirectory(RunDir);
			string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
			Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			new Thread(() => SqlServer.Program.Main(new[] { DataFile, "14330" })) { IsBackground = true }.Start();
			TcpListener web = new TcpListener(IPAddress.Loopback, 0);
			web.Start();
			Port = ((IPEndPoint)web.LocalEndpoint).Port;
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = web.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(_ => Serve(client));
				}
			}) { IsBackground = true }.Start();
		}

		public Setup()
		{
			Root = Path.Combine(RunDir, Guid.NewGuid().ToString("N"));
			Install = Path.Combine(Root, "inst");
			webRoot = Path.Combine(Root, "server");
			Directory.CreateDirectory(Install);
			Directory.CreateDirectory(Path.Combine(webRoot, "files", "care31"));
			Slow = false;
			File.Delete(MdeState);
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obvetec", false);
			Setting("CurrentApplication", "ExeName", "Basis");
			Setting("CurrentApplication", "TargetDir", Install);
			Setting("CareUp", "ServerName", "http://127.0.0.1:" + Port);
			Setting("CareUp", "ServerPath", "files/care31");
			SystemTable("7", "", "");
		}

		public static string LogFile
		{
			get { return Path.ChangeExtension(Application.ExecutablePath, "log"); }
		}

		public string Log
		{
			get { return File.ReadAllText(LogFile); }
		}

		public string Status
		{
			get { return Form.Controls["txtStatus"].Text; }
		}

		public Button Next
		{
			get { return (Button)Form.Controls["btnNext"]; }
		}

		public Button Cancel
		{
			get { return (Button)Form.Controls["btnCancel"]; }
		}

		// the wizard waits for Weiter (after the history, an error to retry, or nothing to update)
		public bool Waiting
		{
			get { return Next.Enabled && Cancel.Enabled; }
		}

		public static void Setting(string key, string name, string value)
		{
			Registry.SetValue(@"HKEY_CURRENT_USER\Software\Obvetec\" + key, name, value);
		}

		// the System table of the CARE3 database; id null: no System table at all
		public static void SystemTable(string id, string hash, string lizenz)
		{
			DataSet dataSet = new DataSet("CARE3");
			if (id != null)
			{
				DataTable table = dataSet.Tables.Add("System");
				table.Columns.Add("id");
				table.Columns.Add("Hash");
				table.Columns.Add("Lizenz");
				table.Rows.Add(id, hash, lizenz);
			}
			dataSet.WriteXml(DataFile, XmlWriteMode.WriteSchema);
		}

		// a managed Basis.exe with this file version that notes its start in Basis.log beside it
		public static string Basis(string version)
		{
			string exe = Path.Combine(RunDir, version, "Basis.exe");
			if (!File.Exists(exe))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(exe));
				CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(
					new CompilerParameters { OutputAssembly = exe, GenerateExecutable = true },
					"[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]\n" +
					"class Basis { static void Main() { System.IO.File.AppendAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"Basis.log\", \"Basis " + version + " gestartet\"); } }");
				Assert.False(results.Errors.HasErrors);
			}
			return exe;
		}

		public string Write(string serverFile, string text)
		{
			string path = Path.Combine(webRoot, "files", serverFile);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		public void Zip(string serverFile, string entryName, string sourceFile)
		{
			using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(webRoot, "files", serverFile)), ZipArchiveMode.Create))
			using (Stream entry = zip.CreateEntry(entryName).Open())
			{
				byte[] bytes = File.ReadAllBytes(sourceFile);
				entry.Write(bytes, 0, bytes.Length);
			}
		}

		// Basis.exe 3.1.0.1 installed, 3.1.0.2 on the server with its history and the manuals
		public void NewerBasisOnServer()
		{
			File.Copy(Basis("3.1.0.1"), Path.Combine(Install, "Basis.exe"));
			Write("care31/versions.txt", "Basis.exe;3.1.0.2;Hauptprogramm");
			Write("care31/history.txt", "[3.1.0.2]\nNeu\n[3.1.0.1]\nAlt");
			Zip("care31/care3.zip", "Basis.exe", Basis("3.1.0.2"));
			Zip("care31/handbuch.zip", "Kapitel/Handbuch.txt", Write("Handbuch.txt", "Handbuch"));
		}

		public Setup Start()
		{
			Form = new UpdaterForm();
			Form.Show();
			return this;
		}

		public void Until(Func<bool> condition)
		{
			for (DateTime until = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(10))
			{
				Assert.True(DateTime.Now < until, "Zeitüberschreitung bei: " + (Form.IsDisposed ? "(geschlossen)" : Status));
				Application.DoEvents();
			}
		}

		public void WaitFor(string text)
		{
			Until(() => Status.Contains(text));
		}

		// Weiter where the wizard waits, then wait until it waits again or closes
		public void NextStep()
		{
			Until(() => Waiting);
			Next.PerformClick();
			Until(() => !Form.Visible || Waiting);
		}

		public static string Version(string file)
		{
			return System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion;
		}

		public void Dispose()
		{
			Form?.Dispose();
		}

		private static void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				StreamReader reader = new StreamReader(stream);
				string[] request = reader.ReadLine().Split(' ');
				while (!string.IsNullOrEmpty(reader.ReadLine()))
				{
				}
				string file = Path.Combine(webRoot, Uri.UnescapeDataString(request[1]).TrimStart('/'));
				byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : null;
				byte[] head = Encoding.ASCII.GetBytes(body == null ? "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n" :
					string.Format("HTTP/1.0 200 OK\r\nContent-Length: {0}\r\nLast-Modified: {1:R}\r\n\r\n", body.Length, File.GetLastWriteTimeUtc(file)));
				stream.Write(head, 0, head.Length);
				for (int i = 0; body != null && request[0] != "HEAD" && i < body.Length; i += 8192)
				{
					stream.Write(body, i, Math.Min(8192, body.Length - i));
					if (Slow)
					{
						Thread.Sleep(20);
					}
				}
			}
		}
	}
}
