/*
 * Runs a step-by-step updater window. It reads its settings, fetches a versions list from a web
 * server and compares it with the file versions in a local target directory. It then checks a
 * maintenance limit stored in a license, downloads one zip archive, swaps the files in and
 * restarts the calling program. Control moves through DoStep, which the timer fires once per Step
 * call and which dispatches on the step field, 0 to 9; each phase either calls AutoStep to queue
 * the next tick, waits for a Next click, or calls Retry so the same phase runs again. The phases
 * share state in fields: the resolved server URL parts, the target directory, and a DataTable with
 * one row per listed file that later phases fill with local versions and with backup and rename
 * paths. Before files are replaced a sync service is stopped, and Exit starts it again when it was
 * running or the license holds module M.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Obvetec.Lib;

namespace Updater
{
	public class UpdaterForm : Form
	{
		/// <summary>
		/// Last phase index; DoStep clamps step to it, and phase 9 restarts the application and
		/// exits.
		/// </summary>
		private const int MaxStep = 9;
		/// <summary>
		/// Upper bound on start attempts in StartCareTourSyncService, whose attempts alternate
		/// between two start methods.
		/// </summary>
		private const int MaxRetryMDE = 99;
		/// <summary>
		/// Renamed copies use suffix numbers 0 to 99, searched by FindRenameNumber and swept by
		/// DeleteRenamedFiles.
		/// </summary>
		private const int MaxExtensionNumber = 99;
		/// <summary>
		/// Number of trailing extension characters GetNumberedExtension may overwrite with digits.
		/// </summary>
		private const int MaxExtensionLength = 3;
		private const string BackupExtension = ".bak";
		/// <summary>
		/// Attempt count above which the download and update phases append a repeated-failure note;
		/// with 3, the note first appears on the fourth failed attempt.
		/// </summary>
		private const int MaxVersuche = 3;
		private const string BASIS_EXE = "Basis.exe";
		/// <summary>
		/// Phase index of the download; btnCancel_Click and UpdateFiles set step to one below it so
		/// a later tick lands on or before it.
		/// </summary>
		private const int DownloadStep = 7;

		/// <summary>
		/// Readonly and true, so AutoStep queues the next phase itself instead of waiting for Next.
		/// </summary>
		private readonly bool AutoContinue = true;

		/// <summary>
		/// Executable name restarted by CallCaller; read from settings, or set to BASIS_EXE in
		/// UpdateToNextVersion when still empty there.
		/// </summary>
		private string currentApplication = string.Empty;

		private Button btnNext;
		private Button btnCancel;
		private Label lblCaption;

		/// <summary>
		/// Current phase: -1 before the first tick, then 0 to MaxStep. DoStep raises it by one per
		/// tick; Retry and the failure paths lower it so a phase repeats.
		/// </summary>
		private int step;
		/// <summary>
		/// One row per file in the server versions list; LFNR, FileName and ServerVersion come from
		/// the server, LocalVersion from the target directory, and BackupFileName and
		/// RenameFileName are set while files are swapped so a failure can be rolled back.
		/// </summary>
		private DataTable dataTable;

		private string serverName = string.Empty;
		private string serverPath = string.Empty;
		private string versionsFileName = string.Empty;
		private string historyFileName = string.Empty;
		private string targetDir = string.Empty;
		private string archiveFileName = string.Empty;
		/// <summary>
		/// Raw text of the server history file, loaded together with the versions list and cut down
		/// by DisplayHistory.
		/// </summary>
		private string fullHistory = string.Empty;

		private ProgressBar prg;
		/// <summary>
		/// Attempt counter shared by the download and update phases; each attempt adds one, and
		/// phases 5 and 6 and a successful download reset it to 0.
		/// </summary>
		private int versuch;
		/// <summary>
		/// The log sits beside the executable with a .log extension; UpdaterForm_Load deletes it,
		/// so it covers a single run.
		/// </summary>
		private readonly string logFile = Path.ChangeExtension(Application.ExecutablePath, "log");

		/// <summary>
		/// Set once UpdateFiles sees the sync service running before stopping it; Exit then
		/// restarts the service.
		/// </summary>
		private bool careTourSyncServiceWasRunning;
		/// <summary>
		/// Set by CheckLicense when the license has module M; it also makes Exit restart the
		/// service.
		/// </summary>
		private bool mdeServerLizenz;
		/// <summary>
		/// Set when the form has closed; StartCareTourSyncService then neither starts waiting nor
		/// keeps retrying.
		/// </summary>
		private bool isClosed;

		/// <summary>
		/// Write-only progress setter; a value of 0 hides the bar. Errors, such as a value outside
		/// the bar's Minimum..Maximum range, are swallowed so progress display never stops a phase.
		/// </summary>
		private int Percent
		{
			set
			{
				try
				{
					prg.Value = value;
					prg.Visible = prg.Value > 0;
					prg.Refresh();
					// Pumps pending messages so the bar repaints while long work runs on the UI
					// thread.
					Application.DoEvents();
				}
				catch
				{
				}
			}
		}

		private IContainer components;
		private Label lbl0;
		private Label lblOnline;
		private Label lblCompare;
		private Label lblHistory;
		private Label lblDownload;
		private Label lblUpdate;
		private Label lblDone;
		private TextBox txtStatus;
		private System.Windows.Forms.Timer tmr;

		public UpdaterForm()
		{
			InitializeComponent();
			// Handlers are attached only at run time, so opening the form in the designer does not
			// run the update phases.
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				AddEventHandler();
			}
		}

		#region " Backup/Download "

		private void AddEventHandler()
		{
			FormClosed += UpdaterForm_FormClosed;
			Load += UpdaterForm_Load;
			btnNext.Click += btnNext_Click;
			btnCancel.Click += btnCancel_Click;
			tmr.Tick += Tmr_Tick;
		}

		private void UpdaterForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			this.isClosed = true;
		}

		private void UpdaterForm_Load(object sender, EventArgs e)
		{
			try
			{
				if (System.IO.File.Exists(this.logFile))
				{
					System.IO.File.Delete(this.logFile);
				}
			}
			catch
			{
			}

			prg.Visible = false;

			// Starts below 0 so the first DoStep computes max(-1 + 1, 0) = 0 and runs the settings
			// phase.
			step = -1;

			Step();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// During the download phase, a busy download is cancelled and step goes back to
			// DownloadStep - 1 instead of leaving the program; in any other case Cancel exits,
			// which may restart the sync service.
			if (step == DownloadStep)
			{
				if (Download.Busy)
				{
					Download.Cancel();
					step = DownloadStep - 1;
				}
				else
				{
					Exit();
				}
			}
			else
			{
				Exit();
			}
		}

		private void btnNext_Click(object sender, EventArgs e)
		{
			// Disables Next before queueing the next phase so a second click cannot queue it
			// twice.
			Abort();

			Step();
		}

		private void Tmr_Tick(object sender, EventArgs e)
		{
			// Stopping first turns the timer into a one-shot, so each Step call yields exactly one
			// DoStep.
			tmr.Stop();

			Application.DoEvents();

			DoStep();
		}

		/// <summary>
		/// Status shows normal text and Error shows red text; both log the message and pump
		/// messages so the text appears during long work.
		/// </summary>
		private void Status(string message)
		{
			txtStatus.ForeColor = SystemColors.WindowText;
			txtStatus.Text = message;

			Log(message);

			this.Refresh();
			Application.DoEvents();
		}

		private void Error(string message)
		{
			txtStatus.ForeColor = Color.Red;
			txtStatus.Text = message;

			Log(message);

			this.Refresh();
			Application.DoEvents();
		}

		/// <summary>
		/// The text box only shows the short message; the log gets the message followed by the full
		/// exception text.
		/// </summary>
		private void Error(string message, Exception exception)
		{
			txtStatus.ForeColor = Color.Red;
			txtStatus.Text = message;

			message = string.Format("{0}" + Environment.NewLine + "{1}", message, exception);

			Log(message);

			this.Refresh();
			Application.DoEvents();
		}

		private void Log(string message)
		{
			try
			{
				if (string.IsNullOrEmpty(message))
				{
					return;
				}

				// Leading line breaks are trimmed because each entry is itself prefixed with a
				// line break and a short timestamp.
				if (message.StartsWith(Environment.NewLine))
				{
					message = message.TrimStart(Environment.NewLine.ToCharArray());
				}

				message = string.Format(Environment.NewLine + "{0:g}: {1}", DateTime.Now, message);
				File.AppendAllText(this.logFile, message);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Waits while keeping the window responsive, pumping messages every 250 ms; with a message
		/// it shows a countdown, e.g. a 5000 ms wait shows "message 5", "message 4" and so on, and
		/// finally the bare message.
		/// </summary>
		private void Wait(long milliseconds, string message)
		{
			DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
			 
			while (DateTime.Now < until)
			{
				if (!string.IsNullOrEmpty(message))
				{
					this.Status(string.Format("{0} {1:0}", message, (until - DateTime.Now).TotalSeconds));
				}
				
				Application.DoEvents();
				Thread.Sleep(250);
			}

			if (!string.IsNullOrEmpty(message))
			{
				Status(message);
			}
		}

		private void EnableFields(bool next, bool cancel)
		{
			btnNext.Enabled = next;
			btnCancel.Enabled = cancel;

			if (next)
			{
				btnNext.Focus();
			}

			Application.DoEvents();
		}

		/// <summary>
		/// Lowers step by one so the next DoStep raises it back and reruns the failed phase; e.g. a
		/// failure in phase 2 leaves step at 1, and Next runs phase 2 again.
		/// </summary>
		private void Retry()
		{
			step--;

			EnableFields(true, true);
		}

		private void Abort()
		{
			EnableFields(false, true);
		}

		private void Finish()
		{
			btnNext.Text = "Fertig stellen";
			EnableFields(true, false);
		}

		/// <summary>
		/// Restarts the sync service before closing, while isClosed is still false; once the form
		/// has closed, StartCareTourSyncService returns at once.
		/// </summary>
		private void Exit()
		{
			if (careTourSyncServiceWasRunning || mdeServerLizenz)
			{
				StartCareTourSyncService();
			}

			this.Hide();
			Close();
			Application.Exit();
		}

		/// <summary>
		/// Shows "Bereit." and, with AutoContinue, disables Next and queues the next phase on the
		/// timer.
		/// </summary>
		private void AutoStep()
		{
			Status("Bereit.");

			if (AutoContinue)
			{
				Abort();

				Step();
			}
			else
			{
				EnableFields(true, true);
			}
		}

		/// <summary>
		/// Restarting the timer defers DoStep to a later tick, so a phase never runs inside the
		/// handler that queued it and the UI can repaint between phases.
		/// </summary>
		private void Step()
		{
			tmr.Stop();
			tmr.Start();
			Application.DoEvents();
		}

		private void DoStep()
		{
			// Clamps step to 0..MaxStep; e.g. step -1 gives 0, and once CompareVersions has set
			// step to 9 the next tick stays at 9.
			step = Math.Min(MaxStep, Math.Max(step + 1, 0));

			UpdateLabels();

			switch (step)
			{
				case 0:
					if (LoadSettings())
					{
						Percent = 5;
						AutoStep();
					}
					else
					{
						Abort();
					}

					break;

				case 1:
					if (InitDataTable())
					{
						Percent = 10;
						AutoStep();
					}
					else
					{
						Abort();
					}

					break;

				// UpdateToNextVersion may switch serverPath to the next minor release's folder
				// before the versions list is loaded from it; its own failures only log and leave
				// the path as it was.
				case 2:
					UpdateToNextVersion();

					if (LoadServerVersions())
					{
						Percent = 20;
						AutoStep();
					}
					else
					{
						Retry();
					}
					break;

				case 3:
					if (LoadLocalVersions())
					{
						Percent = 25;
						AutoStep();
					}
					else
					{
						Retry();
					}
					break;

				case 4:
					if (CompareVersions())
					{
						Percent = 30;
						// CompareVersions sets step to MaxStep when no file is newer; the phase
						// then stops with Next enabled, and Next runs phase 9, which restarts the
						// application and exits.
						if (step == MaxStep)
						{
							//kein Update erforderlich
							EnableFields(true, true);
						}
						else
						{
							AutoStep();
						}
					}
					else
					{
						Abort();
					}
					break;

				case 5:
					if (CheckLicense())
					{
						Percent = 35;
						versuch = 0;
						AutoStep();
					}
					else
					{
						Abort();
					}
					break;

				case 6:
					// The history phase always waits for Next, so the user can read the changes
					// shown in the status box.
					if (DisplayHistory())
					{
						Percent = 40;
						versuch = 0;
						EnableFields(true, true);
					}
					else
					{
						Abort();
					}
					break;

				case DownloadStep:
					if (DownloadFiles())
					{
						Percent = 60;
						versuch = 0;
						AutoStep();
					}
					else
					{
						// versuch counts attempts, so with MaxVersuche at 3 this note shows from
						// the fourth failed download on.
						if (versuch > MaxVersuche)
						{
							txtStatus.Text += Environment.NewLine + "Download schon " + versuch.ToString() + "x gescheitert!";
						}

						Retry();
					}
					break;

				case 8:
					// After a successful swap the manuals are refreshed; AutoStep queues phase 9
					// on the timer, and Finish then relabels and enables Next until that tick
					// runs.
					if (UpdateFiles())
					{
						UpdateHelp();
						Percent = 100;
						AutoStep();

						Finish();
					}
					else
					{
						if (versuch > MaxVersuche)
						{
							txtStatus.Text += Environment.NewLine + "Aktualisieren schon " + versuch.ToString() + "x gescheitert!";
						}

						Retry();
					}
					break;

				// Restarts the program named in currentApplication, then exits.
				case MaxStep:
					CallCaller();

					Exit();
					break;
			}
		}

		#endregion " Backup/Download "

		#region " Schritte "

		/// <summary>
		/// Bold text, taken from lbl0's font, marks the phases reached; the others use the
		/// caption's regular font. E.g. at step 3 the connection and comparison labels are bold.
		/// </summary>
		private void UpdateLabels()
		{
			lblOnline.Font = step >= 2 ? lbl0.Font : lblCaption.Font;
			lblCompare.Font = step >= 3 ? lbl0.Font : lblCaption.Font;
			lblHistory.Font = step >= 6 ? lbl0.Font : lblCaption.Font;
			lblDownload.Font = step >= DownloadStep ? lbl0.Font : lblCaption.Font;
			lblUpdate.Font = step >= 8 ? lbl0.Font : lblCaption.Font;
			lblDone.Font = step >= MaxStep ? lbl0.Font : lblCaption.Font;
		}

		/// <summary>
		/// Resolves the target directory and the server URL parts from settings read through Z_REG;
		/// any exception is shown and the phase aborts with only Cancel enabled.
		/// </summary>
		private bool LoadSettings()
		{
			try
			{
				Status("Einstellungen lesen...");
				
				this.Text = string.Format("{0} {1}", Application.ProductName, Application.ProductVersion);

				lblCaption.Text = string.Format(
					"{0} wird jetzt versuchen, die Installation von {1} auf den neuesten Stand zu bringen.\r\n" +
					"Für diesen Vorgang brauchen Sie eine funktionierende Internet-Verbindung.\r\n" +
					"\r\n" +
					"Wichtig: {1}-Programme dürfen dabei auf keinem Rechner im Netzwerk laufen.",
					Application.ProductName, "CAREOLINE®");

				currentApplication = mc.nz(Z_REG.GetSetting(key: "CurrentApplication", appName: string.Empty, valueName: "ExeName"), string.Empty);

				// The target directory fallbacks are tried in order, each only when the previous
				// ones gave an empty result.
				if (string.IsNullOrEmpty(targetDir))
				{
					targetDir = mc.nz(Z_REG.GetSetting(key: "CurrentApplication", appName: string.Empty, valueName: "TargetDir"), string.Empty);
				}

				if (string.IsNullOrEmpty(targetDir))
				{
					targetDir = mc.nz(Z_REG.GetSetting(key: "CARE3", appName: "", valueName: "AppPath"), targetDir);
				}

				// The last fallback builds a share path on the database server: e.g.
				// "SRV\SQLEXPRESS" loses its instance part and yields \\SRV\ followed by the fixed
				// folder name.
				if (string.IsNullOrEmpty(targetDir))
				{
					// gab mal Fehler MachineName statt ComputerName

					string s = mc.nz(Z_REG.GetMachineSetting("CARE3", "Database", "dbServer", null), SystemInformation.ComputerName);
					if (!string.IsNullOrEmpty(s))
					{
						if (s.Contains("\\")) // Instance
						{
							s = s.Remove(startIndex: s.IndexOf(value: "\\"));
						}

						targetDir = @"\\" + s + @"\CARE3";
					}
				}

				if (string.IsNullOrEmpty(targetDir))
				{
					throw new ApplicationException("Zielverzeichnis nicht bestimmbar!");
				}

				serverName = mc.nz(Z_REG.GetSetting(key: "", appName: "CareUp", valueName: "ServerName"), "files.vendor.example");
				// Adds a scheme when none is given, so new Uri(serverName) gets an absolute URI.
				if (!serverName.Contains("://"))
				{
					serverName = "https://" + serverName;
				}
				serverPath = mc.nz(Z_REG.GetSetting(key: "", appName: "CareUp", valueName: "ServerPath"), "files/care31");
				// The slashes matter for the Uri joins below: the leading one makes the path start
				// at the host root, and the trailing one keeps the last folder when a file name is
				// resolved against it, so "a/b" becomes "/a/b/".
				if (!serverPath.StartsWith("/"))
				{
					serverPath = "/" + serverPath;
				}
				if (!serverPath.EndsWith("/"))
				{
					serverPath += "/";
				}
				versionsFileName = mc.nz(Z_REG.GetSetting(key: "", appName: "CareUp", valueName: "VersionFile"), "versions.txt");
				historyFileName = mc.nz(Z_REG.GetSetting(key: "", appName: "CareUp", valueName: "HistoryFile"), "history.txt");

				archiveFileName = "care3.zip";
				return true;
			}
			catch (Exception e)
			{
				Error("Fehler beim Lesen der Einstellungen!", e);
				return false;
			}
		}

		private bool InitDataTable()
		{
			try
			{
				Status("Tabelle erzeugen...");
				
				// A fresh table each time, so a rerun of this phase starts with no columns or
				// rows.
				dataTable = new DataTable();

				dataTable.Columns.Add("LFNR", typeof(int));
				dataTable.Columns.Add("FileName", typeof(string));
				dataTable.Columns.Add("LocalVersion", typeof(string));
				dataTable.Columns.Add("ServerVersion", typeof(string));

				dataTable.Columns.Add("RenameFileName", typeof(string));
				dataTable.Columns.Add("BackupFileName", typeof(string));

				return true;
			}
			catch (Exception e)
			{
				Error("Fehler beim Erstellen der Tabelle!", e);
				return false;
			}
		}

		/// <summary>
		/// Looks for the next minor release on the server and, when the license allows it, points
		/// serverPath at that release's folder; every failure only logs and returns, leaving
		/// serverPath unchanged.
		/// </summary>
		private void UpdateToNextVersion()
		{
			// look in first line, are versions listed, with ';' : Basis.exe;3.3.16.2

			Status("Update auf nächste Version prüfen...");
			
			Version version;

			try
			{
				version = new Version(Application.ProductVersion);
			}
			catch
			{
				Log("Next: aktuelle Version nicht lesebar!");
				return;
			}

			// Version(Major, Minor + 1) has no build part, so when running 3.1.x it sorts below
			// any 3.2.x.y listed on the server.
			Version nextVersion = new Version(version.Major, version.Minor + 1);
			string v31 = string.Format("{0}{1}", version.Major, version.Minor);
			string nextV31 = string.Format("{0}{1}", nextVersion.Major, nextVersion.Minor);

			// The folder is found by replacing the joined major and minor digits as text; e.g.
			// version 3.1 turns "31" into "32", so "/x31/" becomes "/x32/". Every occurrence in
			// the path is replaced.
			string nextPath = serverPath.Replace(v31, nextV31);

			string versions = mc.ReadFile(new Uri(new Uri(new Uri(serverName), nextPath), versionsFileName).ToString());
			// No versions list in the next folder means no next release, and the method ends here.
			if (string.IsNullOrEmpty(versions))
			{
				return;
			}

			Version nextOnlineVersion = null;

			if (string.IsNullOrEmpty(currentApplication))
			{
				currentApplication = BASIS_EXE;
			}

			foreach (string s in versions.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
			{
				if (string.IsNullOrEmpty(s) ||
					!s.StartsWith(this.currentApplication, StringComparison.InvariantCultureIgnoreCase))
				{
					// for "\r\n" empty lines and other files
					continue;
				}

				var parts = s.Split(';');
				if (parts.Length <= 1)
				{
					continue;
				}

				string onlineVersion = parts[1].
					Replace(",", ".").
					Replace(" ", "");

				try
				{
					var nextV = new Version(onlineVersion);
					if (nextV < nextVersion)
					{
						continue;
					}
					nextOnlineVersion = nextV;
					break;
				}
				catch
				{
					Log("Next: nicht lesebare Version!");
					return;
				}
			}

			if (nextOnlineVersion == null)
			{
				Log("Next: keine nächste Version gefunden!");
				return;
			}

			// The license text and the system id come from the first System row; no row or a read
			// error ends the method.
			string lizenz = null;
			int systemId = 0;
			try
			{
				var dr = Database.GetDataRow("\r\n" +
					"SELECT TOP 1 *\r\n" +
					"FROM System\r\n"
					);
				if (dr == null)
				{
					return;
				}
				lizenz = mc.nz(dr["Lizenz"]);
				systemId = mc.nz(dr["id"], -1);
			}
			catch
			{
				Log("Next: System kann nicht gelesen werden!");
				return;
			}

			bool switchToNext = false;
			bool activate = false;

			// Decides from the license's WartungMaxVersion tag. An empty license changes nothing.
			// An empty tag sets activate and sets switchToNext to emptyOk. Otherwise the parts are
			// compared as integers from left to right: a larger part in the next version sets
			// activate, while a smaller part or an equal prefix sets switchToNext.
			Action<bool> Activate = delegate (bool emptyOk)
			{
				if (string.IsNullOrEmpty(lizenz))
				{
					return;
				}

				string wartungMax = License.GetTagContent(lizenz, "WartungMaxVersion");
				if (string.IsNullOrEmpty(wartungMax))
				{
					activate = true;
					switchToNext = emptyOk;
					return;
				}

				try
				{
					string[] t = nextOnlineVersion.ToString().Split('.');
					string[] m = wartungMax.Split('.');

					for (int i = 0; i < t.Length && i < m.Length; i++)
					{
						int i1 = mc.nz(t[i], 0);
						int i2 = mc.nz(m[i], 0);

						if (i1 > i2)
						{
							string log = string.Format("Next: wartungMax {0} < next {1}", wartungMax, nextOnlineVersion);
							Log(log);
							activate = true;
							return;
						}

						if (i1 < i2)
						{
							break;
						}
					}
					switchToNext = true;
				}
				catch
				{
					string log = string.Format("Next: Prüfung wartungMax {0}, next {1} fehlgeschlagen!", wartungMax, nextOnlineVersion);
					Log(log);
				}
			};

			// First pass with the stored license; an empty tag only requests activation here.
			Activate(false);

			// Activation requests a new license online, using the server hash tag and the SQL
			// instance and database names. The decision then runs again on the new license, this
			// time accepting an empty tag.
			if (activate)
			{
				// AAC125337 Lizenz anfragen
				if (string.IsNullOrEmpty(lizenz))
				{
					Log("Next: Lizenz leer!");
					return;
				}
				string serverHash = License.GetTagContent(lizenz, "ServerHash");
				if (string.IsNullOrEmpty(serverHash))
				{
					Log("Next: ServerHash leer!");
					return;
				}

				string dbServer = null;
				string database = null;

				try
				{
					var dr = Database.GetDataRow("\r\n" +
						"SELECT\r\n" +
						"SERVERPROPERTY('MachineName') AS MachineName,\r\n" +
						"SERVERPROPERTY('InstanceName') AS InstanceName,\r\n" +
						"DB_NAME() AS DatabaseName\r\n"
						);

					// Only an empty database name stops the request; dbServer is passed on as
					// read.
					dbServer = mc.nz(dr["InstanceName"]);
					database = mc.nz(dr["DatabaseName"]);
				}
				catch
				{
					Log("Next: Datenbank/Instanz kann nicht bestimmt werden!");
					return;
				}

				if (string.IsNullOrEmpty(database))
				{
					Log("Next: Datenbank/Instanz leer!");
					return;
				}

				Log("Next: Online-Aktivierung anfragen...");

				// AAC130454 Online-Aktivierung der Lizenz

				string query = License.GetQuery(systemId, serverHash, dbServer, database);

				string productVersion = string.Format("{0} {1}", Application.ProductName, Application.ProductVersion);
				string cookies = License.GetCookies(null, productVersion);

				string s = License.GetLizenz(mc.ReadFile(query, cookies));
				if (string.IsNullOrEmpty(s))
				{
					Log("Next: Online-Aktivierung fehlgeschlagen!");
					return;
				}

				// The activated license replaces the local copy before the second decision pass
				// and is written to the System table only if that pass allows switching.
				lizenz = s;
				Activate(true);
				if (!switchToNext)
				{
					Log("Next: Aktualisierung nicht lizensiert!");
					return;
				}

				try
				{
					Database.Execute("\r\n" +
						"UPDATE System\r\n" +
						"SET Lizenz=@lizenz\r\n"
						,
						new System.Data.SqlClient.SqlParameter("@lizenz", s)
						);
				}
				catch
				{
					Log("Next: Speichern der Aktivierung nicht möglich!");
					return;
				}
			} // if (activate)

			// From here on, every phase uses the next release's folder, including the downloads
			// and the manuals.
			if (switchToNext)
			{
				Log("Next: auf nächste Version aktualisieren...");
				// wenn lizenzschluessel passt jetzt Update auf die naechste version...
				this.serverPath = nextPath;
			}
		} // UpdateToNextVersion()

		/// <summary>
		/// Refills the table from the versions list. Lines starting with # are skipped; every other
		/// line needs at least three ';' parts, and a blank line fails that check. The history file
		/// is then loaded, where a failure is only reported. The phase succeeds only with at least
		/// one row.
		/// </summary>
		private bool LoadServerVersions()
		{
			try
			{
				Status("Versionsinformationen vom Server laden...");
				
				string path = new Uri(new Uri(new Uri(serverName), serverPath), this.versionsFileName).ToString();
				var s = mc.ReadFile(path);
				if (string.IsNullOrEmpty(s))
				{
					Error("versions.txt nicht gefunden!");
					return false;
				}

				// Cleared so a retried phase does not add the rows twice.
				dataTable.Rows.Clear();

				using (StringReader reader = new StringReader(s))
				{
					string serverLine;

					while ((serverLine = reader.ReadLine()) != null)
					{
						if (serverLine.StartsWith("#"))
						{
							// for comments (testweise auskommentierte Files)
							continue;
						}

						var parts = serverLine.Split(';');
						if (parts.Length < 3)
						{
							Error(string.Format("Ungültige Versions-Datei: {0}!", path));
							return false;
						}

						DataRow dataRow = dataTable.NewRow();

						// A 1-based running number in list order.
						dataRow["LFNR"] = dataTable.Rows.Count + 1;
						dataRow["FileName"] = parts[0];
						dataRow["ServerVersion"] = parts[1];

						dataTable.Rows.Add(dataRow);
					}
				}
			}
			catch (Exception e)
			{
				Error("Fehler beim Füllen der Tabelle!", e);
				return false;
			}

			try
			{
				Status("Lade Verlauf...");
				
				string path = new Uri(new Uri(new Uri(serverName), serverPath), this.historyFileName).ToString();
				this.fullHistory = mc.ReadFile(path);
			}
			catch (Exception e)
			{
				Error("Fehler beim Laden des Verlaufs!", e);
			}

			return dataTable.Rows.Count > 0;
		}

		/// <summary>
		/// Stores mc.FileVersion's result for each file under targetDir in LocalVersion; the first
		/// exception fails the phase.
		/// </summary>
		private bool LoadLocalVersions()
		{
			try
			{
				Status("Lokale Versionsinformationen laden...");
				foreach (DataRow localRow in dataTable.Rows)
				{
					string localName = mc.nz(localRow["FileName"], string.Empty);
					string localVersion = mc.FileVersion(Path.Combine(targetDir, localName));
					localRow["LocalVersion"] = localVersion;
				}

				return true;
			}
			catch (Exception e)
			{
				Error("Fehler beim Lesen der lokalen Versionen!", e);
				return false;
			}
		}

		/// <summary>
		/// Returns true at the first file whose server version is greater than its local one,
		/// skipping files with an empty version on either side. When no file is newer, step is set
		/// to MaxStep, so phase 4 stops and the next tick finishes.
		/// </summary>
		private bool CompareVersions()
		{
			try
			{
				Status("Versionen vergleichen...");

				foreach (DataRow serverRow in dataTable.Rows)
				{
					Application.DoEvents();

					// A local file name for the error text; inside this loop it hides the
					// serverName field.
					string serverName = string.Empty;

					try
					{
						serverName = mc.nz(serverRow["FileName"], string.Empty);

						string localVersion = mc.nz(serverRow["LocalVersion"], string.Empty);
						string serverVersion = mc.nz(serverRow["ServerVersion"], string.Empty);

						localVersion = localVersion.Replace(",", ".").Replace(" ", "");
						serverVersion = serverVersion.Replace(",", ".").Replace(" ", "");

						if (!string.IsNullOrEmpty(localVersion) && !string.IsNullOrEmpty(serverVersion))
						{
							Version lV = new Version(localVersion);
							Version sV = new Version(serverVersion);

							if (sV > lV)
							{
								return true;
							}
						}
					}
					catch (Exception e)
					{
						Error(string.Format("Versionen für {0} konnten nicht verglichen werden!", serverName), e);
						return false;
					}
				}
				Status(string.Format("{0} ist bereits auf dem aktuellen Stand. Sie brauchen kein Update durchzuführen.", "CAREOLINE®"));
				step = MaxStep;
				return true;
			}
			catch (Exception e)
			{
				Error("Fehler beim Vergleichen der Versionen!", e);
				return false;
			}
		}

		/// <summary>
		/// Checks the System row against the license. A missing id, hash or license passes. A
		/// KundeID tag that differs from the id fails. Module M is noted for Exit. Finally,
		/// Basis.exe's server version must not exceed WartungMaxVersion, compared part by part.
		/// </summary>
		private bool CheckLicense()
		{
			try
			{
				Status("Lizenzen vergleichen...");

				DataRow dataRow = Database.GetDataRow(
					"\r\n" +
					"SELECT *\r\n" +
					"FROM System\r\n"
					);

				if (dataRow == null)
				{
					Error("System-Tabelle fehlerhaft!");
					return false;
				}

				int id = mc.nz(dataRow["id"], -1);
				string hash = mc.nz(dataRow["Hash"]);
				string lizenz = mc.nz(dataRow["Lizenz"]);

				if (id <= 0 || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(lizenz))
				{
					return true;
				}

				if(!string.Equals(License.GetTagContent(lizenz, "KundeID"), id.ToString()))
				{
					Error("Kundennummer in Lizenz stimmt nicht!");
					return false;
				}

				if (!string.IsNullOrEmpty(License.GetModul(lizenz, "M")))
				{
					mdeServerLizenz = true;
				}

				string lizenzVersion = License.GetTagContent(lizenz, "WartungMaxVersion");

				if (string.IsNullOrEmpty(lizenzVersion))
				{
					return true;
				}

				foreach (DataRow serverRow in dataTable.Rows)
				{
					Application.DoEvents();

					string serverName = string.Empty;

					try
					{
						serverName = mc.nz(serverRow["FileName"], string.Empty);

						if (!string.Equals(serverName, BASIS_EXE, StringComparison.InvariantCultureIgnoreCase))
						{
							continue;
						}

						var serverVersion = mc.nz(serverRow["ServerVersion"], string.Empty);

						if (!string.IsNullOrEmpty(serverVersion))
						{
							string[] s = serverVersion.Split('.');
							string[] m = lizenzVersion.Split('.');

							// E.g. server 3.4.1 against limit 3.3: 3 equals 3, then 4 > 3, so the
							// update is refused; against limit 3.4 the common parts match and the
							// check passes.
							for (int i = 0; i < s.Length && i < m.Length; i++)
							{
								var i1 = mc.nz(s[i], -1);
								var i2 = mc.nz(m[i], -1);

								if (i1 > i2)
								{
									string wText = string.Format(
										"Für das online verfügbare Update von {0} wurde kein gültiger Wartungsvertrag abgeschlossen.\r\n" +
										"Bitte beachten Sie, dass Updates (auch Downloads aus dem Internet) nur mit gültigem Wartungsvertrag zur Verfügung gestellt werden.\r\n" +
										"Bitte rufen Sie uns an, wir machen Ihnen gerne ein Angebot:\r\n" +
										"\r\nObvetec Systemhaus GmbH\r\nTel: {1}\r\nFax: {2}\r\n" +
										"\r\nDas Online-Update wird abgebrochen.\r\n",
										"CAREOLINE®", "+49 (30) 5550100-0", "+49 (30) 5550100-60");

									Error(wText);

									return false;
								}

								if (i1 < i2)
								{
									break;
								}
							}
						}
					}
					catch (Exception e)
					{
						Error(string.Format("Wartungsvertrag für {0} konnte nicht verglichen werden!", serverName), e);
						return false;
					}
				}

				return true;
			}
			catch (Exception e)
			{
				Error("Fehler beim Lizenzvergleich!", e);
				return false;
			}
		}

		private bool DisplayHistory()
		{
			//Beim Download-Vorgang wird nun auch eine History-Datei vom Server abgeholt, 
			//und zwar aus dem gleichen Verzeichnis, in dem auch die Versions-Datei liegt. 
			//Name der History-Datei ist am CareUp-Registry-Eintrag zu hinterlegen, STD-Name: history.txt.
			//Ist keine History-Datei vorhanden, bleibt es bei der üblichen 
			//Verfahrensweise ohne zusätzliche Anzeige.
			//Angezeigt werden die Upgrade-Hinweise der Versionen, die neuer als die installierte sind, 
			//die früheren Versionen aber nicht.

			if (string.IsNullOrEmpty(fullHistory))
			{
				return true;
			}

			try
			{
				// Without a local Basis.exe version this stays 0.0, so the history is shown up to
				// any header of 0.0, or in full when there is none.
				Version localBasis = new Version();
				foreach (DataRow dataRow in dataTable.Rows)
				{
					if (string.Equals(mc.nz(dataRow["FileName"], string.Empty), BASIS_EXE, StringComparison.InvariantCultureIgnoreCase))
					{
						string locVer = mc.nz(dataRow["LocalVersion"], string.Empty);
						if (!string.IsNullOrEmpty(locVer))
						{
							localBasis = new Version(locVer);
							break;
						}
					}
				}

				string history = string.Empty;
				
				// Cuts the history at the first "[version]" header that is not newer than the
				// local Basis.exe version, which expects the newest entries first; e.g. local
				// 3.3.11 with headers [3.3.13], [3.3.12] and [3.3.11] shows the first two
				// sections.
				using (StringReader reader = new StringReader(fullHistory))
				{
					string line;

					while ((line = reader.ReadLine()) != null)
					{
						if (line.StartsWith("[") && line.EndsWith("]"))
						{
							// Trailing dots are trimmed as well, so "[3.3.11.]" parses as 3.3.11.
							string lineVersion = line.TrimStart('[').TrimEnd(']', '.'); // auch ']' weil "[3.3.11]" 
							if (!string.IsNullOrEmpty(lineVersion) && new Version(lineVersion) <= localBasis)
							{
								break;
							}
						}

						history += line + Environment.NewLine;
					}
				}
				history = history.Trim();
				if (string.IsNullOrEmpty(history))
				{
					history = "Keine Änderungsinformationen.";
				}
				txtStatus.Text = history;

				return true;
			}
			catch (Exception)
			{
				// history fail no problem
				txtStatus.Text = fullHistory.Replace("\n", Environment.NewLine);
				// After an unparsable header the full text is shown, with bare \n turned into line
				// breaks for the text box; the phase still succeeds.
				return true;
			}
		}

		private bool DownloadFiles()
		{
			try
			{
				Status("Download...");
				
				// Counted before any work, so failed attempts count as well.
				versuch++;
				string localArchivePath = Path.Combine(targetDir, "updates");
				
				//Das lokale Archiv ist mit der aktuellen Version zu ersetzen, 
				//nachdem der CareUp geprüft hat, ob die online-Version noch aktuell ist. 

				if (!Directory.Exists(localArchivePath))
				{
					Directory.CreateDirectory(localArchivePath);
				}

				string remoteArchiveFile = new Uri(new Uri(new Uri(serverName), serverPath), this.archiveFileName).ToString();
				string localArchiveFile = Path.Combine(localArchivePath, this.archiveFileName);

				prg.Visible = true;

				bool result = Download.File(remoteArchiveFile, localArchiveFile, prg);
				if (!result)
				{
					throw new Exception(Download.LastError + Environment.NewLine + remoteArchiveFile);
				}
				return result;
			}
			catch (Exception e)
			{
				Error("Fehler beim Laden der Updates!", e);
				return false;
			}
			finally
			{
				prg.Visible = false;
			}
		}

		/// <summary>
		/// Swaps in the downloaded files. It extracts the archive into updates and stops the sync
		/// service. Each existing file is copied to backups and moved to a numbered name, then the
		/// new files are copied in; on any error the backups are copied back. Renamed copies are
		/// swept before and after. The finally block adds a hint for the user.
		/// </summary>
		private bool UpdateFiles()
		{
			bool downloadError = false;
			bool updateError = false;

			try
			{
				Status("Dateien aktualisieren...");

				versuch++;
				string backupPath = Path.Combine(targetDir, "backups");
				if (!Directory.Exists(backupPath))
				{
					Directory.CreateDirectory(backupPath);
				}

				string localArchivePath = Path.Combine(targetDir, "updates");
				if (!Directory.Exists(localArchivePath))
				{
					Directory.CreateDirectory(localArchivePath);
				}

				//Das Archiv (zip) lokal entpacken 
				bool archivOk = true;

				try
				{
					// Entries are placed through GetExtractPath; its InvalidDataException is not
					// an IOException, so a bad entry path lands in the second catch.
					using (ZipStorer archive = ZipStorer.Open(Path.Combine(localArchivePath, this.archiveFileName), FileAccess.Read))
					{
						//Im zip sind ALLE Dateien eines Updates 
						foreach (ZipStorer.ZipFileEntry entry in archive.ReadCentralDir())
						{
							string file = GetExtractPath(localArchivePath, entry.FilenameInZip);
							archive.ExtractFile(entry, file);
							Application.DoEvents();
						}
					}
				}
				catch (IOException exIO)
				{
					archivOk = false;
					downloadError = true;

					Error("Fehlerhafter Download!", exIO);
					// A damaged archive sends the run back toward the download: step becomes 6
					// here and Retry lowers it to 5, so the following ticks rerun phase 6 and then
					// the download.
					step = DownloadStep - 1;

					return false;
				}
				catch (Exception exo)
				{
					downloadError = true;
					Error("Entpacken der Updates fehlgeschlagen!", exo);

					return false;
				}

				// Only the first sighting is kept, so Exit still restarts the service after a
				// retry in which an earlier attempt had already stopped it.
				if (!careTourSyncServiceWasRunning)
				{
					careTourSyncServiceWasRunning = IsCareTourSyncServiceRunning();
				}

				StopCareTourSyncService();

				//Einen etwaig vorhandenen Service CareTouren Sync muss man beenden , anschließend die Arbeitsplätze

				//Kopieren der Dateien im zip (aus dem lokalen Updates-Verzeichnis) 
				//bestehende Dateien umbenennen 
				//und durch die neu kopierten Dateien ersetzen lassen 

				DeleteRenamedFiles();

				if (!downloadError)
				{
					// The sweep just before usually leaves suffix 0 free; a higher number is used
					// only when an older renamed copy could not be deleted.
					int rename = FindRenameNumber();

					foreach (DataRow dataRow in dataTable.Rows)
					{
						Application.DoEvents();

						string fileName = mc.nz(dataRow["FileName"], string.Empty);
						// E.g. "Basis.exe" with number 0 gives ".ex0", so the old file moves to
						// Basis.ex0 in targetDir.
						string renameExtension = GetNumberedExtension(fileName, rename);

						//Der Name der Datei im Zielverzeichnis 
						string localFile = Path.Combine(targetDir, fileName);
						//Die alte Datei wird umbenannt 
						string newFile = Path.ChangeExtension(localFile, renameExtension);
						//Die Sicherungs-Datei liegt lokal 
						string backupFile = Path.Combine(backupPath, fileName);
						// Backups are named after the file, with .bak, in targetDir\backups and
						// are overwritten on each run.
						backupFile = Path.ChangeExtension(backupFile, BackupExtension);

						// Files that are not yet installed locally get no backup and no rename;
						// the copy below simply creates them.
						if (File.Exists(localFile))
						{
							string s = string.Empty;
							try
							{
								// s is updated before each action so the error message names the
								// action that threw.
								s = "Sicherung konnte nicht erstellt werden!" + Environment.NewLine + localFile + "->" + backupFile;
								File.Copy(localFile, backupFile, true);
								dataRow["BackupFileName"] = backupFile;

								//Vor dem Umbenennen muss die Datei mit jeder neuen Versionierung 
								//automatisch gelöscht werden, falls sie denn vorhanden ist. 
								if (File.Exists(newFile))
								{
									s = "Datei konnte nicht bereinigt werden" + Environment.NewLine + newFile;
									File.Delete(newFile);
								}

								s = "Datei konnte nicht umbenannt werden!" + Environment.NewLine + localFile + "->" + newFile;
								// Moving the old file away frees its name for the copy that
								// follows.
								File.Move(localFile, newFile);
								dataRow["RenameFileName"] = newFile;
							}
							catch (Exception e)
							{
								archivOk = false;
								updateError = true;

								Error(s, e);
								break;
							}
						}
					}
				}

				// Copies each extracted file over its target and deletes the extracted copy; the
				// first failure stops the loop.
				if (!downloadError && !updateError)
				{
					foreach (DataRow dataRow in dataTable.Rows)
					{
						Application.DoEvents();

						string fileName = mc.nz(dataRow["FileName"], string.Empty);

						string localFile = Path.Combine(targetDir, fileName);
						string serverFile = Path.Combine(localArchivePath, fileName);

						string s = string.Empty;
						try
						{
							s = "Datei konnte nicht aktualisiert werden!" + Environment.NewLine + serverFile + "->" + localFile;
							File.Copy(serverFile, localFile, true);
							File.Delete(serverFile);
						}
						catch (Exception e)
						{
							archivOk = false;
							updateError = true;

							Error(s, e);
							break;
						}
					}
				}
				// The rollback copies each saved backup over its target. Rows without a
				// BackupFileName are left alone, and files that were not copied stay in updates.
				if (downloadError || updateError)
				{
					foreach (DataRow dataRow in dataTable.Rows)
					{
						Application.DoEvents();
						string fileName = mc.nz(dataRow["FileName"], string.Empty);
						string backupFile = mc.nz(dataRow["BackupFileName"], string.Empty);
						string localFile = Path.Combine(targetDir, fileName);

						if (!string.IsNullOrEmpty(backupFile) && File.Exists(backupFile))
						{
							//Bei einem Fehler wird der alte Status wieder  hergestellt 
							//die fehlerhaften neuen Dateien sollen im updates-Ordner unangetastet verbleiben
							try
							{
								File.Copy(backupFile, localFile, true);
							}
							catch (Exception e)
							{
								archivOk = false;

								Error("Sicherung kann nicht zurückgesetzt werden!" + Environment.NewLine + backupFile + "->" + localFile, e);
							}
						}
					}
				}

				// Removes the moved-aside old files whether or not the swap succeeded.
				DeleteRenamedFiles();

				return archivOk;
			}
			catch (Exception e)
			{
				Error("Fehler beim Aktualisieren der Dateien!", e);
				return false;
			}
			finally
			{
				// These hints run on every exit path, including the early returns from the
				// extraction catches.
				if (updateError)
				{
					Error(string.Format("Aktualisieren der Dateien gescheitert! Bitte alle {0}-Programme auf allen Arbeitsplätzen im Netzwerk beenden und dann auf Weiter klicken!", "CAREOLINE®"));
				}
				if (downloadError)
				{
					Error(string.Format("Die heruntergeladenen Dateien sind fehlerhaft/beschädigt! {0} wird erneut versuchen die Dateien herunter zu laden", Application.ProductName));
				}
			}
		}

		private static string GetExtractPath(string baseDir, string entryName)
		{
			string basePath = Path.GetFullPath(baseDir);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				basePath += Path.DirectorySeparatorChar;
			}

			string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException(string.Format("Ungültiger Pfad im Archiv: {0}", entryName));
			}

			return fullPath;
		}

		/// <summary>
		/// Deletes every numbered copy, 0 to MaxExtensionNumber, of each listed file in targetDir.
		/// A copy that cannot be deleted is reported and left in place, which makes
		/// FindRenameNumber pick a higher number.
		/// </summary>
		private void DeleteRenamedFiles()
		{
			for (int j = 0; j <= MaxExtensionNumber; j++)
			{
				Application.DoEvents();
				foreach (DataRow dataRow in dataTable.Rows)
				{
					string fileName = mc.nz(dataRow["FileName"], string.Empty);
					if (!string.IsNullOrEmpty(fileName))
					{
						string renameExtension = GetNumberedExtension(fileName, j);

						string localFile = Path.Combine(targetDir, fileName);
						string renamedFile = Path.ChangeExtension(localFile, renameExtension);
						if (File.Exists(renamedFile))
						{
							try
							{
								File.Delete(renamedFile);
							}
							catch (Exception e)
							{
								Error("Sicherung kann nicht bereinigt werden!" + Environment.NewLine + renamedFile, e);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Overwrites the end of the extension with the number and keeps the dot: ".exe" with 5
		/// gives ".ex5" and with 42 gives ".e42"; ".js" is first padded to ".js_" and gives ".js5";
		/// no extension becomes ".___" and then ".__7". Numbers longer than three digits keep their
		/// last three, so 1234 gives ".234".
		/// </summary>
		private string GetNumberedExtension(string fileName, int number)
		{
			string extension = Path.GetExtension(fileName);

			if (string.IsNullOrWhiteSpace(extension))
			{
				extension = ".";
			}
			
			// Padding to four characters only lengthens short extensions; a longer one such as
			// ".config" keeps its length, and 5 gives ".confi5".
			extension = extension.PadRight(MaxExtensionLength + 1, '_');

			// 101
			string numberString = number.ToString();
			if (numberString.Length > MaxExtensionLength)
			{
				numberString = numberString.Substring(numberString.Length - MaxExtensionLength);
			}

			// 099
			extension = extension.Substring(0, extension.Length - numberString.Length) + numberString;

			return extension;
		}

		/// <summary>
		/// Returns the lowest number from 0 to MaxExtensionNumber for which no listed file has a
		/// renamed copy in targetDir, moving the bar as it searches. When every number is taken it
		/// reports this and returns 0. The bar is reset afterwards.
		/// </summary>
		private int FindRenameNumber()
		{
			try
			{
				Percent = 0;

				for (int i = 0; i <= MaxExtensionNumber; i++)
				{
					// Scales i to the bar; with a 0..100 bar, i = 50 gives 50 * 100 / 99 = 50.
					Percent = i * prg.Maximum / MaxExtensionNumber;

					bool exists = false;
					foreach (DataRow dataRow in dataTable.Rows)
					{
						string fileName = mc.nz(dataRow["FileName"], string.Empty);
						if (!string.IsNullOrEmpty(fileName))
						{
							string renameExtension = GetNumberedExtension(fileName, i);
							if (File.Exists(Path.ChangeExtension(Path.Combine(targetDir, fileName), renameExtension)))
							{
								exists = true;
								break;
							}
						}
					}

					if (!exists)
					{
						return i;
					}
				}

				Error("Keine freie Nummer zum Austauschen der Dateien gefunden, versuche mit der 0...");

				return 0;
			}
			finally
			{
				Percent = 0;
			}
		}

		/// <summary>
		/// Starts targetDir\currentApplication with its extension forced to .exe; a failed start is
		/// only reported, and phase 9 exits anyway.
		/// </summary>
		private void CallCaller()
		{
			EnableFields(false, false);
			string path = string.Empty;

			try
			{
				Status("Anwendung neu starten...");
				path = Path.Combine(targetDir, currentApplication);
				path = Path.ChangeExtension(path, "exe");
				Process.Start(path);
			}
			catch (Exception e)
			{
				Error("Fehler beim erneuten Starten der Anwendung!" + Environment.NewLine + path, e);
			}
		}

		#endregion " Schritte "
		#region "MDE-Server "

		/// <summary>
		/// Reports whether the sync service is running. It first runs TASKLIST filtered by service
		/// and looks for the server executable's name in the output. It then runs sc query through
		/// xp_cmdshell on the database and looks for a row containing STATE and RUNNING. Errors in
		/// either check are reported and fall through, and false means neither check found the
		/// service.
		/// </summary>
		private bool IsCareTourSyncServiceRunning()
		{
			try
			{
				using (var p = new Process())
				{
					p.StartInfo = new ProcessStartInfo
					{
						FileName = "TASKLIST.EXE",
						Arguments = "/FI \"SERVICES eq CareTourSync\" /NH",

						UseShellExecute = false,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						CreateNoWindow = true
					};
					p.Start();
					// Waits at most 500 ms for tasklist before reading its output.
					p.WaitForExit(500);

					var stdOut = p.StandardOutput.ReadToEnd();
					if (stdOut != null && stdOut.IndexOf("MDEServer.exe", StringComparison.InvariantCultureIgnoreCase) >= 0)
					{
						return true;
					}
				}
			}
			catch (Exception e)
			{
				Error("IsCareTourSyncServiceRunning Tasklist", e);
			}
			try
			{
				var table = Database.GetDataTable("EXEC xp_cmdshell 'sc query caretoursync'");
				if(table!=null)
				{
					foreach (DataRow row in table.Rows)
					{
						var line = string.Format("{0}", row[0]);
						// RUNNING is matched case-sensitively, while STATE is matched in any case.
						if (line.IndexOf("STATE", StringComparison.InvariantCultureIgnoreCase) >= 0
							&& line.IndexOf("RUNNING") >= 0)
						{
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Error("IsCareTourSyncServiceRunning", e);
			}

			return false;
		} // IsCareTourSyncServiceRunning()

		/// <summary>
		/// Restarts the sync service after a 5 s countdown. Each try alternates between the server
		/// executable with -start and sc start through xp_cmdshell, then pauses 2 s and checks
		/// again. It stops after MaxRetryMDE tries, once the service runs, or when the form closes.
		/// </summary>
		private void StartCareTourSyncService()
		{
			try
			{
				if (this.isClosed)
				{
					return;
				}

				bool running = this.IsCareTourSyncServiceRunning();
				if (running)
				{
					return;
				}

				this.Wait(5000, "Dienst MDE-Server wieder starten...");
				// i-- > 0 runs the body with i from 98 down to 0, which is 99 tries; running is
				// rechecked in the loop's update part after each try, and Percent shows 1 on the
				// first try.
				for (int i = MaxRetryMDE; !this.isClosed && !running && i-- > 0; running = this.IsCareTourSyncServiceRunning())
				{
					this.Percent = MaxRetryMDE - i;
					// Even values of i use the executable, odd values use sc start.
					if (i % 2 == 0)
					{
						try
						{
							Process.Start("MDEServer.exe", "-start");
						}
						catch (Exception e)
						{
							Error("StartCareTourSyncService Process", e);
						}
					}
					else
					{
						Database.GetDataTable("EXEC xp_cmdshell 'sc start caretoursync'");
					}
					this.Wait(2000, null);
				}
			}
			catch (Exception e)
			{
				Error("StartCareTourSyncService", e);
			}
		}

		/// <summary>
		/// Sends stop requests through the executable and through sc stop while the service is
		/// reported running, in rounds of about one second each. It returns after the last round
		/// even if the service still runs.
		/// </summary>
		private void StopCareTourSyncService()
		{
			try
			{
				// retry-- > 0 allows at most 50 rounds.
				int retry = 50;
				while (this.IsCareTourSyncServiceRunning() && retry-- > 0)
				{
					try
					{
						Process.Start("MDEServer.exe", "-stop");
						this.Wait(500, null);
					}
					catch (Exception e)
					{
						Error("StopCareTourSyncService Process", e);
					}
					Database.GetDataTable("EXEC xp_cmdshell 'sc stop caretoursync'");

					this.Wait(500, null);
				}
			}
			catch (Exception e)
			{
				Error("StopCareTourSyncService", e);
			}
		}

		#endregion "MDE-Server "

		#region " Handbuch (siehe auch UpdateFiles() ) "

		/// <summary>
		/// Refreshes the manuals. handbuch.zip is downloaded from the same server folder into
		/// updates only when its size or time differs from the local copy, then extracted into
		/// targetDir\Handbuch. Failures are reported and return false, and the file update is not
		/// undone.
		/// </summary>
		private bool UpdateHelp()
		{
			try
			{
				string archiveFile = "handbuch.zip";
				DateTime localDate = DateTime.MinValue;
				long localSize = 0;

				string localArchiveFolder = Path.Combine(this.targetDir, "updates");
				string localArchiveFile = Path.Combine(localArchiveFolder, archiveFile);

				if (File.Exists(localArchiveFile))
				{
					FileInfo f = new FileInfo(localArchiveFile);
					localSize = f.Length;
					localDate = f.LastWriteTime;
				}

				string remoteArchiveFile = new Uri(new Uri(new Uri(serverName), serverPath), archiveFile).ToString();
				DateTime remoteDate = DateTime.MinValue;
				long remoteSize = -1;

				// The download is skipped when the sizes match and the remote time is at most 2 s
				// newer than the local write time; e.g. the same size with a remote stamp 1 s
				// newer counts as unchanged.
				Download.Headers(remoteArchiveFile, ref remoteSize, ref remoteDate);

				// date +1 sec, 2 sec by zip?
				if (localSize == remoteSize && remoteDate <= localDate.AddSeconds(2))
				{
					return true;
				}

				Status("Download Handbücher...");

				if (!Directory.Exists(localArchiveFolder))
				{
					Directory.CreateDirectory(localArchiveFolder);
				}

				prg.Visible = true;
				bool result = Download.File(remoteArchiveFile, localArchiveFile, prg);
				if (!result)
				{
					throw new Exception(Download.LastError + Environment.NewLine + remoteArchiveFile);
				}

				Status("Handbücher aktualisieren...");

				// This local name hides the targetDir field; here it is the Handbuch folder.
				string targetDir = Path.Combine(this.targetDir, "Handbuch");
				if (!Directory.Exists(targetDir))
				{
					Directory.CreateDirectory(targetDir);
				}

				try
				{
					using (ZipStorer archive = ZipStorer.Open(localArchiveFile, FileAccess.Read))
					{
						foreach (ZipStorer.ZipFileEntry entry in archive.ReadCentralDir())
						{
							string file = GetExtractPath(targetDir, entry.FilenameInZip);
							archive.ExtractFile(entry, file);
							Application.DoEvents();
						}
					}
				}
				catch (IOException exIO)
				{
					Error("Fehlerhafter Download!", exIO);
					return false;
				}
				catch (Exception exo)
				{
					Error("Entpacken der Handbücher fehlgeschlagen!", exo);
					return false;
				}

				return true;
			}
			catch (Exception e)
			{
				Error("Fehler beim Aktualisieren der Handbücher!", e);
				return false;
			}
		}
		#endregion " Handbuch (siehe auch UpdateFiles() ) "
		#region " Component Designer generated code "

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components holds the step timer, so disposing it also disposes tmr.
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region " Windows Form Designer generated code "

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdaterForm));
			btnNext = new Button();
			btnCancel = new Button();
			lblCaption = new Label();
			prg = new ProgressBar();
			lbl0 = new Label();
			lblOnline = new Label();
			lblCompare = new Label();
			lblHistory = new Label();
			lblDownload = new Label();
			lblUpdate = new Label();
			lblDone = new Label();
			txtStatus = new TextBox();
			tmr = new System.Windows.Forms.Timer(components);
			SuspendLayout();
			//
			// btnNext
			//
			btnNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnNext.Location = new Point(526, 383);
			btnNext.Name = "btnNext";
			btnNext.Size = new Size(75, 23);
			btnNext.TabIndex = 0;
			btnNext.Text = "&Weiter";
			btnNext.UseVisualStyleBackColor = true;
			//
			// btnCancel
			//
			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Enabled = false;
			btnCancel.Location = new Point(607, 383);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 1;
			btnCancel.Text = "&Abbrechen";
			btnCancel.UseVisualStyleBackColor = true;
			//
			// lblCaption
			//
			lblCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lblCaption.Location = new Point(12, 9);
			lblCaption.Name = "lblCaption";
			lblCaption.Size = new Size(670, 80);
			lblCaption.TabIndex = 3;
			lblCaption.Text = "Caption";
			//
			// prg
			//
			prg.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			prg.Location = new Point(12, 383);
			prg.Name = "prg";
			prg.Size = new Size(508, 23);
			prg.TabIndex = 2;
			//
			// lbl0
			//
			lbl0.AutoSize = true;
			lbl0.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			lbl0.Location = new Point(12, 95);
			lbl0.Name = "lbl0";
			lbl0.Size = new Size(63, 13);
			lbl0.TabIndex = 5;
			lbl0.Text = "Einleitung";
			//
			// lblOnline
			//
			lblOnline.AutoSize = true;
			lblOnline.Location = new Point(12, 125);
			lblOnline.Name = "lblOnline";
			lblOnline.Size = new Size(115, 13);
			lblOnline.TabIndex = 5;
			lblOnline.Text = "Testen der Verbindung";
			//
			// lblCompare
			//
			lblCompare.AutoSize = true;
			lblCompare.Location = new Point(12, 155);
			lblCompare.Name = "lblCompare";
			lblCompare.Size = new Size(90, 13);
			lblCompare.TabIndex = 6;
			lblCompare.Text = "Versionsvergleich";
			//
			// lblHistory
			//
			lblHistory.AutoSize = true;
			lblHistory.Location = new Point(12, 185);
			lblHistory.Name = "lblHistory";
			lblHistory.Size = new Size(88, 13);
			lblHistory.TabIndex = 6;
			lblHistory.Text = "Historie anzeigen";
			//
			// lblDownload
			//
			lblDownload.AutoSize = true;
			lblDownload.Location = new Point(12, 215);
			lblDownload.Name = "lblDownload";
			lblDownload.Size = new Size(55, 13);
			lblDownload.TabIndex = 6;
			lblDownload.Text = "Download";
			//
			// lblUpdate
			//
			lblUpdate.AutoSize = true;
			lblUpdate.Location = new Point(12, 245);
			lblUpdate.Name = "lblUpdate";
			lblUpdate.Size = new Size(115, 13);
			lblUpdate.TabIndex = 6;
			lblUpdate.Text = "Austausch der Dateien";
			//
			// lblDone
			//
			lblDone.AutoSize = true;
			lblDone.Location = new Point(12, 275);
			lblDone.Name = "lblDone";
			lblDone.Size = new Size(30, 13);
			lblDone.TabIndex = 6;
			lblDone.Text = "fertig";
			//
			// txtStatus
			//
			txtStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			txtStatus.Location = new Point(160, 92);
			txtStatus.Multiline = true;
			txtStatus.Name = "txtStatus";
			txtStatus.ReadOnly = true;
			txtStatus.ScrollBars = ScrollBars.Vertical;
			txtStatus.Size = new Size(522, 285);
			txtStatus.TabIndex = 7;
			//
			// UpdaterForm
			//
			AcceptButton = btnNext;
			AutoScaleDimensions = new SizeF(96f, 96f);
			AutoScaleMode = AutoScaleMode.Dpi;
			CancelButton = btnCancel;
			ClientSize = new Size(694, 418);
			Controls.Add(txtStatus);
			Controls.Add(lblDone);
			Controls.Add(lblUpdate);
			Controls.Add(lblDownload);
			Controls.Add(lblHistory);
			Controls.Add(lblCompare);
			Controls.Add(lblOnline);
			Controls.Add(lbl0);
			Controls.Add(prg);
			Controls.Add(lblCaption);
			Controls.Add(btnCancel);
			Controls.Add(btnNext);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimizeBox = false;
			MinimumSize = new Size(350, 350);
			Name = "UpdaterForm";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "CAREOLINE Updater";
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion

		#endregion " Component Designer generated code "
	}
}
