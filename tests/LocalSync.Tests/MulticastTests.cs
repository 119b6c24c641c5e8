/*
 * Tests discovery over UDP multicast. A client joins the announcement group and reads datagrams
 * until none arrives for two seconds or 70 s pass. It then sends a discovery request to the
 * request group and port. The reply is split at ';' and must hold the database uid, the machine
 * name, the port and at least one more field.
 */
using System;
using System.Net;
using System.Net.Sockets;
using BelraTix.Db;
using BelraTix.Futil;
using BelraTix.Net;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class MulticastTests
    {
        /// <summary>
        /// Taking the AppHost fixture means the program is already running and announcing before
        /// the test body starts.
        /// </summary>
        public MulticastTests(AppHost app)
        {
        }

        private static string[] receive(UdpClient u)
        {
            IPEndPoint from = null;
            byte[] b = u.Receive(ref from);
            return FileUtils.decodeString(b, b.Length).Split(';');
        }

        [Fact]
        public void aDiscoveryRequestGetsTheAnnouncementWithUidAndPort()
        {
            using (UdpClient u = new UdpClient())
            using (UdpClient req = new UdpClient())
            {
                // ReuseAddress lets this client bind the announcement port while other sockets on
                // the machine also hold it.
                u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                u.Client.Bind(new IPEndPoint(IPAddress.Any, 17660));
                u.JoinMulticastGroup(IPAddress.Parse("232.77.77.78"));
                // With this timeout, Receive throws SocketException after 2 s of silence. That
                // exception ends the drain loop below.
                u.Client.ReceiveTimeout = 2000;
                // The start announcement repeats for about 50 s; a request is answered once it is over.
                DateTime end = DateTime.Now.AddSeconds(70);
                try
                {
                    while (DateTime.Now < end) receive(u);
                }
                catch (SocketException)
                {
                }
                byte[] b = FileUtils.encodeString("LOCALSYNMUCASTREQUEST");
                req.Send(b, b.Length, new IPEndPoint(IPAddress.Parse("232.77.77.77"), 17659));
                // The first datagram after the drain is taken as the answer to this request.
                string[] a = receive(u);
                Assert.Equal(Dao.Instance.getDbUid(), a[0]);
                Assert.Equal(Environment.MachineName, a[1]);
                Assert.Equal(NetInit.Port.ToString(), a[2]);
                Assert.True(a.Length > 3);
            }
        }
    }
}
