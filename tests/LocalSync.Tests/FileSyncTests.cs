/*
 * Exercises file sync the way a phone drives it. A Phone RPC client opens a sync request, sends
 * its file list and reads back a change list as path:action pairs. A raw TCP data connection,
 * optionally over TLS, then carries the transfers. Each command is sent as newline-joined fields
 * and answered with one string. A PUT is first answered with the bytes the PC already holds; after
 * the rest is sent, a second reply gives the result. Each test pairs a device with its own temp
 * sync folder holding Docs, checks contents and times on disk, then commits or aborts the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using BelraTix.Db;
using BelraTix.Futil;
using BelraTix.Model;
using BelraTix.Net;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class FileSyncTests
    {
        /// <summary>
        /// Two fixed UTC times, T1 earlier than T0, used to stamp items differently on each side.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        private static readonly DateTime T1 = new DateTime(2025, 6, 7, 8, 9, 10, DateTimeKind.Utc);

        private readonly AppHost app;
        /// <summary>
        /// A new folder per test instance; device() creates it with its Docs subfolder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "filesync-" + Guid.NewGuid().ToString("N"));

        public FileSyncTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// A paired phone whose sync folder (holding the synced folder Docs) is set as the device
        /// settings window sets it.
        /// </summary>
        private void device(string uid)
        {
            // The folder is set both in the stored device row and on the returned Device object.
            Device d = Pairing.pair(app, uid);
            Directory.CreateDirectory(Path.Combine(dir, "Docs"));
            Dao.Instance.updateDeviceSyncDir(d.Id, dir);
            d.SyncDir = dir;
        }

        private string pcFile(string path, string text, DateTime t)
        {
            string f = Path.Combine(dir, path);
            File.WriteAllText(f, text);
            // The write time is set after writing, so the file carries the chosen time rather than
            // the moment it was written.
            File.SetLastWriteTimeUtc(f, t);
            return f;
        }

        private static FileItem item(string path, string text, DateTime t, int directory = 0)
        {
            // Phone-side entry: ISO time, size taken from the text length (the texts are ASCII, so
            // characters equal bytes), directory 1 for a folder.
            return new FileItem { path = path, iswritable = 1, time = DateUtils.DateToIsoString(t), directory = directory, sizepc = text.Length };
        }

        private static readonly FileItem docs = item("Docs", "", T0, 1);

        /// <summary>
        /// Starts a file sync as the phone does; returns its change list as "path:action ...".
        /// </summary>
        private static string sync(Phone phone, string uid, FileItem[] items, out long rid, int ssl = 0)
        {
            // type 5 with conflwin 0 opens the request; a positive rid means it was accepted,
            // while a device without a sync folder gets a negative one.
            rid = Convert.ToInt64(phone.callStruct("belratix.InitiateSyncRequest", new { uid, type = 5, conflwin = 0 })["rid"]);
            Assert.True(rid > 0);
            phone.call("belratix.useSSL", rid, ssl);
            // One dir entry per item's first path segment, for example Docs for Docs/new.txt and
            // .. for ../out.txt.
            phone.call("belratix.SetDirEntries", rid, items.Select(f => new DirEntry { path = f.path.Split('/')[0] }).Distinct().ToArray());
            phone.call("belratix.InsertFileList", rid, items);
            phone.call("belratix.CalculateChangeList", rid);
            long r = rid;
            // The change list is computed in the background, so the status is polled until it
            // turns positive.
            AppHost.waitFor(() => (int)phone.call("belratix.GetRequestStatus", r) > 0);
            int n = (int)phone.call("belratix.GetChangeListSize", rid);
            // GetFileChangeList takes inclusive indices 0 to n - 1; with n of 0 the call is
            // skipped and the result is an empty string.
            object[] list = n == 0 ? new object[0] : (object[])phone.call("belratix.GetFileChangeList", rid, 0, n - 1);
            return string.Join(" ", list.Cast<Dictionary<string, object>>().Select(a => a["path"] + ":" + a["action"]));
        }

        private static string md5(byte[] b)
        {
            // Checksum as Base64 of the MD5 hash, the form PUT sends.
            return Convert.ToBase64String(MD5.Create().ComputeHash(b));
        }

        /// <summary>
        /// The phone's side of the data port.
        /// </summary>
        private class Data : IDisposable
        {
            private readonly TcpClient tcp;
            private readonly Stream s;

            public Data(Phone phone, long rid, bool ssl = false)
            {
                tcp = new TcpClient("127.0.0.1", (int)phone.call("belratix.GetPort", rid));
                s = tcp.GetStream();
                if (ssl)
                {
                    SslStream ss = new SslStream(s, false, (a, b, c, d) => true);
                    ss.AuthenticateAsClient("localsync", null, SslProtocols.Tls12, false);
                    s = ss;
                }
            }

            public string ask(params string[] fields)
            {
                // Fields joined by newlines and encoded by FileUtils.encodeString; the reply is
                // one string from NetUtils.receiveString.
                send(FileUtils.encodeString(string.Join("\n", fields)));
                return answer();
            }

            public string answer()
            {
                return NetUtils.receiveString(s);
            }

            public void send(byte[] b)
            {
                s.Write(b, 0, b.Length);
                s.Flush();
            }

            public byte[] read(int n)
            {
                byte[] b = new byte[n];
                NetUtils.fillBuf(b, s, n);
                return b;
            }

            public string put(string path, byte[] b, DateTime t, string sum = null)
            {
                // The first reply is how many bytes the PC already holds, 0 for a new file, and
                // only the rest is sent; the final reply is the result, 0 on success and -1 on a
                // checksum mismatch, as the tests show.
                string held = ask("PUT", path, b.Length.ToString(), DateUtils.DateToIsoString(t), sum ?? md5(b));
                send(b.Skip(int.Parse(held)).ToArray());
                return answer();
            }

            public void Dispose()
            {
                s.Dispose();
                tcp.Close();
            }
        }

        [Fact]
        public void newAndChangedFilesAndFoldersGoBothWaysUntilNothingIsLeft()
        {
            device("fs-job");
            byte[] nw = Encoding.UTF8.GetBytes("from the phone");
            pcFile("Docs/pc.txt", "from the pc", T0);
            pcFile("top.txt", "files at the top are not synced", T0);
            FileItem[] phoneItems = { docs, item("Docs/New", "", T1, 1), item("Docs/new.txt", "from the phone", T1) };
            using (Phone phone = new Phone())
            {
                long rid;
                // The phone's new folder and file share one action and are then sent with MKDIR
                // and PUT, while pc.txt is fetched with GET; top.txt lies outside a synced folder
                // and is not listed.
                Assert.Equal("Docs/New:4 Docs/new.txt:4 Docs/pc.txt:0", sync(phone, "fs-job", phoneItems, out rid));
                var errors = new List<string>();
                DateTime since = DateTime.Now;
                // lines of earlier tests can still be on their way; they don't count
                Logger.LogHandler onLog = (t, s, m, ssl) => { if (s == Logger.Severity.ERROR && t >= since) lock (errors) errors.Add(m); };
                Logger.LogEvent += onLog;
                try
                {
                    using (Data data = new Data(phone, rid))
                    {
                        Assert.Equal("0", data.ask("MKDIR", "Docs/New"));
                        Assert.Equal("0", data.put("Docs/new.txt", nw, T1));
                        // GET replies with the length, 11 for the 11 ASCII bytes of the text, then
                        // the bytes follow; DONE confirms they arrived.
                        Assert.Equal("11", data.ask("GET", "Docs/pc.txt"));
                        Assert.Equal("from the pc", Encoding.UTF8.GetString(data.read(11)));
                        Assert.Equal("0", data.ask("DONE", "Docs/pc.txt"));
                        // committed with the data connection still open: commit closes it
                        int port = (int)phone.call("belratix.GetPort", rid);
                        // Commit answers with rid 0 and closes the data port, so the next read on
                        // the still-open connection fails.
                        Assert.Equal(0L, Convert.ToInt64(phone.callStruct("belratix.CommitRequest", rid)["rid"]));
                        Assert.False(AppHost.portOpen(port));
                        Assert.ThrowsAny<Exception>(() => data.answer());
                    }
                    // that close is no error
                    try { AppHost.waitFor(() => { lock (errors) return errors.Count > 0; }, 2); } catch (TimeoutException) { }
                    Assert.Empty(errors);
                }
                finally
                {
                    Logger.LogEvent -= onLog;
                }
                Assert.True(Directory.Exists(Path.Combine(dir, "Docs", "New")));
                Assert.Equal(nw, File.ReadAllBytes(Path.Combine(dir, "Docs", "new.txt")));
                // The uploaded file keeps the phone's time, not the time it was written on the PC.
                Assert.Equal(T1, File.GetLastWriteTimeUtc(Path.Combine(dir, "Docs", "new.txt")));

                // Once the phone lists pc.txt too, nothing differs and the change list is empty;
                // rewriting both PC files at T1 then yields one entry for each, and that request
                // is aborted rather than carried out.
                phoneItems = phoneItems.Concat(new[] { item("Docs/pc.txt", "from the pc", T0) }).ToArray();
                Assert.Equal("", sync(phone, "fs-job", phoneItems, out rid));
                pcFile("Docs/pc.txt", "from the pc", T1);
                pcFile("Docs/new.txt", "changed on the pc", T1);
                Assert.Equal("Docs/new.txt:1 Docs/pc.txt:3", sync(phone, "fs-job", phoneItems, out rid));
                phone.call("belratix.AbortRequest", rid, true, "");
            }
        }

        [Fact]
        public void anUploadCutInTheMiddleResumesWhereItStopped()
        {
            device("fs-resume");
            // 300000 bytes from a fixed seed, so every run sends the same data.
            byte[] big = new byte[300000];
            new Random(1).NextBytes(big);
            using (Phone phone = new Phone())
            {
                long rid;
                Assert.Equal("Docs/big.bin:4", sync(phone, "fs-resume", new[] { docs, new FileItem { path = "Docs/big.bin", time = DateUtils.DateToIsoString(T0), sizepc = big.Length } }, out rid));
                using (Data data = new Data(phone, rid))
                {
                    // The PC holds nothing yet (reply 0); only the first 100000 bytes are sent
                    // before the connection is dropped.
                    Assert.Equal("0", data.ask("PUT", "Docs/big.bin", "300000", DateUtils.DateToIsoString(T0), md5(big)));
                    data.send(big.Take(100000).ToArray());
                }
                using (Data data = new Data(phone, rid))
                {
                    // refused while the cut transfer is still being read
                    string held = null;
                    // -1 is repeated while the cut transfer is still read; the wait ends when the
                    // PC reports the 100000 bytes it kept, and the remaining 200000 follow.
                    AppHost.waitFor(() => (held = data.ask("PUT", "Docs/big.bin", "300000", DateUtils.DateToIsoString(T0), md5(big))) != "-1");
                    Assert.Equal("100000", held);
                    data.send(big.Skip(100000).ToArray());
                    Assert.Equal("0", data.answer());
                }
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "Docs", "big.bin")));
                phone.call("belratix.CommitRequest", rid);
            }
        }

        [Fact]
        public void aWrongMd5OrAPathOutsideTheFolderLeavesThePcUntouchedAlsoOverTls()
        {
            device("fs-md5");
            string pc = pcFile("Docs/f.txt", "pc version", T0);
            byte[] ph = Encoding.UTF8.GetBytes("phone version");
            FileItem[] items = { docs, item("Docs/f.txt", "phone version", T1), item("../out.txt", "phone version", T1) };
            using (Phone phone = new Phone())
            {
                long rid;
                // ssl 1 asks for TLS on the data port, matching the Data opened with true; the
                // path climbing out of the folder is listed like any new item.
                Assert.Equal("../out.txt:4 Docs/f.txt:4", sync(phone, "fs-md5", items, out rid, 1));
                using (Data data = new Data(phone, rid, true))
                {
                    // The checksum of one zero byte does not match the content, so the PC answers
                    // -1 and keeps its own file.
                    Assert.Equal("-1", data.put("Docs/f.txt", ph, T1, md5(new byte[1])));
                    // A path leaving the sync folder makes the exchange fail instead of getting a
                    // reply.
                    Assert.ThrowsAny<Exception>(() => data.put("../out.txt", ph, T1));
                }
                Assert.Equal("pc version", File.ReadAllText(pc));
                // No other file appears in Docs and nothing is written beside the sync folder.
                Assert.Single(Directory.GetFiles(Path.Combine(dir, "Docs")));
                Assert.False(File.Exists(Path.Combine(dir, "..", "out.txt")));
                phone.call("belratix.CommitRequest", rid);
            }
        }

        [Fact]
        public void aFileDeletedOnEitherSideIsDeletedOnTheOther()
        {
            device("fs-del");
            string a = pcFile("Docs/a.txt", "a", T0);
            pcFile("Docs/b.txt", "b", T0);
            FileItem[] both = { docs, item("Docs/a.txt", "a", T0), item("Docs/b.txt", "b", T0) };
            using (Phone phone = new Phone())
            {
                long rid;
                // equal on both sides: only recorded
                Assert.Equal("", sync(phone, "fs-del", both, out rid));
                File.Delete(Path.Combine(dir, "Docs", "b.txt"));
                // b.txt is gone on the PC and a.txt is missing from the phone's list, so each gets
                // its own action; the phone then removes the PC's a.txt with DEL and confirms
                // b.txt with DONE.
                Assert.Equal("Docs/a.txt:5 Docs/b.txt:2", sync(phone, "fs-del", new[] { docs, both[2] }, out rid));
                using (Data data = new Data(phone, rid))
                {
                    Assert.Equal("0", data.ask("DEL", "Docs/a.txt"));
                    Assert.Equal("0", data.ask("DONE", "Docs/b.txt"));
                }
                Assert.False(File.Exists(a));
                phone.call("belratix.CommitRequest", rid);
                // With both files gone on both sides, the next sync lists nothing.
                Assert.Equal("", sync(phone, "fs-del", new[] { docs }, out rid));
                phone.call("belratix.CommitRequest", rid);
            }
        }

        [Fact]
        public void aDeviceWithoutSyncFolderIsRefused()
        {
            Pairing.pair(app, "fs-nodir");
            using (Phone phone = new Phone())
            {
                var r = phone.callStruct("belratix.InitiateSyncRequest", new { uid = "fs-nodir", type = 5, conflwin = 0 });
                // A paired device without a sync folder gets rid -4 and the nosyncdir resource
                // text instead of a request.
                Assert.Equal(-4L, Convert.ToInt64(r["rid"]));
                Assert.Equal(Properties.Resources.nosyncdir, r["text"]);
            }
        }
    }
}
