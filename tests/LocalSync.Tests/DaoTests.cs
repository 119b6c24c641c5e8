/*
 * Tests the database layer against a temp file through a subclass that only passes the path to the
 * base constructor. Each test either opens a second Dao on the same file or reads raw rows back.
 * The checks therefore see what a fresh open of the file returns.
 */
using System;
using System.IO;
using System.Linq;
using BelraTix.Db;
using BelraTix.Model;
using Xunit;

namespace BelraTix.Tests
{
    public class DaoTests
    {
        private class FileDao : Dao
        {
            public FileDao(string path) : base(path) { }
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file and no shared
        /// rows.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "dao-" + Guid.NewGuid().ToString("N") + ".db");

        [Fact]
        public void dbUidAndDevicesPersistAcrossOpens()
        {
            Dao dao = new FileDao(path);
            string uid = dao.getDbUid();
            // A quote inside the uid must be stored intact; the params and explicit object[] forms
            // of execInsert give consecutive ids.
            long id = dao.execInsert("DEVICES", new[] { "UID", "BRAND", "DEVICE", "MODEL" }, "u'1", "b", "d", "m");
            long id2 = dao.execInsert("DEVICES", new[] { "UID", "BRAND", "DEVICE", "MODEL" }, new object[] { "u2", "b2", "d2", "m2" });
            Assert.Equal(id + 1, id2);
            DateTime t = new DateTime(2026, 3, 4, 5, 6, 7);
            dao.updateDeviceTimeStamp(id2, t);

            Dao again = new FileDao(path);
            Assert.False(string.IsNullOrEmpty(uid));
            Assert.Equal(uid, again.getDbUid());
            var devices = again.readDevicesList();
            Assert.Equal(new[] { "u'1", "u2" }, devices.Select(d => d.Uid));
            Assert.Equal(id, devices[0].Id);
            // A device never stamped reads back with zero ticks, while the stamped one returns its
            // exact time.
            Assert.Equal(0, devices[0].MTime.Ticks);
            Assert.Equal(t, devices[1].MTime);
            Assert.Equal("d2", devices[1].SDevice);
        }

        [Fact]
        public void syncLogRowsAreReadByPositionAndChangedByTypeDeviceAndEntry()
        {
            Dao dao = new FileDao(path);
            string[] cols = { "TYPE", "IID", "VER", "ENTRYID", "DEVICEID" };
            dao.execInsert("SYNCLOG", cols, 1, 11L, 100L, "E1", 7L);
            dao.execInsert("SYNCLOG", cols, 1, 12L, 200L, "E2", 7L);
            dao.execInsert("SYNCLOG", cols, 1, 13L, 300L, "E1", 8L);
            dao.execInsert("SYNCLOG", cols, 3, 14L, 400L, "E1", 7L);

            // Only the row with type 1, device 7 and entry E1 (IID 11) gets version 101; the
            // delete removes only type 1, device 7, entry E2 (IID 12).
            dao.updateSyncLogItem(101, 1, 7, "E1");
            dao.deleteSyncLogItem(1, "E2", 7);
            Assert.Equal(new[] { "11:101:E1:7", "13:300:E1:8", "14:400:E1:7" }, rows(dao));

            // Removes the type 1 rows of device 8, here only IID 13.
            dao.deleteSyncLogItems(1, 8);
            Assert.Equal(new[] { "11:101:E1:7", "14:400:E1:7" }, rows(dao));
        }

        private static string[] rows(Dao dao)
        {
            using (var conn = dao.getConn())
            using (var r = dao.getReader(conn, "SELECT * FROM SYNCLOG ORDER BY IID"))
            {
                var l = new System.Collections.Generic.List<string>();
                while (r.Read())
                {
                    // Positions 2 to 5 hold IID, VER, ENTRYID and DEVICEID, as the expected
                    // strings show.
                    l.Add(r.GetInt64(2) + ":" + r.GetInt64(3) + ":" + r.GetString(4) + ":" + r.GetInt64(5));
                }
                return l.ToArray();
            }
        }
    }
}
