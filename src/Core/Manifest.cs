using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace Core
{
    /// <summary>
    /// One file of a manifest. DirectoryName is relative to the scanned base and empty for
    /// top-level files.
    /// </summary>
    [DebuggerDisplay ("{FullFileName,nq} : {Hash,nq}")]
    public class ManifestEntry
    {
        public string DirectoryName { get; set; }
        public string FileName { get; set; }
        public Sha1Hash Hash { get; set; }
        public DateTime CreationDate { get; set;  }
        public DateTime ModifiedDate { get; set; }


        /// <summary>
        /// With an empty DirectoryName, Path.Combine returns FileName alone.
        /// </summary>
        public string FullFileName
        {
            get { return Path.Combine(DirectoryName, FileName); }
        }
    }
    /// <summary>
    /// A manifest file contains per-file metadata of the source directory, FileName, Hash, etc.
    /// The client can download an updated version of a file if they find the Hash does not match.
    /// If there is no local copy, they can crawl the content directory to find someone else with a copy.
    /// </summary>
    public class Manifest
        : IEnumerable<ManifestEntry>
    {
        /// <summary>
        /// Written as the first serialized line; CreateFromStream reads it but does not act on it.
        /// </summary>
        private const int Version = 1;
        private List<ManifestEntry> _entries = new List<ManifestEntry>();
        
        private void Add(string directory, string file, Sha1Hash hash, DateTime creationDate, DateTime modifiedDate)
        {
            _entries.Add(new ManifestEntry {DirectoryName = directory, FileName = file, Hash = hash, CreationDate = creationDate, ModifiedDate = modifiedDate});
        }
        /// <summary>
        /// Relative names are lowercased, so they are stored and compared in lower case.
        /// </summary>
        public static Manifest CreateFromPath(string inputBasePath)
        {
            string inputBasePathWithTerminalSlash = inputBasePath;
            // The trailing separator makes the Remove below strip the base and its separator: base
            // "src" gives "src/", and "src/a/b.txt" becomes "a/b.txt".
            if (!inputBasePathWithTerminalSlash.EndsWith(Path.DirectorySeparatorChar))
            {
                inputBasePathWithTerminalSlash += Path.DirectorySeparatorChar;
            }

            Manifest manifest = new Manifest();
            List<string> pending = new List<string>();
            pending.Add(inputBasePathWithTerminalSlash);

            const string manifestExclude = @".manifest";

            // pending is used first-in first-out, so entries come out directory by directory,
            // breadth first.
            while (pending.Count > 0)
            {
                string current = pending[0];
                pending.RemoveAt(0);
                pending.AddRange(Directory.GetDirectories(current));
                var files = Directory.GetFiles(current);
                foreach(var path in files)
                {
                    // By definition input path had to be in this directory
                    // so this becomes the relative path to the input (or copy the name).
                    var fileName = path.Remove(0, inputBasePathWithTerminalSlash.Length).ToLower();
                    // The whole relative path is compared, so only a top-level ".manifest" is
                    // skipped; nested ones are listed.
                    if (fileName == manifestExclude)
                    {
                        continue;
                    }

                    string directoryName = "";

                    if (fileName.Contains(Path.DirectorySeparatorChar))
                    {
                        // Any remainder is the directory in that path.
                        directoryName = Path.GetDirectoryName(fileName);

                        // Now we have the full directory.
                    }

                    // And the copy uses the full directory.
                    // It won't copy the file itself as directory might not yet exist.
                    fileName = Path.GetFileName(fileName);

                    // Each file is read whole into memory to hash it.
                    byte[] input = File.ReadAllBytes(path);

                    using (SHA1 sha1 = SHA1.Create())
                    {

                        Sha1Hash hash = new Sha1Hash(sha1.ComputeHash(input));

                        manifest.Add(directoryName, fileName, hash, File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path));
                    }
                }
            }

            return manifest;
        }

        /// <summary>
        /// Format: a version line, then one line per entry with five tab-separated fields:
        /// directory, file, hash, creation time, modified time.
        /// </summary>
        public static Manifest CreateFromStream(Stream inputStream)
        {
            Manifest manifest = new Manifest();

            // Disposing the reader also closes the stream passed in.
            using (StreamReader streamReader = new StreamReader(inputStream))
            {
                // An empty stream yields null here, and Int32.Parse throws.
                int version = Int32.Parse(streamReader.ReadLine());
                
                // ignore version for now, but in the future we could upgrade manifest files.

                // We have already read the version.
                              
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    string[] splits = line.Split('\t');

                    // Is there any real value in converting these to full references here?
                    // All consumers of this metadata have to do file.IO operations on it anyway and will have to
                    // do their own lexical processing of these paths.
                    string directoryName = splits[0];
                    // A line with fewer than five fields throws IndexOutOfRangeException.
                    string fileName = splits[1];
                    Sha1Hash hash = Sha1Hash.Parse(splits[2]);
                    // RoundtripKind keeps the UTC kind written by the "O" format below.
                    DateTime creationDate = DateTime.Parse(splits[3], null, System.Globalization.DateTimeStyles.RoundtripKind);
                    DateTime modifiedDate = DateTime.Parse(splits[4], null, System.Globalization.DateTimeStyles.RoundtripKind);
                    
                    manifest.Add(directoryName, fileName, hash, creationDate, modifiedDate);
                }
            }

            return manifest;
        }

        public string SerializeToString()
        {
            StringBuilder output = new StringBuilder();

            output.AppendLine(Version.ToString());

            foreach (ManifestEntry entry in this)
            {
                // Entry lines end in "\n" while the version line uses Environment.NewLine;
                // ReadLine accepts both.
                output.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\n", entry.DirectoryName, entry.FileName, entry.Hash.ToString(), 
                    entry.CreationDate.ToString("O"), entry.ModifiedDate.ToString("O"));
            }

            return output.ToString();            
        }

        public int Length { get { return _entries.Count;  } }
        public ManifestEntry this[int index] { get { return _entries[index]; } }
        IEnumerator<ManifestEntry> IEnumerable<ManifestEntry>.GetEnumerator() { return _entries.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return _entries.GetEnumerator(); }
    }
}
