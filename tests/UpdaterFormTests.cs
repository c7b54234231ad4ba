using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Obvetec.Lib;
using Xunit;

namespace CareUp.Tests
{
	public class UpdaterFormTests
	{
		private const string Maintenance = "wurde kein gültiger Wartungsvertrag abgeschlossen";

		[Fact]
		public void StartDeletesTheOldLogReadsTheSettingsAndShowsTheCaption()
		{
			using (Setup t = new Setup())
			{
				File.WriteAllText(Setup.LogFile, "alter Eintrag");
				Setup.Setting("CurrentApplication", "TargetDir", "");
				Setup.Setting("CARE3", "AppPath", t.Install);
				Setup.Setting("CareUp", "VersionFile", "v.txt");
				Setup.Setting("CareUp", "HistoryFile", "h.txt");
				File.Copy(Setup.Basis("3.1.0.1"), Path.Combine(t.Install, "Basis.exe"));
				t.Write("care31/v.txt", "Basis.exe;3.1.0.2;Hauptprogramm");
				t.Write("care31/h.txt", "[3.1.0.1]\nAlt");

				t.Start().WaitFor("Keine Änderungsinformationen.");

				Assert.Equal("CareUp 3.1.0.0", t.Form.Text);
				Assert.StartsWith("CareUp wird jetzt versuchen, die Installation von CAREOLINE®", t.Form.Controls["lblCaption"].Text);
				Assert.DoesNotContain("alter Eintrag", t.Log);
			}
		}

		[Fact]
		public void MissingVersionsFileIsReportedAndWeiterTriesAgain()
		{
			using (Setup t = new Setup())
			{
				t.Start().WaitFor("versions.txt nicht gefunden!");
				t.Write("care31/versions.txt", "# Kommentar\nBasis.exe;3.1.0.2;Hauptprogramm");

				t.Next.PerformClick();

				t.WaitFor("ist bereits auf dem aktuellen Stand");
			}
		}

		[Fact]
		public void VersionsLineWithFewerThanThreeFieldsIsRefused()
		{
			using (Setup t = new Setup())
			{
				t.Write("care31/versions.txt", "Basis.exe;3.1.0.2");

				t.Start().WaitFor("Ungültige Versions-Datei");

				Assert.True(t.Next.Enabled);
			}
		}

		[Fact]
		public void NothingNewerSaysUpToDateAndWeiterRestartsTheApplication()
		{
			using (Setup t = new Setup())
			{
				File.Copy(Setup.Basis("3.1.0.2"), Path.Combine(t.Install, "Basis.exe"));
				t.Write("care31/versions.txt", "Basis.exe;3.1.0.2;Hauptprogramm\nHilfe.dll;3.1.0.9;nicht installiert");

				t.Start().WaitFor("ist bereits auf dem aktuellen Stand");
				t.NextStep();

				Assert.False(t.Form.Visible);
				t.Until(() => File.Exists(Path.Combine(t.Install, "Basis.log")));
			}
		}

		[Fact]
		public void LicenceOfAnotherCustomerStops()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				Setup.SystemTable("7", "hash", "<Lizenz><KundeID>8</KundeID></Lizenz>");

				t.Start().WaitFor("Kundennummer in Lizenz stimmt nicht!");

				Assert.False(t.Next.Enabled);
			}
		}

		[Fact]
		public void MaintenanceBelowTheOfferedVersionStopsAndModuleMStartsTheMdeServerOnExit()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				Setup.SystemTable("7", "hash", "<KundeID>7</KundeID><WartungMaxVersion>3.1.0.1</WartungMaxVersion><Modul><Name>M</Name></Modul>");

				t.Start().WaitFor(Maintenance);
				Assert.False(t.Next.Enabled);
				Assert.False(File.Exists(Setup.MdeState));
				t.Cancel.PerformClick();

				Assert.True(File.Exists(Setup.MdeState));
			}
		}

		[Fact]
		public void WholeUpdateShowsHistoryDownloadsExchangesUnpacksManualsAndRestarts()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();

				t.Start().Until(() => t.Waiting);
				Assert.Equal("[3.1.0.2]" + Environment.NewLine + "Neu", t.Status);
				t.NextStep();

				Assert.False(t.Form.Visible);
				Assert.Equal("3.1.0.2", Setup.Version(Path.Combine(t.Install, "Basis.exe")));
				Assert.Equal("3.1.0.1", Setup.Version(Path.Combine(t.Install, "backups", "Basis.bak")));
				Assert.Equal("Handbuch", File.ReadAllText(Path.Combine(t.Install, "Handbuch", "Kapitel", "Handbuch.txt")));
				string log = Path.Combine(t.Install, "Basis.log");
				t.Until(() => File.Exists(log) && new FileInfo(log).Length > 0);
				Assert.Equal("Basis 3.1.0.2 gestartet", File.ReadAllText(log));
				Assert.Equal(new[] { "Basis.exe", "Basis.log" }, Directory.GetFiles(t.Install).Select(Path.GetFileName).OrderBy(f => f));
			}
		}

		[Fact]
		public void NoNewerHistoryEntries()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				t.Write("care31/history.txt", "[3.1.0.1]\nAlt");

				t.Start().WaitFor("Keine Änderungsinformationen.");
			}
		}

		[Fact]
		public void AbbrechenDuringTheDownloadCancelsIt()
		{
			using (Setup t = new Setup())
			using (Timer timer = new Timer { Interval = 50 })
			{
				t.NewerBasisOnServer();
				File.WriteAllBytes(Path.Combine(t.Root, "server", "files", "care31", "care3.zip"), new byte[2 << 20]);
				Setup.Slow = true;
				timer.Tick += delegate
				{
					if (Download.Busy)
					{
						timer.Stop();
						t.Cancel.PerformClick();
					}
				};
				timer.Start();

				t.Start().NextStep();

				Assert.Contains("Fehler beim Laden der Updates!", t.Status);
				Assert.Contains("Download abgebrochen!", t.Log);
				Assert.False(File.Exists(Path.Combine(t.Install, "updates", "care3.zip")));
				Assert.Equal("3.1.0.1", Setup.Version(Path.Combine(t.Install, "Basis.exe")));
			}
		}

		[Fact]
		public void FailedDownloadsAreCounted()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				File.Delete(Path.Combine(t.Root, "server", "files", "care31", "care3.zip"));

				t.Start();
				for (int i = 0; i < 4; i++)
				{
					t.NextStep();
				}

				Assert.Contains("(404) Not Found", t.Log);
				Assert.EndsWith("Download schon 4x gescheitert!", t.Status);
			}
		}

		[Fact]
		public void ArchiveEntryOutsideTheUpdatesFolderIsRefused()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				t.Zip("care31/care3.zip", "../Basis.exe", Setup.Basis("3.1.0.2"));

				t.Start().NextStep();

				Assert.Contains("Die heruntergeladenen Dateien sind fehlerhaft/beschädigt!", t.Status);
				Assert.Contains("Ungültiger Pfad im Archiv: ../Basis.exe", t.Log);
				Assert.Equal("3.1.0.1", Setup.Version(Path.Combine(t.Install, "Basis.exe")));
			}
		}

		[Fact]
		public void FailedExchangeRestoresTheBackups()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				File.Copy(Setup.Basis("3.1.0.1"), Path.Combine(t.Install, "Hilfe.dll"));
				t.Write("care31/versions.txt", "Basis.exe;3.1.0.2;Hauptprogramm\nHilfe.dll;3.1.0.2;fehlt im Archiv");

				t.Start().NextStep();

				Assert.Contains("Aktualisieren der Dateien gescheitert!", t.Status);
				Assert.Equal("3.1.0.1", Setup.Version(Path.Combine(t.Install, "Basis.exe")));
				Assert.Equal(new[] { "Basis.exe", "Hilfe.dll" }, Directory.GetFiles(t.Install).Select(Path.GetFileName).OrderBy(f => f));
			}
		}

		[Fact]
		public void UnchangedManualsAreNotDownloadedAgain()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				Directory.CreateDirectory(Path.Combine(t.Install, "updates"));
				File.Copy(Path.Combine(t.Root, "server", "files", "care31", "handbuch.zip"), Path.Combine(t.Install, "updates", "handbuch.zip"));

				t.Start().NextStep();

				Assert.Equal("3.1.0.2", Setup.Version(Path.Combine(t.Install, "Basis.exe")));
				Assert.False(Directory.Exists(Path.Combine(t.Install, "Handbuch")));
			}
		}

		[Fact]
		public void NextVersionNotCoveredByTheLicenceFailsActivationAndStays()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				// read by UpdateToNextVersion only: LoadServerVersions would refuse it
				t.Write("care32/versions.txt", "Basis.exe;3.2.0.0");
				Setup.SystemTable("7", "hash", "<KundeID>7</KundeID><ServerHash>abc</ServerHash><WartungMaxVersion>3.1.0.1</WartungMaxVersion>");

				t.Start().WaitFor(Maintenance);

				Assert.Contains("Next: Online-Aktivierung fehlgeschlagen!", t.Log);
				Assert.DoesNotContain("Next: auf nächste Version aktualisieren", t.Log);
			}
		}

		[Fact]
		public void RunningMdeServerIsStoppedForTheExchangeAndStartedAgain()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				File.WriteAllText(Setup.MdeState, "");

				t.Start().NextStep();

				Assert.Equal("3.1.0.2", Setup.Version(Path.Combine(t.Install, "Basis.exe")));
				Assert.Contains("Dienst MDE-Server wieder starten...", t.Log);
				Assert.True(File.Exists(Setup.MdeState));
			}
		}

		[Fact]
		public void MessagesAndErrorsAreLoggedWithATimeStamp()
		{
			using (Setup t = new Setup())
			{
				t.NewerBasisOnServer();
				Setup.SystemTable(null, null, null);

				t.Start().WaitFor("Fehler beim Lizenzvergleich!");

				Assert.Matches(@"\d\d:\d\d: Einstellungen lesen\.\.\.", t.Log);
				Assert.Matches(@"\d\d:\d\d: Fehler beim Lizenzvergleich!\s+System\.Data\.SqlClient\.SqlException.*Ungültiger Objektname 'System'", t.Log);
				Assert.DoesNotContain("SqlException", t.Status);
			}
		}
	}
}
