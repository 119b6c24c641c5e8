// Small stand-in for the XML-RPC.NET server-side surface this program uses (XmlRpcMethodAttribute and
// XmlRpcServerProtocol.Invoke(Stream)), written from its callers in src/Net (SyncMain, NormalServer,
// SslServer) and the struct types they pass over the wire. It is not the XML-RPC.NET library.
//
// Wire mapping, for the types those callers use:
//   int              <i4> (read also from <int>, and from <i8> when the value fits)
//   long             written as <i8>; read from <i4>, <int> or <i8>
//   bool             read only (a parameter): <boolean> 1/0 (also true/false)
//   string           <string>; a bare <value>text</value> reads as a string; null is written as ""
//   struct           <struct> of its public instance fields by name; members missing on input keep their
//                    default value, unknown members are ignored
//   T[]              <array><data> of T
//   void return      answered as an empty string value: <value><string></string></value>
// Strings are not cleaned of characters XML 1.0 cannot carry: the writer refuses them, so such an answer
// becomes a fault.
// Faults: a request that cannot be parsed, an unknown method, wrong parameters or a throwing method are
// answered with a <fault> (faultCode int, faultString); Invoke never throws for them, so the caller's
// connection stays usable.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>Names the XML-RPC method that a public instance method of an XmlRpcServerProtocol answers.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        internal string Method { get; private set; }
    }

    /// <summary>
    /// Dispatches XML-RPC methodCall documents to the [XmlRpcMethod] methods of the derived class. Holds no
    /// per-call state, so one instance may serve several connections at once.
    /// </summary>
    public class XmlRpcServerProtocol
    {
        private const int FaultParse = -32700, FaultUnknownMethod = -32601, FaultParams = -32602, FaultServer = -32500;

        private class Fault : Exception
        {
            public readonly int Code;

            public Fault(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        /// <summary>
        /// Reads one methodCall from requestStream, calls the matching method and returns a new MemoryStream at
        /// position 0 holding the UTF-8 methodResponse (a result or a fault).
        /// </summary>
        public Stream Invoke(Stream requestStream)
        {
            byte[] response;
            try
            {
                response = Handle(requestStream);
            }
            catch (Exception x)
            {
                int code = x is Fault ? ((Fault)x).Code : FaultServer;
                try
                {
                    response = WriteFault(code, Describe(x));
                }
                catch (ArgumentException)
                {
                    response = WriteFault(code, "the message holds characters XML cannot carry");
                }
            }
            return new MemoryStream(response, false);
        }

        private byte[] Handle(Stream requestStream)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.Load(requestStream);
            }
            catch (Exception x)
            {
                throw new Fault(FaultParse, "parse error: " + x.Message);
            }
            XmlElement root = doc.DocumentElement;
            XmlElement nameEl = root == null || root.Name != "methodCall" ? null : Child(root, "methodName");
            if (nameEl == null)
                throw new Fault(FaultParse, "parse error: not a methodCall with a methodName");
            string methodName = nameEl.InnerText.Trim();

            MethodInfo mi = null;
            foreach (MethodInfo m in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                XmlRpcMethodAttribute a = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(m, typeof(XmlRpcMethodAttribute));
                if (a != null && a.Method == methodName) { mi = m; break; }
            }
            if (mi == null)
                throw new Fault(FaultUnknownMethod, "unknown method: " + methodName);

            List<XmlElement> values = new List<XmlElement>();
            XmlElement paramsEl = Child(root, "params");
            if (paramsEl != null)
                foreach (XmlElement p in Elements(paramsEl))
                    values.Add(p.Name == "param" ? Child(p, "value") : null);
            ParameterInfo[] pis = mi.GetParameters();
            if (pis.Length != values.Count)
                throw new Fault(FaultParams,
                    string.Format("{0} expects {1} parameter(s), got {2}", methodName, pis.Length, values.Count));
            object[] args = new object[pis.Length];
            for (int i = 0; i < pis.Length; i++)
            {
                try
                {
                    if (values[i] == null) throw new FormatException("param without value");
                    args[i] = ReadValue(values[i], pis[i].ParameterType);
                }
                catch (Exception x)
                {
                    throw new Fault(FaultParams,
                        string.Format("{0}: parameter {1} ({2}): {3}", methodName, i + 1, pis[i].Name, x.Message));
                }
            }

            object result;
            try
            {
                result = mi.Invoke(this, args);
            }
            catch (TargetInvocationException tie)
            {
                throw new Fault(FaultServer, Describe(tie.InnerException ?? tie));
            }
            return Write(w =>
            {
                w.WriteStartElement("params");
                w.WriteStartElement("param");
                w.WriteStartElement("value");
                WriteInner(w, result, mi.ReturnType == typeof(void) ? typeof(string) : mi.ReturnType);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }

        private static string Describe(Exception x)
        {
            return string.IsNullOrEmpty(x.Message) ? x.GetType().Name : x.Message;
        }

        // ---- reading ---------------------------------------------------------------------------------

        private static IEnumerable<XmlElement> Elements(XmlNode parent)
        {
            foreach (XmlNode n in parent.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null) yield return e;
            }
        }

        private static XmlElement Child(XmlNode parent, string name)
        {
            foreach (XmlElement e in Elements(parent))
                if (e.Name == name) return e;
            return null;
        }

        private static object ReadValue(XmlElement value, Type t)
        {
            XmlElement typed = null;
            foreach (XmlElement e in Elements(value)) { typed = e; break; }
            string kind = typed == null ? "string" : typed.Name;
            string text = typed == null ? value.InnerText : typed.InnerText;

            if (t == typeof(string))
            {
                Expect(kind, t, "string");
                return text;
            }
            if (t == typeof(bool))
            {
                Expect(kind, t, "boolean");
                switch (text.Trim())
                {
                    case "1": case "true": return true;
                    case "0": case "false": return false;
                }
                throw new FormatException("invalid boolean '" + text.Trim() + "'");
            }
            if (t == typeof(int) || t == typeof(long))
            {
                Expect(kind, t, "i4", "int", "i8");
                long n = long.Parse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                return t == typeof(int) ? (object)checked((int)n) : n;
            }
            if (t.IsArray)
            {
                Expect(kind, t, "array");
                Type et = t.GetElementType();
                List<object> items = new List<object>();
                XmlElement data = Child(typed, "data");
                if (data != null)
                    foreach (XmlElement v in Elements(data))
                    {
                        try { items.Add(ReadValue(v, et)); }
                        catch (Exception x) { throw new FormatException("[" + items.Count + "]: " + x.Message); }
                    }
                Array arr = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (t.IsValueType && !t.IsPrimitive)
            {
                Expect(kind, t, "struct");
                object obj = Activator.CreateInstance(t); // boxed, so field writes stick
                foreach (XmlElement m in Elements(typed))
                {
                    XmlElement n = Child(m, "name"), v = Child(m, "value");
                    if (m.Name != "member" || n == null || v == null) continue;
                    string name = n.InnerText.Trim();
                    FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                    if (f == null) continue; // unknown members are ignored
                    try { f.SetValue(obj, ReadValue(v, f.FieldType)); }
                    catch (Exception x) { throw new FormatException("member '" + name + "': " + x.Message); }
                }
                return obj;
            }
            throw new FormatException("type " + t.FullName + " is not supported");
        }

        private static void Expect(string kind, Type t, params string[] accepted)
        {
            if (Array.IndexOf(accepted, kind) < 0)
                throw new FormatException("<" + kind + "> where " + t.Name + " is expected");
        }

        // ---- writing ---------------------------------------------------------------------------------

        /// <summary>Writes a methodResponse document whose content is written by body.</summary>
        private static byte[] Write(Action<XmlWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            XmlWriterSettings ws = new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.None };
            using (XmlWriter w = XmlWriter.Create(ms, ws))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                body(w);
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            return ms.ToArray();
        }

        private static byte[] WriteFault(int code, string message)
        {
            return Write(w =>
            {
                w.WriteStartElement("fault");
                w.WriteStartElement("value");
                w.WriteStartElement("struct");
                WriteMember(w, "faultCode", code, typeof(int));
                WriteMember(w, "faultString", message, typeof(string));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }

        private static void WriteMember(XmlWriter w, string name, object v, Type declared)
        {
            w.WriteStartElement("member");
            w.WriteElementString("name", name);
            w.WriteStartElement("value");
            WriteInner(w, v, declared);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>Writes the content of one &lt;value&gt; element for v of the declared type.</summary>
        private static void WriteInner(XmlWriter w, object v, Type declared)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (declared == typeof(string))
            {
                w.WriteStartElement("string");
                w.WriteString((string)v ?? "");
                w.WriteFullEndElement();
            }
            else if (declared == typeof(int))
                w.WriteElementString("i4", ((int)v).ToString(inv));
            else if (declared == typeof(long))
                w.WriteElementString("i8", ((long)v).ToString(inv));
            else if (declared.IsArray)
            {
                w.WriteStartElement("array");
                w.WriteStartElement("data");
                foreach (object item in (Array)v)
                {
                    w.WriteStartElement("value");
                    WriteInner(w, item, declared.GetElementType());
                    w.WriteEndElement();
                }
                w.WriteFullEndElement();
                w.WriteEndElement();
            }
            else if (declared.IsValueType && !declared.IsPrimitive)
            {
                w.WriteStartElement("struct");
                foreach (FieldInfo f in declared.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    WriteMember(w, f.Name, f.GetValue(v), f.FieldType);
                w.WriteEndElement();
            }
            else
                throw new InvalidOperationException("type " + declared.FullName + " is not supported");
        }
    }
}
