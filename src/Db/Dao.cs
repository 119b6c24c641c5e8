/*
 * Wraps the SQLite database file in the application folder behind one lazily created instance. The
 * constructor runs each CREATE TABLE IF NOT EXISTS statement, so a new file gets its four tables
 * and an existing file keeps its data. Each query method opens its own connection through getConn
 * and disposes of it when done, binding values as @p0, @p1 and so on. Device, sync-log and
 * file-log rows are keyed by device id, and DBINFO holds one uid that is created on its first
 * request.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using BelraTix.Futil;
using BelraTix.Model;

namespace BelraTix.Db
{
    /// <summary>
    /// The SQLite database in the application folder: paired devices, the sync log (which phone
    /// item is paired with which Outlook item, and its version at the last sync), the file log
    /// and the database uid that phones use to recognise this PC. Each call opens its own
    /// connection, so it is safe from any thread.
    /// </summary>
    class Dao
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Dao");

        private static Dao instance;
        /// <summary>
        /// Guards both the creation of the instance and the first lookup of dbuid, so two threads
        /// cannot each create a uid.
        /// </summary>
        private static readonly object ilock = new object();

        private const string DbFileName = "localsync.db";

        /// <summary>
        /// SYNCLOG's column order is read by position (ID, TYPE, IID, VER, ENTRYID), so it must
        /// not change.
        /// </summary>
        private static readonly string[] schema = {
            "CREATE TABLE IF NOT EXISTS DEVICES (ID INTEGER PRIMARY KEY AUTOINCREMENT, UID TEXT, BRAND TEXT, DEVICE TEXT, MODEL TEXT, MTIME INTEGER NOT NULL DEFAULT 0, SYNCDIR TEXT)",
            "CREATE TABLE IF NOT EXISTS SYNCLOG (ID INTEGER PRIMARY KEY AUTOINCREMENT, TYPE INTEGER, IID INTEGER, VER INTEGER, ENTRYID TEXT, DEVICEID INTEGER)",
            "CREATE TABLE IF NOT EXISTS FILELOG (ID INTEGER PRIMARY KEY AUTOINCREMENT, PATH TEXT, MD5 TEXT, TIME TEXT, SIZE INTEGER, DIRECTORY INTEGER, DEVICEID INTEGER)",
            "CREATE TABLE IF NOT EXISTS DBINFO (UID TEXT)"
        };

        private readonly string connstr;
        /// <summary>
        /// Null until the first getDbUid call, then cached for the life of the instance.
        /// </summary>
        private string dbuid;

        public static Dao Instance
        {
            get
            {
                lock (ilock)
                {
                    if (instance == null)
                    {
                        // The constructor creates the tables, so the first Instance access opens
                        // the file, and any failure there surfaces at this call.
                        instance = new Dao(Path.Combine(FileUtils.getApplicationFolder(), DbFileName));
                    }
                    return instance;
                }
            }
        }

        protected Dao(string path)
        {
            connstr = "Data Source=" + path;
            foreach (string sql in schema)
            {
                execNq(sql);
            }
        }

        public SQLiteConnection getConn()
        {
            SQLiteConnection conn = new SQLiteConnection(connstr);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// The reader holds the given connection; the caller closes it.
        /// </summary>
        public SQLiteDataReader getReader(SQLiteConnection conn, string sql)
        {
            return new SQLiteCommand(sql, conn).ExecuteReader();
        }

        public int execNq(string sql)
        {
            // An empty value array binds no parameters, so the statement runs as written.
            return execNq(sql, new object[0]);
        }

        /// <summary>
        /// Runs a statement whose values are named @p0, @p1... in the order given.
        /// </summary>
        private int execNq(string sql, params object[] values)
        {
            using (SQLiteConnection conn = getConn())
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // The i-th value binds to @pi; for example, updateDeviceTimeStamp's (ticks,
                    // id) become @p0 and @p1.
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one row and returns its new ID.
        /// </summary>
        public long execInsert(string table, string[] columns, params object[] values)
        {
            // Placeholders are numbered by column position, so values must match the columns in
            // order and count; columns {UID, BRAND} give VALUES (@p0,@p1). The table and column
            // names go into the SQL text directly, and only the values are bound.
            string[] names = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                names[i] = "@p" + i;
            }
            using (SQLiteConnection conn = getConn())
            using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO " + table + " (" + string.Join(",", columns) + ") VALUES (" + string.Join(",", names) + ")", conn))
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    cmd.Parameters.AddWithValue(names[i], values[i]);
                }
                cmd.ExecuteNonQuery();
                // last_insert_rowid belongs to the connection, so it must run on this same
                // connection before it closes. The parameters are cleared because the new
                // statement has none.
                cmd.CommandText = "SELECT last_insert_rowid()";
                cmd.Parameters.Clear();
                // SQLite returns the rowid as a 64-bit integer, which is why the cast to long
                // matches.
                return (long)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// A random id made when the database is created, kept for its lifetime.
        /// </summary>
        public string getDbUid()
        {
            // The lock makes the check, read and insert one step across threads.
            lock (ilock)
            {
                if (dbuid == null)
                {
                    using (SQLiteConnection conn = getConn())
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT UID FROM DBINFO", conn))
                    {
                        // ExecuteScalar gives the first row's UID, or null when DBINFO is empty;
                        // the as cast also turns a NULL column into null.
                        dbuid = cmd.ExecuteScalar() as string;
                    }
                    if (dbuid == null)
                    {
                        // Format "N" gives 32 hex digits without hyphens.
                        dbuid = Guid.NewGuid().ToString("N");
                        // This insert runs only when no uid was found, so DBINFO keeps a single
                        // row after the first call.
                        execNq("INSERT INTO DBINFO (UID) VALUES (@p0)", dbuid);
                    }
                }
                return dbuid;
            }
        }

        public List<Device> readDevicesList()
        {
            List<Device> list = new List<Device>();
            using (SQLiteConnection conn = getConn())
            using (SQLiteDataReader r = getReader(conn, "SELECT ID, UID, BRAND, DEVICE, MODEL, MTIME, SYNCDIR FROM DEVICES ORDER BY ID"))
            {
                while (r.Read())
                {
                    // Null text columns become empty strings, so callers need no null checks; ID
                    // and MTIME are read directly.
                    list.Add(new Device
                    {
                        Id = r.GetInt64(0),
                        Uid = r.IsDBNull(1) ? "" : r.GetString(1),
                        Brand = r.IsDBNull(2) ? "" : r.GetString(2),
                        SDevice = r.IsDBNull(3) ? "" : r.GetString(3),
                        Model = r.IsDBNull(4) ? "" : r.GetString(4),
                        MTime = new DateTime(r.GetInt64(5)),
                        SyncDir = r.IsDBNull(6) ? "" : r.GetString(6)
                    });
                }
            }
            return list;
        }

        public void updateDeviceTimeStamp(long id, DateTime time)
        {
            // Storing Ticks lets the time round-trip exactly through readDevicesList.
            execNq("UPDATE DEVICES SET MTIME=@p0 WHERE ID=@p1", time.Ticks, id);
        }

        public void updateDeviceSyncDir(long id, string dir)
        {
            execNq("UPDATE DEVICES SET SYNCDIR=@p0 WHERE ID=@p1", dir, id);
        }

        public void deleteSyncLogItem(int type, string entryid, long deviceid)
        {
            execNq("DELETE FROM SYNCLOG WHERE TYPE=@p0 AND ENTRYID=@p1 AND DEVICEID=@p2", type, entryid, deviceid);
        }

        public void deleteFileLogItem(long deviceid, string path)
        {
            execNq("DELETE FROM FILELOG WHERE DEVICEID=@p0 AND PATH=@p1", deviceid, path);
        }

        public void deleteSyncLogItems(int type, long deviceid)
        {
            // Removes every row of one item type for the device, whereas deleteSyncLogItem removes
            // only a single entry.
            execNq("DELETE FROM SYNCLOG WHERE TYPE=@p0 AND DEVICEID=@p1", type, deviceid);
        }

        public void updateSyncLogItem(long ver, int type, long deviceid, string entryid)
        {
            // Changes VER on every row that matches type, device and entry id; if none matches,
            // nothing is added.
            execNq("UPDATE SYNCLOG SET VER=@p0 WHERE TYPE=@p1 AND DEVICEID=@p2 AND ENTRYID=@p3", ver, type, deviceid, entryid);
        }
    }
}
