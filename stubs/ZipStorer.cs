// Stand-in for the third-party ZipStorer class, which no package registry serves here.
// Only the members that CareUp calls; the work is handed on to System.IO.Compression.ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
	public class ZipStorer : IDisposable
	{
		public class ZipFileEntry
		{
			internal ZipArchiveEntry Entry;

			public string FilenameInZip
			{
				get { return Entry.FullName; }
			}
		}

		private readonly ZipArchive archive;

		private ZipStorer(ZipArchive archive)
		{
			this.archive = archive;
		}

		public static ZipStorer Open(string filename, FileAccess access)
		{
			return new ZipStorer(new ZipArchive(new FileStream(filename, FileMode.Open, access), access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update));
		}

		public List<ZipFileEntry> ReadCentralDir()
		{
			List<ZipFileEntry> entries = new List<ZipFileEntry>();
			foreach (ZipArchiveEntry entry in archive.Entries)
			{
				entries.Add(new ZipFileEntry { Entry = entry });
			}
			return entries;
		}

		public bool ExtractFile(ZipFileEntry entry, string filename)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(filename));
			if (entry.FilenameInZip.EndsWith("/"))
			{
				return true;
			}
			using (Stream input = entry.Entry.Open())
			using (FileStream output = File.Create(filename))
			{
				input.CopyTo(output);
			}
			return true;
		}

		public void Dispose()
		{
			archive.Dispose();
		}
	}
}
