using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using log4net;

namespace BelraTix.Net
{
	class MulticastServer
	{

		private static readonly ILog log = LogManager.GetLogger("MultiCast");

		private static MulticastServer instance;


		public static MulticastServer Instance
		{
			get
			{
				if (instance == null) instance = new MulticastServer();
				return instance;
			}
		}


		Thread srv;
		Thread cli;

		Socket srvsocket;
		Socket clisocket;

		// synchronization

		private object wakeLock = new object();
		/// <summary>
		/// Auto-reset, so requests that arrive while the client is busy collapse into a single
		/// pending wake-up.
		/// </summary>
		private AutoResetEvent wakeEvent = new AutoResetEvent(false);

		protected MulticastServer()
		{

		}

		public void init()
		{
			srv = new Thread(new ThreadStart(server));
			srv.Start();

			cli = new Thread(new ThreadStart(client));
			cli.Start();
		}

		public void destroy()
		{
			try
			{
				if (srv != null)
				{
					srv.Abort();
					srv = null;
				}

				// Read into a local first, because each thread's finally block may set the field
				// to null at the same time.
				Socket s = srvsocket;
				if (s != null) s.Close();

				if (cli != null)
				{
					cli.Abort();
					cli = null;
				}

				s = clisocket;
				if (s != null) s.Close();
			}
			catch (Exception e)
			{
				log.Error("could not stop multicast", e);
			}
		}


		public void server()
		{
			byte[] buffer = new byte[1024];
			log.Debug("starting server");
			try
			{

				srvsocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 17659);
				srvsocket.Bind(ipep);

				// join the multicast group on all interfaces
				IPAddress multicastaddress = IPAddress.Parse("232.77.77.77");
				srvsocket.SetSocketOption(
					SocketOptionLevel.IP,
					SocketOptionName.AddMembership, new MulticastOption(multicastaddress, IPAddress.Any));

				while (true)
				{
					// read forever
					int count = srvsocket.Receive(buffer);

					// Only the first count bytes are decoded; the whole datagram must equal the
					// request string.
					string cmd = BelraTix.Futil.FileUtils.decodeString(buffer, count);

					if (cmd == "LOCALSYNMUCASTREQUEST")
					{
						wakeClient();
					}
				} // while
			}
			catch (ThreadAbortException)
			{
				// regular ending
			}
			catch (Exception e)
			{
				log.Error("could not proceed with server", e);
			}
			finally
			{
				if (srvsocket != null)
				{
					srvsocket.Close();
					srvsocket = null;
				}
			}
		}

		public void wakeClient()
		{
			lock (wakeLock)
			{
				wakeEvent.Set();
			}
		}


		public void client()
		{
			log.Debug("starting client");
			try
			{

				// inform who I am
				clisocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPAddress multicastaddress = IPAddress.Parse("232.77.77.78");
				// A TTL of 1 keeps announcements on the local subnet.
				clisocket.SetSocketOption(SocketOptionLevel.IP,
										  SocketOptionName.MulticastTimeToLive, 1);
				IPEndPoint ipep = new IPEndPoint(multicastaddress, 17660);

				// Connecting a UDP socket fixes the destination, so Send needs no endpoint.
				clisocket.Connect(ipep);

				while (true)
				{
					wakeEvent.WaitOne();
					StringBuilder msg = new StringBuilder();

					msg.Append(BelraTix.Db.Dao.Instance.getDbUid());
					msg.Append(";");
					// ';' separates fields in the message, so it is replaced in the name.
					msg.Append(Environment.MachineName.Replace(';', ' '));
					msg.Append(";");
					msg.Append(NetInit.Port);
					foreach (IPAddress ip in NetUtils.GetAllUnicastAddresses())
					{
						msg.Append(";");
						msg.Append(ip.ToString());
					}

					string message = msg.ToString();

					// Each wake-up sends 100 copies, 500 ms apart: about 50 seconds of
					// announcements.
					for (int j = 0; j < 100; j++)
					{
						clisocket.Send(BelraTix.Futil.FileUtils.encodeString(message));
						Thread.Sleep(500);
					}

				} // while

			}
			catch (ThreadAbortException)
			{
				// regular ending
			}
			catch (Exception e)
			{
				log.Error("error multicast client", e);
			}
			finally
			{
				if (clisocket != null)
				{
					clisocket.Close();
					clisocket = null;
				}
			}
		}



	}

}
