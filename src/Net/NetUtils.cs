/*
 * Holds buffer sizes and timeouts, and the blocking read and write helpers the socket code uses.
 * receiveString reads a 3-byte little-endian length followed by UTF-8 bytes, built on fillBuf,
 * which reads until an exact count arrives or throws ConnectionClosedException. Timeouts are set
 * per stream or socket in milliseconds.
 */
namespace BelraTix.Net {
    using System;
    using System.Net;
    using System.IO;
    using System.Net.Sockets;
    using System.Net.Security;
    using System.Collections.Generic;
    using System.Text;

    using BelraTix.Futil;
    using BelraTix.Model;
    using BelraTix.Outl;
    using BelraTix.Properties;

    using log4net;
    using System.Linq;

    class NetUtils {

        private static readonly ILog log = LogManager.GetLogger ("NetUtils");

        /// <summary>
        /// Timeouts are in milliseconds except LINGER, which LingerOption takes in seconds.
        /// BIGBUFSIZE also bounds the payload of one proxy data message.
        /// </summary>
        public const int NBUFSIZE = 32768;
        public const int BIGBUFSIZE = 32768;
        public const int SENDTIMEOUT = 15000;
        public const int LINGER = 15;
        public const int RECVTIMEOUT = 10000;
        public const int LONGRECVTIMEOUT = 1800000; // 30 minutes
        public const int ABORTATT = 180;
        /// <summary>
        /// Caps how many payload bytes receiveString reads at 10,000,000, below the 16,777,215 that
        /// a 3-byte length can state.
        /// </summary>
        public const int MAX_STRING_BUFSIZE = 10000000;
        
        /// <summary>
        /// Blocks until exactly len bytes have been read. A read returning 0 means the peer closed,
        /// and it raises ConnectionClosedException instead of returning a partial buffer. With len
        /// 0 nothing is read.
        /// </summary>
        public static Boolean fillBuf (byte[] buffer, NetworkStream ns, int len)
        {
            int offs = 0;
            int rd = 0;
            int toread = len;
            while (toread > 0) {
                rd = ns.Read (buffer, offs, toread);
                if (rd == 0) {
                    throw new ConnectionClosedException ();
                }
                offs += rd;
                toread -= rd;
            }
            return true;
        }

        /// <summary>
        /// Runs the same loop as the NetworkStream overload for any Stream, without a return value.
        /// A read of 0 bytes before len is reached throws ConnectionClosedException.
        /// </summary>
        public static void fillBuf (byte[] buffer, Stream s, int len)
        {
            int offs = 0;
            int rd = 0;
            int toread = len;
            while (toread > 0) {
                rd = s.Read (buffer, offs, toread);
                if (rd == 0) {
                    throw new ConnectionClosedException ();
                }
                offs += rd;
                toread -= rd;
            }
        }
        private byte[] buff = new byte[BIGBUFSIZE];

        public static String receiveString (NetworkStream ns)
        {
            byte[] buffer = new byte[3];
            fillBuf (buffer, ns, 3);
            int size1 = buffer [0];
            int size2 = buffer [1];
            int size3 = buffer [2];
            // The three bytes are little-endian, so 0x10, 0x27, 0x00 gives 16 + 39*256 = 10000. A
            // length of 0 reads nothing and returns an empty string.
            int size = (size3 << 16) | (size2 << 8) | size1;
            // Larger lengths are cut to MAX_STRING_BUFSIZE, and only that many bytes are read.
            buffer = new byte[Math.Min(size,MAX_STRING_BUFSIZE)];
            fillBuf (buffer, ns, Math.Min(size,MAX_STRING_BUFSIZE));
            return Encoding.UTF8.GetString (buffer, 0, Math.Min(size,MAX_STRING_BUFSIZE));
        }

        /// <summary>
        /// Uses the same framing as the NetworkStream overload, over any Stream.
        /// </summary>
        public static String receiveString (Stream s)
        {
            byte[] buffer = new byte[3];
            fillBuf (buffer, s, 3);
            int size1 = buffer [0];
            int size2 = buffer [1];
            int size3 = buffer [2];
            int size = (size3 << 16) | (size2 << 8) | size1;
            buffer = new byte[Math.Min(size,MAX_STRING_BUFSIZE)];
            fillBuf (buffer, s, Math.Min(size,MAX_STRING_BUFSIZE));
            return Encoding.UTF8.GetString (buffer, 0, Math.Min(size,MAX_STRING_BUFSIZE));
        }

        public static void sendString (NetworkStream ns, String s)
        {
            // The framing comes from FileUtils.encodeString, and the whole result is written in
            // one Write call.
            byte[] barr = FileUtils.encodeString (s);
            ns.Write (barr, 0, barr.Length);
        }

        public static void sendString (Stream stream, String s)
        {
            byte[] barr = FileUtils.encodeString (s);
            stream.Write (barr, 0, barr.Length);
        }

        public static void setLongTimeOut (NetworkStream ns)
        {
            ns.ReadTimeout = LONGRECVTIMEOUT;
        }


        public static void setLongTimeOut (SslStream ns)
        {
            ns.ReadTimeout = LONGRECVTIMEOUT;
        }

        public static void setShortTimeOut (NetworkStream ns)
        {
            ns.ReadTimeout = RECVTIMEOUT;
        }

        public static void setUsbTimeOut (NetworkStream ns)
        {
            // twenty seconds receive timeout for usb first data
            ns.ReadTimeout = 20000;
        }

        public static void setShortTimeOut (SslStream ns)
        {
            ns.ReadTimeout = RECVTIMEOUT;
        }

        public static void setUsbTimeOut (SslStream ns)
        {
            // twenty seconds receive timeout for usb first data
            ns.ReadTimeout = 20000;
        }

        public static void setLongTimeOut (Socket s)
        {
            s.SetSocketOption (SocketOptionLevel.Socket,
                               SocketOptionName.ReceiveTimeout,
                               LONGRECVTIMEOUT);
        }

        public static void setShortTimeOut (Socket s)
        {
            s.SetSocketOption (SocketOptionLevel.Socket,
                               SocketOptionName.ReceiveTimeout,
                               RECVTIMEOUT);
        }

        /// <summary>
        /// The USB control channel uses this: 10 second reads and 15 second writes.
        /// </summary>
        public static void setShortTimeOutRW(NetworkStream ns)
        {
            ns.ReadTimeout = RECVTIMEOUT;
            ns.WriteTimeout = SENDTIMEOUT;
        }

        public static String constructAddress (IPAddress address, int port)
        {
            return address.ToString () + ":" + port;
        }

        public static String constructAddressHttp (IPAddress address, int port)
        {
            return "http://" + address.ToString () + ":" + port;
        }

        public static IPAddress[] GetAllUnicastAddresses ()
        {
            // An empty name makes Dns.GetHostEntry resolve the local host. Every address whose
            // family is not IPv6 is kept, in the order returned.
            IPHostEntry host = Dns.GetHostEntry ("");
            List<IPAddress> ret = new List<IPAddress> ();
            foreach (IPAddress add in host.AddressList) {
                if (add.AddressFamily != AddressFamily.InterNetworkV6) {
                    ret.Add (add);
                }
            }
            return ret.ToArray ();
        }

    }
}
