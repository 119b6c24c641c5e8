/*
 * Plays the phone's side of the program's XML-RPC protocol. call renders the method and each
 * argument with value, prefixes the UTF-8 bytes with a three-byte little-endian length and writes
 * the frame. It then reads one frame back with read and turns it into .NET values with parse. A
 * fault reply becomes a FaultException instead of a result. All calls share one stream in
 * sequence, and the optional wrap lets a caller lay TLS over the socket before the first call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace BelraTix.Tests.Support
{
    /// <summary>
    /// Plays the phone: XML-RPC calls framed as the program expects (3-byte little-endian length
    /// and UTF-8 XML) over one TCP (or TLS) connection. Answers come back as int, long, bool,
    /// string, double, Dictionary (struct) or object[] (array).
    /// </summary>
    public class Phone : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly Stream stream;

        public Phone(int port = 8889) : this(port, null) { }

        public Phone(int port, Func<Stream, Stream> wrap)
        {
            tcp = new TcpClient("127.0.0.1", port);
            // A minute's timeout makes a silent server fail the test instead of hanging it.
            tcp.ReceiveTimeout = 60000;
            stream = tcp.GetStream();
            // The wrapper receives the raw network stream and returns the one all later reads and
            // writes use, such as an authenticated SslStream.
            if (wrap != null) stream = wrap(stream);
        }

        public object call(string method, params object[] args)
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?><methodCall><methodName>" + method + "</methodName><params>");
            foreach (object a in args)
            {
                sb.Append("<param>").Append(value(a)).Append("</param>");
            }
            sb.Append("</params></methodCall>");
            byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] frame = new byte[b.Length + 3];
            // Lowest byte first: a 300-byte body gives 0x2C, 0x01, 0x00. Three bytes hold at most
            // 16,777,215, and higher bits of a longer length are dropped.
            frame[0] = (byte)(b.Length & 0xff);
            frame[1] = (byte)((b.Length >> 8) & 0xff);
            frame[2] = (byte)((b.Length >> 16) & 0xff);
            Array.Copy(b, 0, frame, 3, b.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();

            byte[] head = read(3);
            int len = head[0] | (head[1] << 8) | (head[2] << 16);
            XElement resp = XElement.Parse(Encoding.UTF8.GetString(read(len)));
            XElement fault = resp.Element("fault");
            if (fault != null)
            {
                var f = (Dictionary<string, object>)parse(fault.Element("value"));
                throw new FaultException(Convert.ToInt32(f["faultCode"]), (string)f["faultString"]);
            }
            // Only the first param's value is returned; a reply without params gives null.
            XElement v = resp.Descendants("param").Select(p => p.Element("value")).FirstOrDefault();
            return v == null ? null : parse(v);
        }

        /// <summary>
        /// A struct answer, for reading its members.
        /// </summary>
        public Dictionary<string, object> callStruct(string method, params object[] args)
        {
            return (Dictionary<string, object>)call(method, args);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, above all over TLS, so it loops until n
        /// bytes have arrived; a result of 0 means the peer closed and becomes
        /// EndOfStreamException.
        /// </summary>
        private byte[] read(int n)
        {
            byte[] b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = stream.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        private static string value(object a)
        {
            if (a == null) return "<value><string></string></value>";
            // Escape turns <, >, &, quotes and apostrophes into entities so the text cannot break
            // the XML.
            if (a is string) return "<value><string>" + SecurityElement.Escape((string)a) + "</string></value>";
            if (a is bool) return "<value><boolean>" + ((bool)a ? "1" : "0") + "</boolean></value>";
            if (a is int) return "<value><i4>" + a + "</i4></value>";
            if (a is long) return "<value><i8>" + a + "</i8></value>";
            if (a is double) return "<value><double>" + ((double)a).ToString(CultureInfo.InvariantCulture) + "</double></value>";
            // Tested before IEnumerable because a dictionary is also enumerable and would
            // otherwise be sent as an array of entries; strings were caught earlier for the same
            // reason.
            if (a is IDictionary)
            {
                StringBuilder sb = new StringBuilder("<value><struct>");
                foreach (DictionaryEntry e in (IDictionary)a)
                {
                    sb.Append("<member><name>").Append(e.Key).Append("</name>").Append(value(e.Value)).Append("</member>");
                }
                return sb.Append("</struct></value>").ToString();
            }
            if (a is IEnumerable)
            {
                StringBuilder sb = new StringBuilder("<value><array><data>");
                foreach (object o in (IEnumerable)a) sb.Append(value(o));
                return sb.Append("</data></array></value>").ToString();
            }
            // Any other object is sent as a struct of its public properties and fields.
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Anonymous objects such as new { uid, type } expose read-only properties, which is
            // how the tests pass structs; a field with a property's name overwrites it.
            foreach (PropertyInfo p in a.GetType().GetProperties()) d[p.Name] = p.GetValue(a, null);
            foreach (FieldInfo f in a.GetType().GetFields()) d[f.Name] = f.GetValue(a);
            return value(d);
        }

        private static object parse(XElement v)
        {
            XElement t = v.Elements().FirstOrDefault();
            // A value with no type element is read as a string, as XML-RPC defines.
            if (t == null) return v.Value;
            switch (t.Name.LocalName)
            {
                case "i4":
                case "int": return int.Parse(t.Value.Trim());
                case "i8": return long.Parse(t.Value.Trim());
                case "boolean": return t.Value.Trim() == "1";
                case "double": return double.Parse(t.Value.Trim(), CultureInfo.InvariantCulture);
                case "struct":
                    // Duplicate member names make ToDictionary throw.
                    return t.Elements("member").ToDictionary(m => m.Element("name").Value, m => parse(m.Element("value")));
                case "array":
                    return t.Element("data").Elements("value").Select(parse).ToArray();
                // string and any other unlisted type come back as their text.
                default: return t.Value;
            }
        }

        public void Dispose()
        {
            try { stream.Dispose(); } catch (Exception) { }
            tcp.Close();
        }
    }

    public class FaultException : Exception
    {
        public int Code { get; private set; }

        public FaultException(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
