// Stand-in for the single-file ZipStorer library the installer calls (not served as a package):
// only the members the installer uses, handing the work on to System.IO.Compression.ZipArchive.
using System.Collections.Generic;
using System.Linq;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        public struct ZipFileEntry
        {
            public string FilenameInZip;
        }

        private readonly ZipArchive archive;

        private ZipStorer(ZipArchive archive)
        {
            this.archive = archive;
        }

        public static ZipStorer Open(string path, FileAccess access)
        {
            var stream = new FileStream(path, FileMode.Open, access);
            return new ZipStorer(new ZipArchive(stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update));
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return archive.Entries.Select(e => new ZipFileEntry { FilenameInZip = e.FullName }).ToList();
        }

        /// <summary>
        /// Writes the entry to path, overwriting an existing file.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, string path)
        {
            archive.GetEntry(entry.FilenameInZip)!.ExtractToFile(path, true);
            return true;
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
