using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using CookComputing.XmlRpc;


using BelraTix.Model;
using BelraTix.Properties;
using BelraTix.Utils;

using log4net;

using NetInit = BelraTix.Net.NetInit;

namespace BelraTix.Net {
    /**
     * This is a handler for the message-receiving. Instantiate me and pass an instance of 
     * the CollectedTransactions class and I will add them correctly there, so that they can be retrieved
     * from a separate thread.
     * */
    class NormalServer
    {
		private static readonly ILog log = LogManager.GetLogger("NormalServer");
		
        private static Thread serverThread;
        private static List<NetworkStream> strlist;
        private static List<Thread> cllist;
        private static object listlck = new object ();

        private static TcpListener listener;        
        private static XmlRpcServerProtocol prot = new SyncMain ();
        

        private static object lck = new object ();
        private static int _port = 0;
		
        private static NetInit.NetInitChangedHandler NetEvent;

		
		/**
		 * Data access lock
		 * */
		 private static object datl = new object();

        /**
         * accesses the port
         * */
        public static int Port
        {
            get
            {
                lock (lck)
                {
                    return _port;
                }
            }
            set
            {
                lock (lck)
                {
                    _port = value;
                }
            }            
        }


        /**
         * initializes the server
         * */
        public static void initServer(NetInit.NetInitChangedHandler netEvent, int initialPort)
        {
			NormalServer.NetEvent = netEvent;
			NormalServer._port = initialPort;
            lock (listlck)
            {
                cllist = new List<Thread> ();
                strlist = new List<NetworkStream>();
            }
            
            serverThread = new Thread (new ThreadStart (serverFunc));

            serverThread.Start();
        }

        /**
         * destroys the server
         * */
        public static void destroy(bool join)
        {
			Logger.logMessage(Logger.Severity.MESSAGE, Resources.ssl_stopped);

			int lastPort = Port;
            Port = 0;

            if (serverThread != null)
            {                
                try
                {

                    AppKiller.setPhase ("Destroying normal server listener");

                    // Closing the socket first makes a blocked AcceptTcpClient fail, so the accept
                    // loop ends through its catch.
                    listener.Server.Close(); //close the server to reject future requests
                    
                    AppKiller.setPhase ("Stopping normal server listener");

                    //stop the listener and all open connections
                    listener.Stop(); //kill the listener to prevent usurping requests

                    listener = null;

                    AppKiller.setPhase ("Destroying normal server - aborting");

                    // Abort may not stop a thread blocked in native socket code, so a timed join
                    // follows.
                    serverThread.Abort();
                    
                    if (!serverThread.Join(2000))
					{
						//kick the busy TcpListener.AcceptTcpClient() with a request connection. Dummy!
						if (lastPort > 0) {
							try {
								TcpClient dummyClient = new TcpClient(AddressFamily.InterNetwork);
								// A dummy local connection wakes an accept that is still blocked;
								// lastPort keeps the port since Port was zeroed above.
								dummyClient.Connect(new IPEndPoint(IPAddress.Parse("127.0.0.1"), lastPort));
								dummyClient.Close();
							} catch (Exception e) {
								log.Debug("could not connect", e);
							}
						}

						AppKiller.setPhase ("Destroying normal server - joining");

						if (join) {
							serverThread.Join ();
						}
					}
                }
                catch (Exception e)
                {
                    log.Error ("could not clean stop normal server", e);
                }
                finally
                {
                    serverThread = null; //set to null in any case!
                }
            }

            // Streams are closed before client threads are aborted so their blocking reads fail
            // and they can exit. The threads are aborted outside the lock, which their finally
            // blocks take.
            List<Thread> threads;
            lock (listlck) {
                if (strlist != null) {
                    foreach (NetworkStream s in strlist) {
                        try {
                            s.Close ();
                        }
                        catch (Exception) {
                        }
                    }
                    strlist = null;
                }

                threads = cllist;
                cllist = null;
            }
            if (threads != null) {
                foreach (Thread t in threads) {
                    t.Abort ();
                }
            }
        }

        /**
		 * Main server function
		 * */
        public static void serverFunc() 
        {
			// try starting listener on initial port
			// if it's busy, increment port number
			// again, until an initial port is found
			// also take care to stop the looping after a given number of checks
			Boolean retry = true;
			int loopcount = 0;
			while (retry) {
				try {
					loopcount++;
					IPEndPoint point = new IPEndPoint (IPAddress.Any, NormalServer._port);
					listener = new TcpListener (point);
					listener.Start ();
					retry = false;
				} catch (Exception e) {
					// A busy port moves the search to the next number; after more than 1000
					// attempts the last error is rethrown.
					NormalServer._port++;
					if (loopcount > 1000) {
						throw e;
					}
				}
			}
			// Read back the bound port so Port always reflects the actual listener.
			NormalServer.Port = (listener.LocalEndpoint as IPEndPoint).Port;
			
			if (NetEvent != null) {
				NetEvent (NetUtils.GetAllUnicastAddresses (), Port);
				NetInit.Host = NetUtils.GetAllUnicastAddresses ()[0].ToString();
			}

			//initialize ssl server - new
			SslServer.initSslServer();
			//multicast DNS
			MulticastServer.Instance.init();

			TcpClient tcp = null;
            try
            {
                foreach (IPAddress add in NetUtils.GetAllUnicastAddresses())
                {
                    Logger.logMessage(Logger.Severity.MESSAGE, Resources.service_started + " - " + NetUtils.constructAddress (add, Port));
                }
            }
            catch (Exception) { }

            try {
                while (true) {
                    try {
                        tcp = listener.AcceptTcpClient ();
                        tcp.SendTimeout = NetUtils.SENDTIMEOUT;
                        tcp.ReceiveTimeout = NetUtils.RECVTIMEOUT;
                        tcp.LingerState = new LingerOption (true, NetUtils.LINGER);

                        Thread thr = new Thread (new ParameterizedThreadStart (clientFunc));

                        lock (listlck) {
                            // A null list means destroy has run; the loop stops without starting
                            // the thread and the finally closes the socket.
                            if (cllist == null) {
								return;
                            }
                        
                            thr.Start(tcp);
                            // Clearing tcp hands ownership to the client thread so the finally
                            // does not close it.
                            tcp = null;

                            cllist.Add (thr);
                        }
                    }
                    catch (Exception) {
                        break;
                    }
                    finally {
						if (tcp != null)
							tcp.Close();
                    }                    
                }
            }
            finally
            {
                TcpListener l = listener;
                if (l != null)
                {
                    l.Stop();
                }
                
				Port = 0;
            }            
        }

        private static void clientFunc(Object o) {
            TcpClient tcp = o as TcpClient;

            NetworkStream ns = null;
            Stream responseStream = null;
            StreamReader sr = null;
			MemoryStream mstr = null;
			
            try {
                ns = tcp.GetStream();

                lock (listlck) {
                    strlist.Add(ns);
                }

                // The long read timeout of 30 minutes keeps an idle phone connection open between
                // requests.
                ns.ReadTimeout = NetUtils.LONGRECVTIMEOUT;
                ns.WriteTimeout = NetUtils.SENDTIMEOUT;

                while (true)
                {
                    //try to read a header 
                    string s = NetUtils.receiveString(ns);
                    

                    //get memorystream and pass it for parsing!
                    Byte[] buffer = System.Text.Encoding.UTF8.GetBytes  (s);
                    mstr = new MemoryStream(buffer);

                    responseStream = prot.Invoke (mstr);
					mstr.Close();
					mstr = null;
					
                    sr = new StreamReader(responseStream, System.Text.Encoding.UTF8);
                    String result = sr.ReadToEnd();
                    responseStream.Close();
                    responseStream = null;
                    sr.Close();
                    sr = null;

                    NetUtils.sendString(ns, result);
                    result = null;
                }
            }
            catch (ConnectionClosedException)
            {
                //this is an intended closure for the conversation!
            }
            catch (Exception)
            {
                //no handling, this is for killing only
            }
            finally
            {
				if (mstr != null) {
					mstr.Close ();
				}
				
                if (sr != null)
                {
                    sr.Close();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                }

                if (ns != null)
                {
                    ns.Close();
                }
                
                if (tcp != null)
                {
                    tcp.Close ();
                }
               
                // A client thread removes itself from the lists when it ends; after destroy the
                // lists may already be null.
                lock (listlck) {
                    if (cllist != null) {
                        cllist.Remove (Thread.CurrentThread);
                    }

                    if (strlist != null && ns != null) {
                        strlist.Remove(ns);
                    }
                }
            }
        }
    }
}
