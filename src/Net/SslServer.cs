/*
 * Runs a TLS listener on a port the operating system picks and answers XML-RPC requests through
 * one shared SyncMain protocol object, with one thread per connected client. initSslServer loads a
 * certificate, recreates the client lists and starts serverFunc on its own thread. serverFunc
 * publishes the bound port through Port and hands each accepted socket to clientFunc. destroy
 * zeroes Port, closes the listener, aborts the server thread, then closes every tracked stream and
 * aborts every client thread. cllist and strlist are shared under listlck, and a null cllist tells
 * the accept loop that shutdown has begun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Diagnostics;
using BelraTix.Utils;
using System.Security.Authentication;
using log4net;
using CookComputing.XmlRpc;

namespace BelraTix.Net {
	
	class SslServer {
		
		private static ILog log = LogManager.GetLogger("SslServer");
		
		private static Thread serverThread = null;
		
		/// <summary>
		/// strlist holds each live client's SslStream so destroy can close it, and cllist holds the
		/// client threads; both are null whenever the server is not running.
		/// </summary>
		private static List<SslStream> strlist = null;
		private static List<Thread> cllist = null;
		private static object listlck = new object();
		
		
		/// <summary>
		/// One instance serves every client thread, so its Invoke can run on several threads at
		/// once.
		/// </summary>
		private static XmlRpcServerProtocol prot = new SyncMain();
		
		private static TcpListener listener = null;
		
		private static X509Certificate2 cert;
		
		/// <summary>
		/// lck guards Port, IsUsingCustomCert and Cert, which init, destroy, the server thread and
		/// the client threads all read or write.
		/// </summary>
		private static object lck = new object();
		private static int _port = 0;
		
		/// <summary>
		/// Holds 0 while no listener is bound: serverFunc sets the bound port after Start and
		/// resets it on exit, and destroy zeroes it too.
		/// </summary>
		public static int Port {
			get{
				lock(lck) {
					return _port;
				}
			}
			set{
				lock(lck) {
					_port = value;
				}
			}
		}
		
		/// <summary>
		/// Only picks which start message serverFunc logs.
		/// </summary>
		private static bool _isusingcustomcert = false;
		
		public static bool IsUsingCustomCert {
			get{
				lock(lck) {
					return _isusingcustomcert;
				}
			}
			set{
				lock(lck) {
					_isusingcustomcert = value;
				}
			}
		}
		public static X509Certificate2 Cert {
			get{
				lock(lck) {
					return cert;
				}
			}
			set{
				lock(lck) {
					cert = value;
				}
			}
		}
		
		public static void initSslServer() {
			// The embedded PFX must fit in these 10000 bytes, since a single Read fills the buffer
			// and only the count it returns is copied into fbuffer.
			byte[] buffer = new byte[10000];
			Stream str = null;
			try {
				// The custom file is used only when its path setting is non-empty and the file
				// exists; otherwise the embedded certificate is loaded.
				if (AppSettings.Instance.getString("custcertpath", "")!="" && File.Exists(AppSettings.Instance.getString("custcertpath", ""))) {
					Cert = new X509Certificate2(AppSettings.Instance.getString("custcertpath", ""),AppSettings.Instance.getString("certpwd", ""));
					
					Model.Logger.logMessage(Model.Logger.Severity.MESSAGE, string.Format(Properties.Resources.loaded_custom_cert,AppSettings.Instance.getString("custcertpath", "")));
					
					IsUsingCustomCert = true;
				} else {
					str = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelraTix.Resources.LocalSync.pfx");
					int realcount = str.Read(buffer, 0, 10000);
					byte[] fbuffer = new byte[realcount];
					Array.Copy(buffer, fbuffer, realcount);
					string password = Encoding.ASCII.GetString(Convert.FromBase64String(Properties.Resources.CERT_PWD));
					Cert = new X509Certificate2(fbuffer,password);
	
					IsUsingCustomCert = false;
				}
			} catch (Exception ex) {
				// Any load failure returns before the lists are created and the thread is started,
				// so no listener runs.
				log.Error("Could not create ssl server",ex);
				Model.Logger.logMessage(Model.Logger.Severity.ERROR, string.Format(Properties.Resources.cannot_start_ssl, ex.Message));
				return;
			}finally {
				if (str != null) {
					str.Close();
				}
			}
			// The lists are recreated before serverFunc starts, because a null cllist would make
			// the accept loop stop at its first client.
			lock(listlck) {
				cllist = new List<Thread>();
				strlist = new List<SslStream>();
			}
			serverThread = new Thread(new ThreadStart(serverFunc));
			serverThread.Start();
		}
		
		public static void destroy(bool join) {
			Model.Logger.logMessage(Model.Logger.Severity.MESSAGE, Properties.Resources.ssl_stopped);
			// Kept for the loopback wake-up connect below, since Port is zeroed first.
			int lastPort = Port;
			Port = 0;
			if(serverThread!=null) {
				try {
					AppKiller.setPhase("Destroying SSL server listener");
					listener.Server.Close();
					AppKiller.setPhase("Stopping SSL server listener");
					listener.Stop();
					listener = null;
					AppKiller.setPhase("Destroying SSL server - aborting");
					serverThread.Abort();
					// If the server thread has not ended within 2 seconds, a loopback connect to
					// the old port can release a blocked AcceptTcpClient; the unbounded wait then
					// happens only when join is true.
					if(!serverThread.Join(2000)) {
						if (lastPort > 0) {
							try {
								TcpClient cl = new TcpClient(AddressFamily.InterNetwork);
								cl.Connect(new IPEndPoint(IPAddress.Parse("127.0.0.1"), lastPort));
								cl.Close();
							} catch (Exception ex) {
								log.Debug("could not connect",ex);
								//ignore
							}
						}
						AppKiller.setPhase("Destroying SSL server - joining");
						if (join) {
							serverThread.Join();
						}
					}
				} catch (Exception ex) {
					log.Error("could not clean stop ssl server",ex);
					//ignore
				}finally {
					serverThread = null;
				}
			}
			List<Thread> threads;
			lock(listlck) {
				if (strlist!=null) {
					foreach (SslStream sstr in strlist) {
						try {
							sstr.Close();
						} catch (Exception) {
						}
					}
					strlist = null;
				}
				// The thread list is taken out under the lock but aborted outside it, which the
				// client threads' finally blocks take.
				threads = cllist;
				cllist = null;
			}
			// Aborted outside the lock, which the client threads' finally blocks take.
			if (threads!=null) {
				foreach (Thread clt in threads) {
					clt.Abort();
				}
			}
		}
		
		public static void serverFunc() {
			// Port 0 lets the operating system choose a free port, and IPAddress.Any listens on
			// every interface.
			listener = new TcpListener(new IPEndPoint(IPAddress.Any,0));
			listener.Start();
			Port = (listener.LocalEndpoint as IPEndPoint).Port;
			TcpClient client = null;
			if(IsUsingCustomCert) {
				Model.Logger.logMessage(Model.Logger.Severity.MESSAGE, Properties.Resources.ssl_started_custom);
			} else {
				Model.Logger.logMessage(Model.Logger.Severity.MESSAGE, Properties.Resources.ssl_started_builtin);
			}
			try {
				while(true) {
					try {
						client = listener.AcceptTcpClient();
						client.SendTimeout = NetUtils.SENDTIMEOUT;
						client.ReceiveTimeout = NetUtils.RECVTIMEOUT;
						client.LingerState = new LingerOption(true,NetUtils.LINGER);
						Thread th = new Thread(new ParameterizedThreadStart(clientFunc));
						// If destroy has already nulled cllist, the loop breaks and the finally
						// closes the just-accepted socket; once the thread starts, client is set
						// to null so the finally leaves that socket to the thread.
						lock(listlck) {
							if (cllist==null) {
								break;
							}
							th.Start(client);
							client = null;
							cllist.Add(th);
						}
					}catch(Exception) {
						break;
					} finally {
						if (client != null) {
							client.Close();
						}
					}
				}
			} finally {
				// listener may already be null here because destroy clears it.
				if (listener != null) {
					listener.Stop();
				}
				Port = 0;
			}
		}
		
		/// <summary>
		/// The last logged cipher and strength, shared by all client threads under cipherLock, so
		/// the details are logged only when a connection negotiates something different from the
		/// previous one: two AES 256 connections in a row give one log line.
		/// </summary>
		private static int cipherStrength=0;
		private static CipherAlgorithmType cipherType;
		private static object cipherLock = new object();
		
		/// <summary>
		/// Each thread has its own copy, set from the stream's IsEncrypted after the handshake.
		/// </summary>
		[ThreadStatic]
		public static bool isSsl = false;
		
		public static void showNegotiatedParameters(SslStream sstr) {
			isSsl = sstr.IsEncrypted;
			bool changed = false;
			lock (cipherLock) {
				if (sstr.CipherAlgorithm != cipherType || sstr.CipherStrength != cipherStrength) {
					cipherStrength = sstr.CipherStrength;
					cipherType = sstr.CipherAlgorithm;
					changed = true;
				}
			}
			if (changed) {
				try {
					Model.Logger.logMessage(Model.Logger.Severity.MESSAGE, string.Format(Properties.Resources.ssl_info,
					                                                               sstr.CipherAlgorithm,sstr.CipherStrength,sstr.SslProtocol,
					                                                               sstr.KeyExchangeAlgorithm,sstr.KeyExchangeStrength,
					                                                               sstr.HashAlgorithm,sstr.HashStrength));
				} catch (ArgumentOutOfRangeException ex) {
					// Mono has no HashStrength for some hashes; the connection goes on without the line.
					log.Debug("no ssl info", ex);
				}
			}
		}
		
		/// <summary>
		/// Passed to every SslStream; it returns true whatever certificate and policy errors it
		/// receives.
		/// </summary>
		private static RemoteCertificateValidationCallback acceptAnyCertificate = (sender, certificate, chain, policyErrors) => {
                         return true;
                  };

		private static void clientFunc(object o) {
			TcpClient client = o as TcpClient;
			SslStream sstr = null;
			Stream responseStream = null;
			StreamReader rdr = null;
			MemoryStream mstr = null;
			isSsl = true;
			try {
				sstr = new SslStream(client.GetStream(),false,acceptAnyCertificate);
				
				lock(listlck) {
					strlist.Add(sstr);
				}
				
				// These stream timeouts apply to the TLS stream on top of the socket timeouts set
				// in serverFunc.
				sstr.ReadTimeout = NetUtils.LONGRECVTIMEOUT;
				sstr.WriteTimeout = NetUtils.SENDTIMEOUT;
				// Server-side handshake: no client certificate required, TLS 1.2 only, no
				// revocation check.
				sstr.AuthenticateAsServer(Cert,false,SslProtocols.Tls12,false);
				showNegotiatedParameters(sstr);
				// Each pass reads one request string, runs it through prot.Invoke as UTF-8 bytes
				// and sends back the UTF-8 response text. Each stream is nulled after closing so
				// the finally closes only what is still open. The loop ends only by an exception,
				// and ConnectionClosedException is the normal end.
				while(true) {
					string request = NetUtils.receiveString(sstr);
					byte[] buff = Encoding.UTF8.GetBytes(request);
					mstr = new MemoryStream(buff);
					responseStream = prot.Invoke(mstr);
					mstr.Close();
					mstr = null;
					rdr = new StreamReader(responseStream,Encoding.UTF8);
					string ret = rdr.ReadToEnd();
					responseStream.Close();
					responseStream = null;
					rdr.Close();
					rdr = null;
					NetUtils.sendString(sstr,ret);
					ret = null;
				}
			}catch(ConnectionClosedException) {
				//ok
			}catch(Exception) {
			}finally {
				if (mstr != null) {
					mstr.Close();
				}
				if (rdr != null) {
					rdr.Close();
				}
				if (responseStream != null) {
					responseStream.Close();
				}
				if (sstr != null) {
					sstr.Close();
				}
				if (client != null) {
					client.Close();
				}
				// The thread removes its own entries unless destroy has already nulled the lists.
				lock(listlck) {
					if (cllist!=null) {
						cllist.Remove(Thread.CurrentThread);
					}
					if (strlist!=null && sstr!=null) {
						strlist.Remove(sstr);
					}
				}
			}
		}
	}
}
