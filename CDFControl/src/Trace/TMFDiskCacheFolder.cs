/*
 * Keeps TMF files in a folder under the common application data directory, with one subfolder
 * named <guid>.tmf per GUID, so TMFCache can load them without searching again. Files are stored
 * under the SHA-1 hash of their content or, for indexed downloads, under the server's file name;
 * Get and GetFileNames only see 40-character names. The per-GUID operations lock an object kept
 * for each GUID, so a write and a read of the same folder never overlap, while different GUIDs
 * proceed in parallel. If the root folder can be neither found nor created, the object stays
 * uninitialized and every member does nothing or returns an empty result.
 */
namespace CDFControl.Trace
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    public class TMFDiskCacheFolder
    {
        /// <summary>
        /// Single shared instance, created when the type is first used.
        /// </summary>
        public static TMFDiskCacheFolder Instance = new TMFDiskCacheFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "CDFControl", "TMFCache"));

        /// <summary>
        /// False only when the constructor could neither find nor create the folder.
        /// </summary>
        private bool mInitialized;

        /// <summary>
        /// One lock object per GUID, created on first use and never removed.
        /// </summary>
        private ConcurrentDictionary<Guid, object> mGuidLock = new ConcurrentDictionary<Guid, object>();

        private string mFolderName;

        private TMFDiskCacheFolder(string folderName)
        {
            // An existing folder is used as it is; otherwise it is created, and if creation fails
            // mInitialized stays false.
            if (Directory.Exists(folderName))
            {
                this.mFolderName = folderName;
                this.mInitialized = true;
                return;
            }

            try
            {
                Directory.CreateDirectory(folderName);
                this.mFolderName = folderName;
                this.mInitialized = true;
            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat("Folder {0} did no exist and was not able to be created, DiskCacheFolder is unused. Error: {1}", folderName, e);
            }
        }

        public void Add(Guid guid, Stream data, string fileName)
        {
            if (!this.mInitialized)
            {
                return;
            }

            lock (mGuidLock.GetOrAdd(guid, (s) => new Object()))
            {
                // The GUID folder is <root>/<guid>.tmf, using the lowercase dashed form from
                // Guid.ToString.
                string tmfFolder = Path.Combine(this.mFolderName, string.Format("{0}.tmf", guid.ToString()));
                if (!Directory.Exists(tmfFolder))
                {
                    Directory.CreateDirectory(tmfFolder);
                }

                string filePath;
                if (fileName == null)
                {
                    // SHA-1 gives 20 bytes. BitConverter renders them as 59 characters with
                    // dashes, and removing the dashes leaves the 40 characters that Get and
                    // GetFileNames filter on. The hash reads data to its end, so it is rewound
                    // for the copy below.
                    SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                    string hash = BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", "").ToLower();
                    data.Position = 0;
                    filePath = Path.Combine(tmfFolder, hash);
                }
                else
                {
                    // A given name must land directly in the GUID folder. Names with separators or
                    // .. segments, such as sub/x or ../x, are logged and not written.
                    filePath = Path.Combine(tmfFolder, fileName);
                    if (!IsDirectlyInFolder(tmfFolder, filePath))
                    {
                        Logger.Instance.WarnFormat("TMF file name {0} does not resolve to a file in {1}, not cached.", fileName, tmfFolder);
                        return;
                    }
                }

                // An existing file is never overwritten, so the first copy stored under a name is
                // kept.
                if (!File.Exists(filePath))
                {
                    using (FileStream fileStream = File.Open(filePath, FileMode.Create, FileAccess.Write))
                    {
                        data.CopyTo(fileStream);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a file from disk into the GUID folder under the SHA-1 hash of its contents, so
        /// identical files are stored only once.
        /// </summary>
        public void Add(Guid guid, string inputFilePath)
        {
            if (!this.mInitialized)
            {
                return;
            }

            lock (mGuidLock.GetOrAdd(guid, (s) => new Object()))
            {
                string tmfFolder = Path.Combine(this.mFolderName, string.Format("{0}.tmf", guid.ToString()));
                if (!Directory.Exists(tmfFolder))
                {
                    Directory.CreateDirectory(tmfFolder);
                }

                string filePath = null;
                using (FileStream fs = File.Open(inputFilePath, FileMode.Open, FileAccess.Read))
                {
                    SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                    string hash = BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", "").ToLower();
                    filePath = Path.Combine(tmfFolder, hash);
                }

                // Because the name comes from the content, an existing file with this name already
                // holds the same bytes.
                if (!File.Exists(filePath))
                {
                    if (File.Exists(inputFilePath))
                    {
                        File.Copy(inputFilePath, filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths, trims trailing separators and compares the path's parent with the
        /// folder, ignoring case. Example: folder C:/c/g.tmf and path C:/c/g.tmf/a give parent
        /// C:/c/g.tmf, which matches; C:/c/g.tmf/../a resolves under C:/c and does not match.
        /// </summary>
        private static bool IsDirectlyInFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(Path.GetFullPath(path));
            return parent != null && string.Equals(fullFolder, parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads every 40-character file in the GUID folder as a TMF with the given pointer size.
        /// Other names are skipped, and a missing folder gives an empty list.
        /// </summary>
        public List<TMF> Get(Guid guid, int pointerSize)
        {
            if (!this.mInitialized)
            {
                return new List<TMF>();
            }

            lock (mGuidLock.GetOrAdd(guid, (s) => new Object()))
            {
                List<TMF> tmfList = new List<TMF>();
                var tmfFolder = Path.Combine(this.mFolderName, string.Format("{0}.tmf", guid.ToString()));
                if (Directory.Exists(tmfFolder))
                {
                    //Ignore previously cached pdb and symsrv cache files.

                    foreach (string filePath in Directory.GetFiles(tmfFolder).Where((f) => Path.GetFileName(f).Length == 40))
                    {
                        TMF tmf = new TMF(guid);
                        tmf.PointerSize = pointerSize;
                        tmf.LoadFromFile(filePath);
                        tmfList.Add(tmf);
                    }
                }

                return tmfList;
            }
        }

        /// <summary>
        /// Lists the same 40-character names Get would load, without loading them; TMFCache uses
        /// the list to skip indexed downloads already on disk.
        /// </summary>
        public List<string> GetFileNames(Guid guid)
        {
            if (!this.mInitialized)
            {
                return new List<string>();
            }

            lock (mGuidLock.GetOrAdd(guid, (s) => new Object()))
            {
                List<string> fileNames = new List<string>();

                var tmfFolder = Path.Combine(this.mFolderName, string.Format("{0}.tmf", guid.ToString()));
                if (Directory.Exists(tmfFolder))
                {
                    //Ignore previously cached pdb and symsrv cache files.
                    var tmfFiles =
                        from f in Directory.GetFiles(tmfFolder)
                        let name = Path.GetFileName(f)
                        where name.Length == 40
                        select name;

                    foreach (var fileName in tmfFiles)
                    {
                        fileNames.Add(fileName);
                    }
                }

                return fileNames;
            }
        }

        public long CacheSizeInBytes
        {
            get
            {
                // Zero when the folder was never available.
                if (this.mInitialized)
                {
                    return new DirectoryInfo(this.mFolderName).GetDirectorySize(true);
                }

                return 0;
            }
        }

        /// <summary>
        /// Deletes the whole root folder and then recreates it in a separate step, so recreation is
        /// still tried when deletion fails partway. Both failures are only logged, and GUID
        /// subfolders are created again by Add when needed.
        /// </summary>
        public void EmptyCache()
        {
            if (this.mInitialized)
            {
                try
                {
                    if (Directory.Exists(this.mFolderName))
                    {
                        Directory.Delete(this.mFolderName, true);
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.ErrorFormat("Unable to properly delete TMF cache folder, Error: {0}", e);
                }

                try
                {
                    if (!Directory.Exists(this.mFolderName))
                    {
                        Directory.CreateDirectory(this.mFolderName);
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.ErrorFormat("Unable to recreate TMF cache folder, Error: {0}", e);
                }
            }
        }
    }
}
