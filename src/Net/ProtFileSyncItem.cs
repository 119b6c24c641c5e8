using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;

using BelraTix.Db;
using BelraTix.Forms;
using BelraTix.Futil;
using BelraTix.Model;
using BelraTix.Properties;

using log4net;

namespace BelraTix.Net
{
    /// <summary>
    /// File sync item (type 5): keeps the folders the phone names (SetDirEntries) equal to the
    /// subfolders of the same name in the device's sync folder. The change list compares the
    /// phone's list, the PC folder and FILELOG (what both sides had at the last sync); the files
    /// then move over a data port of the request's own, where each finished step is recorded in
    /// FILELOG. The exchange on that port is described in README.md.
    /// </summary>
    class ProtFileSyncItem : ProtSyncItem
    {
        private static readonly ILog log = LogManager.GetLogger("ProtFileSyncItem");

        private string syncdir;
        private List<FileItem> fileitems = new List<FileItem>();
        private HashSet<string> dirs = new HashSet<string>();
        // paths where the device won over a PC change: the PC copy is kept as .pcorig
        private HashSet<string> conflicts = new HashSet<string>();
        private FileChangeAction[] fchactions;
        private bool usessl;

        private TcpListener listener;
        private List<TcpClient> clients = new List<TcpClient>();
        private object llock = new object();
        private bool closed;

        public ProtFileSyncItem(SyncReqest sreq) : base(sreq)
        {
            syncdir = MModel.Instance.getDevice(sreq.uid).SyncDir;
            // InitiateSyncRequest answers an InvalidOperationException with -4 and its message.
            if (String.IsNullOrEmpty(syncdir))
            {
                throw new InvalidOperationException(Resources.nosyncdir);
            }
        }

        public override string getRequestName()
        {
            return Resources.request_syncfiles;
        }

        public bool UseSSL { set { usessl = value; } }

        /// <summary>
        /// The data port, opened on first use. Each connection is TLS (SslServer's certificate)
        /// when UseSSL was set before it, plain TCP otherwise.
        /// </summary>
        public int Port
        {
            get
            {
                lock (llock)
                {
                    if (listener == null)
                    {
                        listener = new TcpListener(IPAddress.Any, 0);
                        listener.Start();
                        new Thread(acceptFunc) { IsBackground = true }.Start(listener);
                    }
                    return (listener.LocalEndpoint as IPEndPoint).Port;
                }
            }
        }

        public void insertFileItems(FileItem[] items)
        {
            fileitems.AddRange(items);
        }

        public void setDirEntries(DirEntry[] entries)
        {
            foreach (DirEntry d in entries)
            {
                dirs.Add(d.path);
            }
        }

        public override int getChangeListSize()
        {
            return fchactions == null ? 0 : fchactions.Length;
        }

        /// <summary>
        /// Both indexes are inclusive, as in getChangeSubList; an empty range gives an empty array.
        /// </summary>
        public FileChangeAction[] getFileChangeSubList(int fromIndex, int toIndex)
        {
            if (Logger.shouldlogsomething())
            {
                Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Resources.process_changes, fromIndex, toIndex, fchactions.Length));
            }
            return fchactions.Skip(fromIndex).Take(toIndex - fromIndex + 1).ToArray();
        }

        public override ChangeAction[] calculateChangeList()
        {
            Dictionary<string, FileItem> pcitems = FileUtils.getFileList(syncdir).Where(f => synced(f.path)).ToDictionary(f => f.path);
            Dictionary<string, FileItem> devitems = fileitems.Where(f => synced(f.path)).ToDictionary(f => f.path);
            Dictionary<string, FileChangeAction> logged = new Dictionary<string, FileChangeAction>();
            using (SQLiteConnection cn = Dao.Instance.getConn())
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT PATH, MD5, TIME, SIZE, DIRECTORY FROM FILELOG WHERE DEVICEID=@p0", cn))
            {
                cmd.Parameters.AddWithValue("@p0", deviceid);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (synced(r.GetString(0)))
                        {
                            logged[r.GetString(0)] = new FileChangeAction(r.GetString(0), 0, r.GetString(1), r.GetInt32(4), r.GetString(2), r.GetInt64(3));
                        }
                    }
                }
            }

            // Ordinal order puts every folder before its contents.
            List<FileChangeAction> list = new List<FileChangeAction>();
            foreach (string path in pcitems.Keys.Union(devitems.Keys).Union(logged.Keys).OrderBy(p => p, StringComparer.Ordinal))
            {
                checkabort();
                FileItem pc, dev;
                FileChangeAction last;
                pcitems.TryGetValue(path, out pc);
                devitems.TryGetValue(path, out dev);
                logged.TryGetValue(path, out last);
                bool pcchanged = changed(pc, last);
                bool devchanged = changed(dev, last);
                if (pc.path == null && dev.path == null)
                {
                    // gone on both sides
                    Dao.Instance.deleteFileLogItem(deviceid, path);
                }
                else if (dev.path == null)
                {
                    // a PC change wins over a deletion on the phone
                    list.Add(item(pc, pcchanged ? FileChangeAction.ADDED : FileChangeAction.REMOVED));
                }
                else if (pc.path == null)
                {
                    list.Add(item(dev, devchanged ? FileChangeAction.SENT : FileChangeAction.DELETED));
                }
                else if (pcchanged && devchanged)
                {
                    // New or changed on both sides: equal items are only recorded; otherwise a
                    // conflwin of 0 lets the device win.
                    if (pc.directory == dev.directory && (pc.IsDirectory() || pc.sizepc == dev.sizepc && pc.TimeAsLong() == dev.TimeAsLong()))
                    {
                        logFile(path, pc.IsDirectory() ? "" : FileUtils.calculateMd5(syncdir, path), pc.time, pc.sizepc, pc.directory);
                    }
                    else if (sreq.conflwin == ProtSyncRequest.CONFLICT_P)
                    {
                        conflicts.Add(path);
                        list.Add(item(dev, FileChangeAction.SENT));
                    }
                    else
                    {
                        list.Add(item(pc, FileChangeAction.CHANGED));
                    }
                }
                else if (devchanged)
                {
                    list.Add(item(dev, FileChangeAction.SENT));
                }
                else if (pcchanged)
                {
                    FileChangeAction fca = item(pc, FileChangeAction.CHANGED);
                    if (pc.sizepc == last.sizepc && fca.md5 == last.md5)
                    {
                        fca.action = FileChangeAction.CHANGEDTIME;
                    }
                    list.Add(fca);
                }
            }
            fchactions = list.ToArray();
            return new ChangeAction[0];
        }

        /// <summary>
        /// Only the phone's folders (top-level names from SetDirEntries) take part.
        /// </summary>
        private bool synced(string path)
        {
            return dirs.Contains(path.Split('/')[0]);
        }

        /// <summary>
        /// New since the last sync, or a file whose size or time differs from FILELOG; folders
        /// count by their existence only.
        /// </summary>
        private static bool changed(FileItem fi, FileChangeAction last)
        {
            return fi.path != null && (last.path == null || !fi.IsDirectory() && (fi.sizepc != last.sizepc || fi.TimeAsLong() != DateTime.Parse(last.timepc).ToUniversalTime().Ticks));
        }

        /// <summary>
        /// The entry carries the values of the side that has the item; PC files to be sent get
        /// their MD5.
        /// </summary>
        private FileChangeAction item(FileItem fi, int action)
        {
            string md5 = action < FileChangeAction.DELETED && !fi.IsDirectory() ? FileUtils.calculateMd5(syncdir, fi.path) : null;
            return new FileChangeAction(fi.path, action, md5, fi.directory, fi.time, fi.sizepc);
        }

        private void logFile(string path, string md5, string time, long size, int directory)
        {
            Dao.Instance.deleteFileLogItem(deviceid, path);
            Dao.Instance.execInsert("FILELOG", new String[] { "PATH", "MD5", "TIME", "SIZE", "DIRECTORY", "DEVICEID" },
                                    path, md5, time, size, directory, deviceid);
        }

        public override long getVerForEntryId(string entryid)
        {
            // file sync records in FILELOG, never through pairItem
            return -1;
        }

        public override string getItemDescr(string entryid)
        {
            return entryid;
        }

        public override void commit()
        {
            close();
            base.commit();
        }

        public override void abort()
        {
            close();
            base.abort();
        }

        private void close()
        {
            lock (llock)
            {
                closed = true;
                if (listener != null)
                {
                    listener.Stop();
                }
                // an upload cut here is abandoned and can be resumed by the next request
                foreach (TcpClient c in clients)
                {
                    c.Close();
                }
            }
        }

        private void acceptFunc(object o)
        {
            TcpListener l = o as TcpListener;
            try
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    lock (llock)
                    {
                        clients.Add(client);
                    }
                    new Thread(clientFunc) { IsBackground = true }.Start(client);
                }
            }
            catch (Exception)
            {
                // the listener was stopped by commit or abort
            }
        }

        private void clientFunc(object o)
        {
            TcpClient client = o as TcpClient;
            Stream s = client.GetStream();
            try
            {
                if (usessl)
                {
                    SslStream sstr = new SslStream(s, false);
                    s = sstr;
                    sstr.AuthenticateAsServer(SslServer.Cert, false, SslProtocols.Tls12, false);
                    SslServer.showNegotiatedParameters(sstr);
                }
                while (true)
                {
                    NetUtils.setLongTimeOut(client.Client);
                    string answer = command(NetUtils.receiveString(s).Split('\n'), s, client.Client);
                    if (answer != null)
                    {
                        NetUtils.sendString(s, answer);
                    }
                }
            }
            catch (ConnectionClosedException)
            {
                // the phone closed the connection
            }
            catch (Exception e)
            {
                // a connection that commit or abort closed is not an error
                if (!closed)
                {
                    Logger.logMessage(Logger.Severity.ERROR, e.Message);
                    log.Error("file data connection", e);
                }
            }
            finally
            {
                s.Close();
                client.Close();
                lock (llock)
                {
                    clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// One request on the data port: the command and its fields, one a line. Returns the
        /// answer, or null when the answer went out with the data.
        /// </summary>
        private string command(string[] cmd, Stream s, Socket sock)
        {
            updateAccess();
            string path = cmd[1];
            FileChangeAction fca = Array.Find(fchactions, f => f.path == path);
            // only listed paths, each in its direction
            if (fca.path == null || (cmd[0] == "PUT" || cmd[0] == "MKDIR" || cmd[0] == "DEL") != fca.action >= FileChangeAction.SENT)
            {
                Logger.logMessage(Logger.Severity.WARNING, (cmd[0] == "PUT" ? Resources.unregistered_file_uploaded : Resources.unknown_file) + " " + path);
                return "-1";
            }
            switch (cmd[0])
            {
                case "GET":
                    return sendFile(fca, s);
                case "PUT":
                    return receiveFile(fca, cmd, s, sock);
                case "MKDIR":
                    long ticks = FileUtils.createPath(syncdir, path);
                    logFile(path, "", DateUtils.DateToIsoString(new DateTime(ticks, DateTimeKind.Utc)), 0, 1);
                    Logger.logMessage(Logger.Severity.MESSAGE, Resources.pc_directory_created + " " + path);
                    return "0";
                case "DEL":
                    FileUtils.deletePath(syncdir, path);
                    Dao.Instance.deleteFileLogItem(deviceid, path);
                    Logger.logMessage(Logger.Severity.MESSAGE, Resources.pc_deleted + " " + path);
                    return "0";
                case "DONE":
                    if (fca.action == FileChangeAction.DELETED)
                    {
                        Dao.Instance.deleteFileLogItem(deviceid, path);
                        Logger.logMessage(Logger.Severity.MESSAGE, Resources.device_confirmed_deletion + " " + path);
                        return "0";
                    }
                    logFile(path, fca.md5, fca.timepc, fca.sizepc, fca.directorypc);
                    if (fca.action != FileChangeAction.CHANGEDTIME)
                    {
                        Logger.logMessage(Logger.Severity.MESSAGE, (fca.directorypc == 1 ? Resources.device_created_directory : Resources.device_downloaded) + " " + path);
                    }
                    return "0";
            }
            return "-1";
        }

        private string sendFile(FileChangeAction fca, Stream s)
        {
            FileInfo fi = new FileInfo(FileUtils.getFilePath(syncdir, fca.path));
            if (!fi.Exists)
            {
                Logger.logMessage(Logger.Severity.WARNING, Resources.download_nonexistent_file + " " + fca.path);
                return "-1";
            }
            // The phone checks the bytes against the listed MD5, so a file changed since the list
            // was made waits for the next sync.
            if (fi.Length != fca.sizepc)
            {
                Logger.logMessage(Logger.Severity.WARNING, Resources.filesizeerror + " " + fca.path);
                return "-1";
            }
            if (DateUtils.DateToIsoString(fi.LastWriteTimeUtc) != fca.timepc)
            {
                Logger.logMessage(Logger.Severity.WARNING, Resources.filetime_changed_transfer + " " + fca.path);
                return "-1";
            }
            Logger.logMessage(Logger.Severity.MESSAGE, Resources.sending_data + " " + fca.path);
            NetUtils.sendString(s, fi.Length.ToString());
            using (FileStream fs = fi.OpenRead())
            {
                fs.CopyTo(s);
            }
            return null;
        }

        /// <summary>
        /// PUT path size time md5: the answer is the count of bytes already held from an
        /// abandoned transfer of the same file (same size and time), then the rest is read.
        /// </summary>
        private string receiveFile(FileChangeAction fca, string[] cmd, Stream s, Socket sock)
        {
            long size = long.Parse(cmd[2]);
            Logger.logMessage(Logger.Severity.MESSAGE, Resources.received_fileinfo + " " + fca.path + " " + size + " " + cmd[3]);
            FileCacheItem fi = FileCache.Instance.getFileCacheItem(FileUtils.getFilePath(syncdir, fca.path), fca.path, size, DateTime.Parse(cmd[3]).ToUniversalTime().Ticks);
            if (fi == null)
            {
                // still being received on another connection
                Logger.logMessage(Logger.Severity.WARNING, Resources.filetransfer_rejected + " " + fca.path);
                return "-1";
            }
            NetUtils.sendString(s, fi.written.ToString());
            Logger.logMessage(Logger.Severity.MESSAGE, Resources.receiving_data + " " + fca.path);
            NetUtils.setShortTimeOut(sock);
            byte[] buff = new byte[NetUtils.BIGBUFSIZE];
            try
            {
                while (fi.written < size)
                {
                    int rd = s.Read(buff, 0, (int)Math.Min(buff.Length, size - fi.written));
                    if (rd == 0)
                    {
                        throw new ConnectionClosedException();
                    }
                    fi.writeData(buff, rd);
                }
            }
            catch (Exception)
            {
                fi.abandon();
                Logger.logMessage(Logger.Severity.WARNING, Resources.filetransfer_abandoned + " " + fca.path);
                throw;
            }
            Logger.logMessage(Logger.Severity.MESSAGE, Resources.fsize_verified + " " + fca.path);
            fi.Close(false);
            fi.copyInPlace(cmd[4], DateTime.Parse(cmd[3]), conflicts.Contains(fca.path) ? 0 : 1, SslServer.isSsl).Join();
            FileCache.Instance.removeFileItem(fi);
            fi.Close(true);
            if (fi.copyResult != 0)
            {
                return "-1";
            }
            Logger.logMessage(Logger.Severity.MESSAGE, Resources.md5_verified + " " + fca.path);
            logFile(fca.path, cmd[4], cmd[3], size, 0);
            return "0";
        }
    }
}
