/*
 * Tests the USB link by listening on the forwarded port as the phone would and ticking the main
 * window's ch_usb box, with adb's folder on PATH or not. The phone side reads length-framed
 * strings with receive, a three-byte little-endian length then UTF-8, and writes messages as
 * FileUtils.encodeString frames them. Data travels as a D:channel:length header followed by that
 * many raw bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BelraTix.Db;
using BelraTix.Futil;
using BelraTix.Net;
using BelraTix.Properties;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    /// <summary>
    /// The tests play the phone's end of the adb forward (port 7006). The stand-in adb lies in the
    /// "adb" folder beside the program; the test runner is not the program, so it is put on PATH,
    /// where AdbAdapter looks next.
    /// </summary>
    [Collection("App")]
    public class UsbTests
    {
        private static readonly string adbDir = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "adb");

        private readonly AppHost app;
        private readonly CheckBox box;

        public UsbTests(AppHost app)
        {
            this.app = app;
            // Controls.Find searches nested containers too, so the box is found wherever it sits
            // in the main window.
            box = Ui.control<CheckBox>(app.Main, "ch_usb");
        }

        private void tick(bool on, bool withAdb)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH holds adb's folder only while the box changes, and is restored even if that
            // throws.
            Environment.SetEnvironmentVariable("PATH", withAdb ? adbDir + Path.PathSeparator + path : path);
            try
            {
                app.ui(() => box.Checked = on);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        private static string receive(Stream s)
        {
            byte[] b = read(s, 3);
            return Encoding.UTF8.GetString(read(s, b[0] | b[1] << 8 | b[2] << 16));
        }

        private static byte[] read(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                if ((r = s.Read(b, got, n - got)) <= 0) throw new EndOfStreamException();
            }
            return b;
        }

        private static void send(Stream s, string m)
        {
            byte[] b = FileUtils.encodeString(m);
            s.Write(b, 0, b.Length);
        }

        [Fact]
        public void tickingUsbOpensTheControlChannelAndRelaysAnXmlChannel()
        {
            // Bound before the box is ticked, so the program's connection through the forward
            // finds a listener.
            TcpListener phone = new TcpListener(IPAddress.Loopback, 7006);
            phone.Start();
            try
            {
                tick(true, true);
                using (TcpClient c = phone.AcceptTcpClient())
                {
                    Stream s = c.GetStream();
                    c.ReceiveTimeout = 20000;
                    Assert.Equal("cntrlchan", receive(s));
                    Assert.Equal("0", receive(s));
                    // An empty command, like any without a colon, ends the round.
                    send(s, "");
                    Assert.Equal("0", receive(s));
                    send(s, "7:xml");
                    Assert.Equal("7", receive(s));
                    byte[] call = FileUtils.encodeString("<?xml version=\"1.0\"?><methodCall><methodName>belratix.ServerInfo</methodName><params></params></methodCall>");
                    // The header gives the byte count of the payload, and the call, already framed
                    // by encodeString, follows raw.
                    send(s, "D:7:" + call.Length);
                    s.Write(call, 0, call.Length);
                    // The answer comes back as D-frames of the same channel, holding one framed reply.
                    MemoryStream answer = new MemoryStream();
                    // Loops until the first three bytes give the reply's length and that many
                    // bytes after them have arrived. For example, a header 0x10, 0x02, 0x00 means
                    // 528, so 531 bytes in all. The Length test comes first because GetBuffer can
                    // hold unused bytes.
                    while (answer.Length < 3 || answer.Length < 3 + (answer.GetBuffer()[0] | answer.GetBuffer()[1] << 8 | answer.GetBuffer()[2] << 16))
                    {
                        string[] h = receive(s).Split(':');
                        Assert.Equal(new[] { "D", "7" }, new[] { h[0], h[1] });
                        answer.Write(read(s, int.Parse(h[2])), 0, int.Parse(h[2]));
                    }
                    Assert.Contains(Dao.Instance.getDbUid(), FileUtils.decodeString(answer.ToArray(), (int)answer.Length));
                    Assert.True(app.ui(() => box.Checked));

                    tick(false, true);
                    // The loop must end in EndOfStreamException, the sign of a closed channel; a
                    // read timeout would throw IOException and fail the assert.
                    Assert.Throws<EndOfStreamException>((Action)(() => { while (true) receive(s); }));
                }
                Assert.False(NetInit.isForwarderRunning());

                // With the link up, as NetInit.destroy stops it when the program ends.
                tick(true, true);
                using (TcpClient c = phone.AcceptTcpClient())
                {
                    Assert.Equal("cntrlchan", receive(c.GetStream()));
                    // stopproxy runs on a task so a hang fails the test after ten seconds instead
                    // of blocking it.
                    Assert.True(System.Threading.Tasks.Task.Run(() => NetInit.stopproxy(true)).Wait(10000));
                    AppHost.waitFor(() => !app.ui(() => box.Checked));
                }
            }
            finally
            {
                phone.Stop();
                // Leaves the box unticked for later tests even when an assert failed.
                tick(false, true);
            }
        }

        [Fact]
        public void aMissingAdbOrNoPhoneClearsTheBoxAndLogsTheUsbError()
        {
            using (Ui log = new Ui())
            {
                tick(true, false);
                log.logged(Resources.usberror + " (adb.exe)");
                AppHost.waitFor(() => !app.ui(() => box.Checked));

                // adb works, but nobody answers on the forwarded port.
                tick(true, true);
                log.logged(Resources.usbhint);
                AppHost.waitFor(() => !app.ui(() => box.Checked));
            }
        }
    }
}
