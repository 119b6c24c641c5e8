namespace BelraTix.Net {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.Security;
    using System.Threading;
    using System.Collections.Generic;
    using System.Runtime.Remoting.Channels.Http;
    using System.Runtime.Remoting.Channels;
    using System.Security.Cryptography.X509Certificates;

    using BelraTix.Futil;
    using BelraTix.Model;
    using BelraTix.Properties;
    using BelraTix.Outl;
    using BelraTix.Utils;

    using log4net;

    using ThoughtWorks.QRCode.Codec;

    class NetInit {
        private static readonly ILog log = LogManager.GetLogger ("NetInit");

        /// <summary>
        /// initNet hands the current NetEvent delegate to NormalServer.initServer, and the UseUsb
        /// setter raises UsbEvent with the flag value it has just stored.
        /// </summary>
        public delegate void NetInitChangedHandler (System.Net.IPAddress[] addresses, int port);
        public static event NetInitChangedHandler NetEvent;
        public delegate void UsbChangedHandler (bool useUsb);
        public static event UsbChangedHandler UsbEvent;

        /// <summary>
        /// Port is NormalServer's port, and the proxy connects forwarders with the "xml" target to
        /// it.
        /// </summary>
        public static int Port { get { return NormalServer.Port; } }
        private static String _host = null;
        private static Object hlock = new Object ();
        public static String Host {
            get {
                lock (hlock) {
                    return _host;
                }
            }
            set {
                lock (hlock) {
                    _host = value;
                }
            }
        }

        /// <summary>
        /// _useUsb is read and written only under usblock, and the setter also runs forward and
        /// starts the proxy while holding that lock.
        /// </summary>
        private static Boolean _useUsb = false;
        private static Object usblock = new Object ();
        public static Boolean UseUsb {
            get {
                lock (usblock) {
                    return _useUsb;
                }

            }
            set {
                lock (usblock) {
                    _useUsb = value;
                    // forward can set UseUsb to false on failure. C# locks are re-entrant on the
                    // same thread, so that nested set runs inside this block, clears the flag,
                    // raises UsbEvent(false) and stops the proxy.
                    if (_useUsb) {
                        forward (Port);

                        // Re-reading the flag here skips the proxy when forward has turned USB
                        // off. The event below then reports false as well, so listeners get false
                        // twice in that case.
                        if (UseUsb) {
                            startproxy ();
                        }
                        if (UsbEvent != null) {
                            UsbEvent (_useUsb);
                        }
                    } else {
                        if (UsbEvent != null) {
                            UsbEvent (_useUsb);
                        }
                        // When USB is turned off the event is raised first, and the proxy is
                        // stopped afterwards without waiting for its thread to end.
                        stopproxy (false);
                    }
                }

            }
        }

        /// <summary>
        /// forwarderlock guards forwarderThread and the closing of tcpcl. A non-null
        /// forwarderThread is what isForwarderRunning reports as running.
        /// </summary>
        private static Object forwarderlock = new Object ();
        private static Thread forwarderThread = null;
        /// <summary>
        /// forwarders maps each request id from the control channel to its DataForwarder and is
        /// touched only under listlock.
        /// </summary>
        private static Dictionary<long, DataForwarder> forwarders = new Dictionary<long, DataForwarder> ();
        private static Object listlock = new Object ();
        /// <summary>
        /// androidstream is the control socket's stream and is set and cleared under outlock.
        /// sendData writes to it under the same lock, so a header and its payload from one caller
        /// never interleave with another caller's.
        /// </summary>
        private static NetworkStream androidstream = null;
        private static Object outlock = new Object ();

        /// <summary>
        /// Each call starts a new thread running startproxyimpl and replaces the stored thread
        /// reference.
        /// </summary>
        public static void startproxy ()
        {
            lock (forwarderlock) {
                forwarderThread = new Thread (new ThreadStart (startproxyimpl));
                forwarderThread.Start ();
            }
        }

        /// <summary>
        /// Closing the control socket first unblocks the proxy thread's pending read, then the
        /// thread is aborted. Passing join as true waits for the thread to end, which is what
        /// shutdown needs; the wait is outside forwarderlock, since the thread's finally stops the
        /// proxy too.
        /// </summary>
        public static void stopproxy (bool join)
        {
            Thread th;
            lock (forwarderlock) {
                if (tcpcl != null) {
                    try {
                        tcpcl.Close ();
                    } catch (Exception e) {
                    }
                }

                th = forwarderThread;
                forwarderThread = null;
            }
            if (th != null) {
                th.Abort ();
                if (join) {
                    th.Join ();
                }
            }
        }

        public static Boolean isForwarderRunning ()
        {
            lock (forwarderlock) {
                return forwarderThread != null;
            }
        }

        /// <summary>
        /// Stops and drops the forwarder if one exists, then tells the other side with
        /// "C:&lt;id&gt;:0", for example "C:12:0". The message is sent even for an unknown id, and
        /// it is sent while listlock is held.
        /// </summary>
        public static void removeForwarder (long rid)
        {
            lock (listlock) {
                if (forwarders.ContainsKey (rid)) {
                    forwarders [rid].stopthread ();
                }
                forwarders.Remove (rid);
                sendData ("C:" + rid + ":0", 0, null);
            }
        }

        /// <summary>
        /// Returns null for an unknown id, and the proxy thread then discards that payload.
        /// </summary>
        public static DataForwarder getForwarder (long rid)
        {
            lock (listlock) {
                if (forwarders.ContainsKey (rid)) {
                    return forwarders [rid];
                } else {
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike removeForwarder, this sends no close message for each forwarder; the proxy
        /// cleanup and destroy call it.
        /// </summary>
        public static void stopForwarders ()
        {
            lock (listlock) {
                foreach (DataForwarder df in forwarders.Values) {
                    df.stopthread ();
                }
                forwarders.Clear ();
            }

        }

        /// <summary>
        /// Bundles the three values that createForwarder needs, because ParameterizedThreadStart
        /// passes a single object.
        /// </summary>
        private class IdPort {
            public long id;
            public int dport;
            public bool shortTimeout;

            public IdPort (long id, int dport, bool shortTimeout)
            {
                this.id = id;
                this.dport = dport;
                this.shortTimeout = shortTimeout;
            }
        }

        /// <summary>
        /// Runs on its own thread for each request, so a slow connect does not block the control
        /// channel reader, and it returns at once if the proxy is no longer running. An "xml"
        /// target gets the 20 second first-data read timeout, a numeric port gets the 30 minute
        /// one, and linger is NetUtils.LINGER seconds.
        /// </summary>
        public static void createForwarder (object pport)
        {
            IdPort idp = (IdPort)pport;
            TcpClient tcpc = null;
            if (!isForwarderRunning ()) {
                return;
            }
            try {
                tcpc = new TcpClient (AddressFamily.InterNetwork);
                tcpc.Connect (new IPEndPoint (IPAddress.Parse ("127.0.0.1"), idp.dport));
                if (idp.shortTimeout) {
                    NetUtils.setUsbTimeOut (tcpc.GetStream ());
                } else {
                    NetUtils.setLongTimeOut (tcpc.GetStream ());
                }
                tcpc.LingerState = new LingerOption (true, NetUtils.LINGER);
                DataForwarder df;
                lock (listlock) {
                    df = new DataForwarder (idp.id, tcpc);
                    // A repeated id makes Dictionary.Add throw before the new forwarder's thread
                    // starts. The catch then closes the new connection, and the existing forwarder
                    // stays.
                    forwarders.Add (idp.id, df);
                    df.startthread ();
                }
            } catch (Exception e) {
                // Any failure, including a refused connect, is dropped without a reply on the
                // control channel.
                if (tcpc != null) {
                    tcpc.Close ();
                }
            }
        }

        /// <summary>
        /// Writes an optional string through sendString and then len raw bytes from buffer. With no
        /// control stream the call returns silently, and with len 0 or a null buffer only the
        /// string is sent.
        /// </summary>
        public static void sendData (string s, int len, byte[] buffer)
        {
            lock (outlock) {
                if (androidstream == null) {
                    return;
                }
                if (s != null) {
                    NetUtils.sendString (androidstream, s);
                }
                if (len > 0 && buffer != null) {
                    androidstream.Write (buffer, 0, len);
                }
            }
        }

        /// <summary>
        /// tcpcl is the control connection, shared with stopproxy so that another thread can close
        /// it.
        /// </summary>
        static TcpClient tcpcl = null;

        public static void startproxyimpl ()
        {
            // One reused buffer holds each "D" payload, which limits a payload to BIGBUFSIZE
            // (32768) bytes.
            byte[] buffer = new byte[NetUtils.BIGBUFSIZE];
            // commandReceived turns true once the first message is read. A failure before that
            // also logs the usbhint resource.
            bool commandReceived = false;
            // here we connect to android logic socket
            try {
                tcpcl = new TcpClient (AddressFamily.InterNetwork);
                // Port 7006 is the local end of the mapping that forward sets up.
                tcpcl.Connect (new IPEndPoint (IPAddress.Parse ("127.0.0.1"), 7006));
                NetworkStream ns = tcpcl.GetStream ();
                // Reads time out after 10 seconds and writes after 15, so a silent peer ends the
                // proxy through the general catch.
                NetUtils.setShortTimeOutRW (ns);
                lock (outlock) {
                    androidstream = tcpcl.GetStream ();
                }
                // The first message sent on the control stream is "cntrlchan".
                NetUtils.sendString (ns, "cntrlchan");
                while (true) {
                    // Each outer pass sends "0". The inner loop keeps reading while messages
                    // contain a colon, so any message without one ends it and triggers the next
                    // "0".
                    sendData ("0", 0, null);
                    String command = "";
                    do {
                        command = NetUtils.receiveString (ns);
                        commandReceived = true;
                        lock (listlock) {
                        }
                        if (command.Contains (":")) {
                            String[] parts = command.Split (':');
                            // A header of the form "D:<id>:<len>" is followed by len raw bytes;
                            // for example "D:5:1200" reads 1200 bytes for forwarder 5.
                            if (parts.Length > 2 && parts [0] == "D") { // protocol message for a forwarder port
                                long rid = 0;
                                int len = 0;
                                try {
                                    rid = Convert.ToInt64 (parts [1]);
                                    len = Convert.ToInt32 (parts [2]);
                                } catch (Exception e) {
                                }
                                // If the header numbers do not parse, rid and len stay 0 and
                                // nothing is read. A length below 0 or above the buffer size ends
                                // the proxy through the general catch.
                                if (len < 0 || len > buffer.Length) {
                                    throw new ProtocolViolationException ("invalid data length " + len);
                                }
                                // The payload is read even when no forwarder matches, which keeps
                                // the next header aligned on the stream.
                                NetUtils.fillBuf (buffer, ns, len);

                                DataForwarder forwarder = getForwarder (rid);
                                if (forwarder != null) {
                                    forwarder.send (len, buffer);
                                }
                            } else if (parts.Length > 1) {
                                long id = -1;
                                try {
                                    id = Convert.ToInt64 (parts [0]);
                                } catch (Exception e) {

                                }
                                if (id > -1) {
                                    String target = parts [1];
                                    bool shortTimeout = false;
                                    int dport = -1;
                                    if ("xml" == target) {
                                        dport = Port;
                                        shortTimeout = true;
                                    } else if (target == "STOP") {
                                        removeForwarder (id);
                                    } else if (!int.TryParse (target, out dport)) {
                                        // int.TryParse writes 0 when it fails, so dport is set
                                        // back to -1; without that the code would connect to port
                                        // 0.
                                        dport = -1;
                                    }
                                    if (dport != -1) {
                                        Thread t = new Thread (new ParameterizedThreadStart (createForwarder));
                                        t.Start (new IdPort (id, dport, shortTimeout));

                                    }
                                }
                            }
                        }
                    } while (command.Contains (":"));
                    // end of messaging protocol over android USB communication socket
                }
                // end of the loop
            } catch (ThreadAbortException th) {
                // silently ignore thread abort, desktop app is closed
            } catch (ConnectionClosedException cce) {
                // fillBuf raises ConnectionClosedException when the peer closes the stream, and
                // this case is logged only as a warning.
                Logger.logMessage (Logger.Severity.WARNING, "USB: " + cce.Message);
                log.Warn (cce);
            } catch (Exception e) {
                Logger.logMessage (Logger.Severity.ERROR, Resources.usberror + ": " + e.Message);
                if (!commandReceived) {
                    Logger.logMessage (Logger.Severity.ERROR, Resources.usbhint);
                }
                log.Error (e);
            } finally {
                // Cleanup closes the control connection and clears androidstream under outlock, so
                // later sendData calls return at once. It then stops all forwarders before USB is
                // switched off.
                if (tcpcl != null) {
                    try {
                        tcpcl.Close ();
                        tcpcl = null;
                    } catch (Exception e) {
                    }
                }
                lock (outlock) {
                    if (androidstream != null) {
                        try {
                            androidstream.Close ();
                            androidstream = null;
                        } catch (Exception e) {
                        }
                    }
                }
                stopForwarders ();
                // signal that the USB communication is unhealthy
                UseUsb = false;
            }
        }

        public static void forward (int port)
        {
            // A state of -1 from the version command turns USB off and skips the remaining
            // commands.
            int state = new AdbAdapter (true, "version").start ();

            if (state == -1) {
                UseUsb = false;
                return;
            }

            // The next call overwrites the state from the devices command, so only the forward
            // command's state decides the outcome.
            state = new AdbAdapter (false, "devices").start ();

            // A state of 0 logs usbconnected, and -1 turns USB off without a message. Any other
            // value is appended to the usberror text and also turns USB off. Setting UseUsb here
            // re-enters the setter that called forward.
            state = new AdbAdapter (true, string.Format ("-d forward tcp:{0} tcp:{1}", 7006, 6998)).start ();
            if (state == 0) {
                Logger.logMessage (Logger.Severity.MESSAGE, Resources.usbconnected);
            } else {
                if (state != -1) {
                    Logger.logMessage (Logger.Severity.ERROR, Resources.usberror + ": " + state);
                }
                UseUsb = false;
            }
        }

        public static void initNet ()
        {
            // The delegate now held in NetEvent is passed as a value, so handlers added after this
            // call do not reach NormalServer through this argument.
            NormalServer.initServer (NetEvent, 8889);
        }
        /// <summary>
        /// The shutdown order is: unregister the channel, stop the proxy and wait for its thread,
        /// stop listening and stop the forwarders, then stop the multicast, normal and SSL servers.
        /// Each step first records its name through AppKiller.setPhase. Errors while stopping
        /// listening or the forwarders are swallowed, so the servers are still stopped.
        /// </summary>
        internal static void destroy ()
        {
            if (channel != null) {
                AppKiller.setPhase ("Unregister channel");
                try {
                    ChannelServices.UnregisterChannel (channel);
                } catch (Exception e) {
                    log.Error ("could not unregister channel", e);
                }
            }
            AppKiller.setPhase ("Stopping proxy");
            stopproxy (true);
            try {
                if (channel != null) {
                    channel.StopListening (null);
                }
                AppKiller.setPhase ("Stopping forwarders");
                stopForwarders ();
            } catch (Exception e) {
            }
            AppKiller.setPhase ("Stopping muticast server");
            MulticastServer.Instance.destroy ();
            AppKiller.setPhase ("Stopping normal server");
            NormalServer.destroy (true);
            AppKiller.setPhase ("Stopping SSL server");
            SslServer.destroy (true);
        }
        static HttpChannel channel = null;
        static NormalServer normalServer = null;
        static DateTime lastt = DateTime.Now;
    }
}
