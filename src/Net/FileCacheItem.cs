/*
 * Receives one file's bytes into a private temp file, then swaps that file into place at fullpath
 * on a background thread. Open, called by the constructor, creates the temp file and resets the
 * counters, writeData appends and counts bytes under filelock, and Close releases the stream.
 * copyInPlace starts copyInPlaceFunc, which checks an optional MD5, stages the data as a .part
 * file, moves any existing target aside, then moves the .part file into place. The outcome lands
 * in copyResult: 0 done, 1 MD5 mismatch, 2 staging or swap failure, 3 final move failure.
 */
using System;

using BelraTix.Futil;

using System.IO;
using System.Threading;

using Microsoft.VisualBasic.FileIO;



namespace BelraTix.Net
{
    class FileCacheItem
    {
        /// <summary>
        /// The temp file is opened with FileShare.None, so Close must release it before the copy
        /// thread can move it.
        /// </summary>
        private String tempfile;
        public String fullpath;
        public String path;
        public long desiredsize;
        public long filetime;
        public long written;
        FileStream fs;
        /// <summary>
        /// Set by abandon and cleared by Open; this class only stores it under filelock.
        /// </summary>
        bool abandoned;
        bool isSsl;

        object filelock = new object();

        public int copyResult;

        public FileCacheItem(String fullpath, String path, long desiredsize, long filetime)
        {
            this.fullpath = fullpath;
            this.path = path;

            this.desiredsize = desiredsize;
            this.filetime = filetime;

            Open();
        }


        public void Close(bool delete)
        {
            lock (filelock)
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
                // With delete false the temp file survives, so copyInPlace can still move it.
                if (delete && tempfile != null)
                    if (File.Exists(tempfile)) File.Delete(tempfile);
            }
        }

        public void abandon()
        {
            lock (filelock)
            {
                abandoned = true;
            }
        }

        public bool isAbandoned()
        {
            lock (filelock)
            {
                return abandoned;
            }
        }

        public void writeData(byte[] buff, int len)
        {
            lock (filelock)
            {
                fs.Write(buff, 0, len);
                written += len;
            }
        }

        public void Open()
        {
            lock (filelock)
            {
                abandoned = false;
                written = 0;
                
                // Each Open makes a new temp file and resets written, so reopening discards the
                // progress counted so far.
                tempfile = System.IO.Path.GetTempFileName();

                fs = new FileStream(tempfile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            }
        }

        protected void copyInPlaceFunc(object o)
        {
            // The isSsl flag passed to copyInPlace is handed to SslServer.isSsl first thing on the
            // worker thread.
            SslServer.isSsl = isSsl;

            CopyArgs args = (CopyArgs)o;
            // With no md5 given the check is skipped; a failed or different hash returns 1 and
            // leaves the temp file where it is.
            if ( args.md5 != null )
            {
                String md5 = FileUtils.calculateMd5(tempfile);
                if (md5 == null || !md5.Equals(args.md5))
                {
                    Model.Logger.logMessage(Model.Logger.Severity.WARNING, Properties.Resources.md5_notconfirmed + " " +path);
                    copyResult = 1;
                    return;
                }
            }
            String partfile = null;
            try
            {
                // The data goes to a .part path derived from fullpath before the target itself is
                // touched.
                partfile = FileUtils.createTempFileByFile(fullpath, ".part");
            }
            catch (Exception e)
            {
                Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.cannot_create_tempdir + " " +path );
                copyResult = 2;
                return;
            }
            try
            {
               File.Move(tempfile, partfile);
            }
            catch (Exception e)
            {
                Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.file_move_failed + " " + e.ToString());
                copyResult = 2;
                return;
            }
            finally
            {
                try
                {
                    // After a successful move tempfile no longer exists; after a failed one this
                    // deletes the received data.
                    if (File.Exists(tempfile))  File.Delete(tempfile);
                }
                catch (Exception e) { }
            }
            
            try
            {
                if (File.Exists(fullpath))
                {
                    // action 1 sends the old file to the recycle bin; any other action keeps it
                    // under a .pcorig name.
                    if (args.action == 1)
                    {
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(fullpath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException);
                    }
                    else
                    {
                        String origsuffix = "";
                        try
                        {
                            origsuffix =System.IO.Path.GetExtension(fullpath);
                        }
                        catch (Exception e) { }
                        // For "report.txt" this gives ".pcorig.txt"; a name with no extension gets
                        // just ".pcorig".
                        origsuffix = ".pcorig" + origsuffix;


                        String orgdir = Path.GetDirectoryName(fullpath);
                        String orgBaseName = Path.GetFileNameWithoutExtension(fullpath);
                        String orgExt = Path.GetExtension(fullpath);

                        String keptpath = null;

                        // Trace: "report_3.pcorig.txt" has the base "report_3.pcorig", which is
                        // cut to "report_3" and then, since "3" parses, to "report", so the kept
                        // copy is named from "report.txt" instead of stacking another .pcorig.
                        if (orgBaseName.EndsWith(".pcorig"))
                        {
                            // this is already a pcorig file.
                            // extract the base name and compute better renaming thing.

                            if ( orgBaseName.Length > ".pcorig".Length ) {
                                // filex.ext.pcorig[_n]->filex.ext
                                orgBaseName = orgBaseName.Substring(0,orgBaseName.Length - ".pcorig".Length);

                                // handle [_n]
                                int underscore = orgBaseName.LastIndexOf('_');
                                // underscore > 0 leaves a leading underscore alone, and a
                                // non-numeric tail such as "a_b" stays unchanged.
                                if ( underscore > 0 && underscore+1 < orgBaseName.Length ) {
                                    String digits = orgBaseName.Substring(underscore+1);
                                    int number;
                                    if ( Int32.TryParse(digits, out number) ) { 
                                        orgBaseName = orgBaseName.Substring(0,underscore);
                                    }
                                }
                            }

                            keptpath = FileUtils.createTempFileByFile(Path.Combine(orgdir, orgBaseName + orgExt),origsuffix);
                        } else {
                            // simple, just add the extension as usual
                            keptpath = FileUtils.createTempFileByFile(fullpath, origsuffix);
                        }

                        File.Move(fullpath, keptpath);
                    }
                }
            }
            catch (Exception e)
            {
                // Failing here returns 2 while the data sits in the .part file.
                Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.couldnot_swap_files + " " + e.ToString());
                copyResult = 2;
                return;
            }


            try
            {
                File.Move(partfile, fullpath);
                // ToUniversalTime treats an Unspecified DateTime as local time before the write
                // time is set.
                File.SetLastWriteTimeUtc(fullpath, args.time.ToUniversalTime());
            }
            catch (Exception e)
            {
                Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.final_file_opfailed + " " + e.ToString());
                copyResult = 3;
                return;
            }

            Model.Logger.logMessage(Model.Logger.Severity.MESSAGE, string.Format(Properties.Resources.file_transferredin_ok,path));
            copyResult = 0;
        }


        public Thread copyInPlace(String desiredMd5, DateTime dt, int action, bool isSsl)
        {
            // copyResult is preset to 2 so a read before the worker finishes reports failure;
            // callers can Join the returned thread before reading it.
            copyResult = 2;
            this.isSsl = isSsl;
            Thread t = new Thread(copyInPlaceFunc);
            t.Start(new CopyArgs(desiredMd5,dt,action));
            return t;
        }
        /// <summary>
        /// Bundles the three arguments because a parameterized thread start takes a single object.
        /// </summary>
        class CopyArgs{
            public String md5;
            public DateTime time;
            public int action;
            public CopyArgs(String md5, DateTime dt,int action){
                this.md5 = md5;
                this.time = dt;
                this.action = action;
            }
        }
    }
}
