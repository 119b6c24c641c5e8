/*
 * Provides file-system helpers. They resolve slash-separated relative paths under a base folder
 * and reject any that leave it, create and delete directories and files, hash files with MD5, and
 * walk a tree into FileItem records. They also length-prefix UTF-8 strings, build unused temporary
 * file names within a 255-character budget, swap ORGANIZER and ATTENDEE lines in a text file, and
 * open an exclusive lock file in the application folder. joinInBase is the shared gate for
 * createPath, deletePath, calculateMd5 and getFilePath, and getFileList emits paths in the same
 * forward-slash form those methods accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using log4net;
using BelraTix.Net;
using System.Security.Cryptography;
using BelraTix.Model;

namespace BelraTix.Futil
{
    /// <summary>
    /// Holds a file path and its MD5 string; the constructor sets only the path, so md5 stays null
    /// until it is assigned.
    /// </summary>
    class Md5Result
    {
        public string filepath;
        public string md5;
            
        public Md5Result(string filepath)
        {
            this.filepath = filepath;
        }
    }

    class FileUtils
    {


        private static readonly ILog log = LogManager.GetLogger("FileUtils");
        /// <summary>
        /// Serializes the exists-then-create check in getApplicationFolder across threads.
        /// </summary>
        private static Object lck = new object();


        private const long METHODFILELEN = 10000000;

        public static string getApplicationFolder()
        {
            lock (lck)
            {
                // Combines the per-user ApplicationData folder with "Local Sync" and creates it on
                // first use.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Local Sync");

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                return folder;
            }
        }

        public static void createFilePath(String filepath)
        {
            checkPath(filepath);
        }

        /// <summary>
        /// Recursively creates missing ancestors first, then the directory itself: for C:\x\y with
        /// neither present, it recurses to C:\, which exists, then creates C:\x and C:\x\y.
        /// Reaching a missing path with no parent, such as a bare relative name "a", throws
        /// DirectoryNotFoundException.
        /// </summary>
        protected static void checkPath(String filepath)
        {


            if (!Directory.Exists(filepath))
            {
                String parentdir = Path.GetDirectoryName(filepath);
                if (String.IsNullOrEmpty(parentdir))
                {
                    throw new DirectoryNotFoundException(Properties.Resources.directoryerror);
                }
                checkPath(parentdir);
                Directory.CreateDirectory(filepath);
            }
        }



        /// <summary>
        /// Maps '/' to the local separator, combines with basedir, then resolves both to full paths
        /// and requires the result to equal the base or start with base plus a separator, ignoring
        /// case. With base C:\data, "sub/f.txt" passes, while "../other" (C:\other) and a sibling
        /// C:\data2 fail. The combined path is returned, not the resolved one.
        /// </summary>
        private static String joinInBase(String basedir, String unixpath)
        {
            var localpath = unixpath.Replace('/', Path.DirectorySeparatorChar);
            var join = Path.Combine(basedir, localpath);
            var sep = Path.DirectorySeparatorChar.ToString();
            // An empty base is treated as the current directory, and a trailing separator is
            // trimmed so "C:\data\" and "C:\data" compare alike.
            var baseFull = Path.GetFullPath(basedir.Length == 0 ? "." : basedir).TrimEnd(Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(join.Length == 0 ? "." : join);
            if (!full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(baseFull + sep, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(Properties.Resources.directoryerror);
            }
            return join;
        }

        /// <summary>
        /// CreateDirectory succeeds when the folder already exists. The last-write time is
        /// round-tripped through DateToIsoString so its precision matches the time string
        /// getFileList reports, then returned as UTC ticks.
        /// </summary>
        public static Int64 createPath(String basedir, String unixpath)
        {
            var join = joinInBase(basedir, unixpath);
            var dinfo = Directory.CreateDirectory(join);
            string truncated = DateUtils.DateToIsoString(dinfo.LastWriteTimeUtc);
            DateTime lastdatetime = DateTime.Parse(truncated);
            return lastdatetime.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// A directory is deleted recursively; otherwise a file of that name is deleted; if neither
        /// exists, nothing happens.
        /// </summary>
        public static void deletePath(String basedir, String unixpath)
        {

            var join = joinInBase(basedir, unixpath);
            var dinfo = new DirectoryInfo(join);
            if (dinfo.Exists)
            {
                dinfo.Delete(true);
                return;
            }
            var finfo = new FileInfo(join);
            if (finfo.Exists)
            {
                finfo.Delete();
            }

        }


        public static String calculateMd5(String basedir, String unixpath)
        {
            return calculateMd5(joinInBase(basedir, unixpath));
        }

        public static String getFilePath(String basedir, String unixpath)
        {
            return joinInBase(basedir, unixpath);
        }



        /// <summary>
        /// Returns null for a missing file; otherwise it returns the 16-byte MD5 digest as a
        /// 24-character Base64 string, with the stream closed in finally even when reading throws.
        /// </summary>
        public static String calculateMd5(String rpath)
        {


            if (!File.Exists(rpath))
            {
                return null;
            }


            FileStream s = null;
            try
            {
                s = new FileStream(rpath, FileMode.Open, FileAccess.Read);

                MD5 md5 = MD5.Create();

                byte[] data = md5.ComputeHash(s);
                return Convert.ToBase64String(data);

            }
            finally
            {
                if (s != null)
                    s.Close();
            }



        }



        /// <summary>
        /// Walks the tree depth-first with an explicit stack and throws for a null, empty or
        /// missing root. It leaves out the root itself and the files directly inside it, but
        /// includes the subdirectories directly under the root and everything deeper.
        /// </summary>
        public static List<FileItem> getFileList(String path)
        {
            var files = new List<FileItem>();


            if (path == null || path.Length == 0 || !Directory.Exists(path))
            {
                throw new InvalidOperationException(Properties.Resources.directoryerror);
            }

            //collect the files


            var folders = new Stack<FileSystemInfo>();
            var root = new DirectoryInfo(path);
            folders.Push(root);

            while (folders.Count > 0)
            {
                var fsinfo = folders.Pop();
                // Skips entries that disappeared between being listed and being popped.
                if (!fsinfo.Exists)
                {
                    continue;
                }

                if (fsinfo is DirectoryInfo)
                {
                    var children = (fsinfo as DirectoryInfo).GetFileSystemInfos();
                    // Children are pushed in reverse so they pop in the order GetFileSystemInfos
                    // returned them.
                    children = children.Reverse().ToArray();
                    foreach (var child in children)
                    {
                        folders.Push(child);
                    }
                }

                if (fsinfo.FullName.Equals(root.FullName, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                else
                    if (fsinfo is FileInfo && (fsinfo as FileInfo).DirectoryName.Equals(root.FullName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }


                // Directory is 1 for folders; iswritable is 0 only when the ReadOnly attribute is
                // set; folders report size 0.
                var fileitem = new FileItem
                {
                    directory = fsinfo is DirectoryInfo ? 1 : 0, //directory==1, file = 0
                    iswritable = (fsinfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly ? 0 : 1 , //iswritable = true, not writable==0
                    path = stripRoot(path, fsinfo.FullName),
                    time = DateUtils.DateToIsoString(fsinfo.LastWriteTimeUtc),
                    sizepc = (fsinfo is DirectoryInfo) ? 0 : (fsinfo as FileInfo).Length, //size
                };

                files.Add(fileitem);



            }

            return files;

        }


        /// <summary>
        /// Expects path to begin with rootpath. It drops that prefix and one leading separator,
        /// then switches to '/'. For example, root C:\data and path C:\data\sub\a.txt give
        /// "sub/a.txt".
        /// </summary>
        protected static String stripRoot(String rootpath, String path)
        {
            String returnString;
            returnString = path.Substring(rootpath.Length);
            if (returnString.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                returnString = returnString.Substring(1);
            }

            return returnString.Replace(Path.DirectorySeparatorChar, '/');
        }


        /// <summary>
        /// Prefixes the UTF-8 bytes with their length in three little-endian bytes, so 300 bytes
        /// give 44, 1, 0; only the low 24 bits of the length fit in the prefix.
        /// </summary>
        public static byte[] encodeString(String s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            int len = b.Length;
            int mod256 = len % 256;
            int div256 = (len >> 8) % 256;
            int div65536 = (len >> 16) % 256;
            byte[] encod = new byte[len + 3];
            Array.Copy(b, 0, encod, 3, len);
            encod[0] = Convert.ToByte(mod256);
            encod[1] = Convert.ToByte(div256);
            encod[2] = Convert.ToByte(div65536);
            return encod;
        }

        /// <summary>
        /// len is the number of valid bytes in b. Anything shorter than the 3-byte prefix, or a
        /// prefix that differs from len - 3, yields "" (the latter is also logged).
        /// </summary>
        public static string decodeString(byte[] b, int len)
        {
            if (len < 3) return "";
            int mod256 = b[0];
            int div256 = b[1];
            int div65536 = b[2];
            int declaredlen = div65536 << 16 | (div256 << 8) | mod256;
            if (declaredlen != len - 3)
            {
                log.Error("could not decode string, len = " + len + " encod = " + declaredlen);
                return "";
            }
            return Encoding.UTF8.GetString(b, 3, declaredlen);


        }


        /// <summary>
        /// Length is counted with separators removed, minus 2. If path plus suffix fits in 255,
        /// they are joined unchanged. Otherwise crop characters are cut from the end of path: with
        /// a counted length of 250 and a 10-character suffix, crop is 5, and "report" becomes "r"
        /// plus the suffix. If crop exceeds the path length, the result is "~" plus as much of the
        /// suffix as fits, or just "~".
        /// </summary>
        public static string getFileNameCrop(String directory, String path, String suffix)
        {

            String absolute = Path.Combine(directory, path);
            String absolutedir = Path.GetDirectoryName(absolute);
            int directorylen = absolutedir.Replace(Path.DirectorySeparatorChar.ToString(), "").Length - 2;
            int fullpathlen = absolute.Replace(Path.DirectorySeparatorChar.ToString(), "").Length - 2;
            int suffixlen = suffix.Length;
            int pathlen = path.Length;

            if (fullpathlen + suffixlen <= 255)
            {
                return Path.Combine(directory, path + suffix);
            }
            int crop = fullpathlen + suffixlen - 255;
            if (crop > pathlen)
            {
                int freeslots = 255 - directorylen;
                if ((freeslots - 1) > 0)
                {
                    return Path.Combine(directory, "~" + suffix.Substring(0, Math.Min(freeslots - 1, suffix.Length)));

                }
                else
                {
                    return Path.Combine(directory, "~");
                }
            }
            return Path.Combine(directory, path.Substring(0, path.Length - crop) + suffix);




        }

        /// <summary>
        /// Builds candidates beside the file from its name without extension: C:\d\a.txt with
        /// ".tmp" tries C:\d\a.tmp, then a_1.tmp, a_2.tmp and so on until one does not exist. Names
        /// up to _998 are tested, and generating the next candidate throws IOException.
        /// </summary>
        public static String createTempFileByFile(String path, String suffix)
        {
            String dir = Path.GetDirectoryName(path);
            String file = Path.GetFileNameWithoutExtension(path);
            String tmpPath = null;
            int iteration = 0;

            do
            {
                if (iteration == 0)
                {
                    tmpPath = getFileNameCrop(dir, file, suffix);
                }
                else
                {
                    tmpPath = getFileNameCrop(dir, file, "_" + iteration.ToString() + suffix);

                }
                iteration++;
                if (iteration > 999)
                {
                    throw new IOException(Properties.Resources.filename_too_long);
                }
            }
            while (File.Exists(tmpPath));

            return tmpPath;
        }



        /// <summary>
        /// Rewrites the file in memory. Lines starting "ORGANIZER;" become attendees, and
        /// "ATTENDEE;" lines containing oaddr (case-insensitive, anywhere in the line) become
        /// organizers. The ORGANIZER test runs first, so no line is swapped twice. Every line is
        /// written back ending in CRLF.
        /// </summary>
        public static void changeOrganizer(String fpath, String oaddr)
        {
            StreamReader sr = null;
            StreamWriter sw = null;
            try
            {

                sr = new StreamReader(fpath);
                StringBuilder evbuffer = new StringBuilder();

                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    //moves the ORGANIZER field to ATTENDEE field
                    if (line.StartsWith("ORGANIZER;"))
                    {
                        line = line.Replace("ORGANIZER;", "ATTENDEE;");
                    }
                    //moves the ATTENDEE field (with own address) to the organizer field 
                    else if (line.StartsWith("ATTENDEE;") && line.ToLower().Contains(oaddr.ToLower()))
                    {
                        line = line.Replace("ATTENDEE;", "ORGANIZER;");
                    }
                    evbuffer.Append(line);
                    evbuffer.Append("\r\n");
                }
                // The reader must be closed before the same file is reopened for writing; nulling
                // it keeps finally from closing it again.
                sr.Close();
                sr = null;

                sw = new StreamWriter(fpath, false);
                sw.Write(evbuffer.ToString());
                sw.Close();
                sw = null;


            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }


        /// <summary>
        /// FileShare.None makes any other open of this file fail while the returned stream is held,
        /// so the caller owns the stream and must keep it open to keep the lock.
        /// </summary>
        public static FileStream getLockFile()
        {
            String fpath = Path.Combine(getApplicationFolder(), Constants.LockFileName);
            return File.Open(fpath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);

        }
    }
}
