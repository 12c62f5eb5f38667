using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Zipping
{
    /// <summary>
    /// A zip archive that is filled with directories and written when saved.
    /// </summary>
    public class ZipFile : IDisposable
    {
        private string mZipPath;
        private List<string> mDirectories = new List<string>();

        public ZipFile(string zipPath)
        {
            mZipPath = zipPath;
        }

        /// <summary>
        /// The directory's files, subfolders included, go to the archive by their paths relative
        /// to it.
        /// </summary>
        public void AddDirectory(string directory)
        {
            mDirectories.Add(directory);
        }

        public void Save()
        {
            using (ZipArchive archive = System.IO.Compression.ZipFile.Open(mZipPath, ZipArchiveMode.Create))
            {
                foreach (string directory in mDirectories)
                {
                    foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    {
                        string entryName = file.Substring(directory.Length).Replace('\\', '/').TrimStart('/');
                        archive.CreateEntryFromFile(file, entryName);
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
