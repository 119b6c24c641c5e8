// Small stand-in for the XML-RPC.NET server-side surface this program uses (XmlRpcMethodAttribute and
// XmlRpcServerProtocol.Invoke(Stream)), written from its callers in src/Net (SyncMain, NormalServer,
// SslServer) and the struct types they pass over the wire. It is not the XML-RPC.NET library.
//
// Wire mapping (both ways unless said otherwise):
//   int/short/byte   <i4> (also read <int>, and <i8> when the value fits)
//   long             written as <i8>; read from <i4>, <int> or <i8>
//   bool             <boolean>1</boolean> / 0 (read also accepts true/false)
//   string           <string>; a bare <value>text</value> reads as a string; null is written as ""
//   double/float     <double>
//   DateTime         <dateTime.iso8601> (yyyyMMddTHH:mm:ss)
//   byte[]           <base64>
//   enum             <i4> of its value
//   struct/class     <struct> of its public instance fields by name; members missing on input keep their
//                    default value, unknown members are ignored
//   T[]              <array><data> of T (any of the above, arrays of structs included)
//   void return      answered as an empty string value: <value><string></string></value>
// Characters that XML 1.0 cannot carry are dropped from strings written out.
// Faults: a request that cannot be parsed, an unknown method, wrong parameters, a throwing method or a result
// that cannot be written are all answered with a <fault> (faultCode int, faultString); Invoke never throws for
// them, so the caller's connection stays usable.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>Names the XML-RPC method that a public instance method of an XmlRpcServerProtocol answers.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute() { }

        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        /// <summary>The XML-RPC method name; when empty the .NET method name is used.</summary>
        public string Method { get; set; }
    }

    /// <summary>Thrown by a method (or by the protocol) to answer with a specific fault.</summary>
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString) : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; private set; }
        public string FaultString { get; private set; }
    }

    /// <summary>
    /// Dispatches XML-RPC methodCall documents to the [XmlRpcMethod] methods of the derived class. Holds no
    /// per-call state, so one instance may serve several connections at once.
    /// </summary>
    public class XmlRpcServerProtocol
    {
        public const int FaultParseError = -32700;
        public const int FaultUnknownMethod = -32601;
        public const int FaultInvalidParams = -32602;
        public const int FaultInternalError = -32603;
        public const int FaultServerError = -32500;

        private const int MaxDepth = 64;

        private static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> methodMaps =
            new ConcurrentDictionary<Type, Dictionary<string, MethodInfo>>();

        private static readonly string[] dateFormats =
        {
            "yyyyMMdd'T'HH':'mm':'ss", "yyyyMMdd'T'HHmmss", "yyyy'-'MM'-'dd'T'HH':'mm':'ss",
            "yyyyMMdd'T'HH':'mm':'ssK", "yyyy'-'MM'-'dd'T'HH':'mm':'ssK", "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK",
        };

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
            catch (XmlRpcFaultException f)
            {
                response = WriteFault(f.FaultCode, f.FaultString);
            }
            catch (Exception x)
            {
                response = WriteFault(FaultInternalError, Describe(x));
            }
            return new MemoryStream(response, false);
        }

        private byte[] Handle(Stream requestStream)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                XmlReaderSettings rs = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                };
                using (XmlReader r = XmlReader.Create(requestStream, rs))
                    doc.Load(r);
            }
            catch (Exception x)
            {
                throw new XmlRpcFaultException(FaultParseError, "parse error: " + x.Message);
            }

            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "methodCall")
                throw new XmlRpcFaultException(FaultParseError, "parse error: root element is not methodCall");
            XmlElement nameEl = Child(root, "methodName");
            string methodName = nameEl == null ? "" : nameEl.InnerText.Trim();
            if (methodName.Length == 0)
                throw new XmlRpcFaultException(FaultParseError, "parse error: methodName missing");

            MethodInfo mi;
            if (!MethodMap(GetType()).TryGetValue(methodName, out mi))
                throw new XmlRpcFaultException(FaultUnknownMethod, "unknown method: " + methodName);

            List<XmlElement> values = new List<XmlElement>();
            XmlElement paramsEl = Child(root, "params");
            if (paramsEl != null)
            {
                foreach (XmlElement p in Elements(paramsEl))
                {
                    if (p.Name != "param")
                        throw new XmlRpcFaultException(FaultParseError, "parse error: unexpected <" + p.Name + "> in params");
                    XmlElement v = Child(p, "value");
                    if (v == null)
                        throw new XmlRpcFaultException(FaultParseError, "parse error: param without value");
                    values.Add(v);
                }
            }

            ParameterInfo[] pis = mi.GetParameters();
            if (pis.Length != values.Count)
                throw new XmlRpcFaultException(FaultInvalidParams,
                    string.Format("{0} expects {1} parameter(s), got {2}", methodName, pis.Length, values.Count));
            object[] args = new object[pis.Length];
            for (int i = 0; i < pis.Length; i++)
            {
                try
                {
                    args[i] = ReadValue(values[i], pis[i].ParameterType, 0);
                }
                catch (XmlRpcFaultException) { throw; }
                catch (Exception x)
                {
                    throw new XmlRpcFaultException(FaultInvalidParams,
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
                Exception inner = tie.InnerException ?? tie;
                XmlRpcFaultException fe = inner as XmlRpcFaultException;
                if (fe != null) throw fe;
                throw new XmlRpcFaultException(FaultServerError, Describe(inner));
            }

            try
            {
                return WriteResponse(mi.ReturnType == typeof(void) ? null : result, mi.ReturnType);
            }
            catch (Exception x)
            {
                throw new XmlRpcFaultException(FaultInternalError, "could not write the response: " + Describe(x));
            }
        }

        private static string Describe(Exception x)
        {
            return string.IsNullOrEmpty(x.Message) ? x.GetType().Name : x.Message;
        }

        private static Dictionary<string, MethodInfo> MethodMap(Type t)
        {
            return methodMaps.GetOrAdd(t, type =>
            {
                Dictionary<string, MethodInfo> map = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    XmlRpcMethodAttribute a = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(m, typeof(XmlRpcMethodAttribute), true);
                    if (a == null) continue;
                    string name = string.IsNullOrEmpty(a.Method) ? m.Name : a.Method;
                    if (!map.ContainsKey(name)) map.Add(name, m);
                }
                return map;
            });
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

        private static object ReadValue(XmlElement value, Type t, int depth)
        {
            if (depth > MaxDepth) throw new FormatException("value nested too deeply");
            XmlElement typed = null;
            foreach (XmlElement e in Elements(value)) { typed = e; break; }
            string kind = typed == null ? "string" : typed.Name;
            string text = typed == null ? value.InnerText : typed.InnerText;

            Type under = Nullable.GetUnderlyingType(t);
            if (under != null)
                return kind == "nil" ? null : ReadValue(value, under, depth);
            if (kind == "nil")
            {
                if (t.IsValueType) throw new FormatException("<nil/> where " + t.Name + " is expected");
                return null;
            }
            if (t == typeof(object))
                return ReadNatural(typed, kind, text, depth);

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
            if (t.IsEnum)
            {
                Expect(kind, t, "i4", "int", "i8");
                return Enum.ToObject(t, ParseInteger(text));
            }
            if (IsInteger(t))
            {
                Expect(kind, t, "i4", "int", "i8");
                return Convert.ChangeType(ParseInteger(text), t, CultureInfo.InvariantCulture);
            }
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
            {
                Expect(kind, t, "double", "i4", "int", "i8");
                double d = double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                return Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
            }
            if (t == typeof(DateTime))
            {
                Expect(kind, t, "dateTime.iso8601");
                return DateTime.ParseExact(text.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            if (t == typeof(byte[]))
            {
                Expect(kind, t, "base64");
                return Convert.FromBase64String(text.Trim());
            }
            if (t.IsArray)
            {
                Expect(kind, t, "array");
                Type et = t.GetElementType();
                List<object> items = new List<object>();
                XmlElement data = Child(typed, "data");
                if (data != null)
                {
                    int i = 0;
                    foreach (XmlElement v in Elements(data))
                    {
                        if (v.Name != "value") throw new FormatException("unexpected <" + v.Name + "> in array data");
                        try { items.Add(ReadValue(v, et, depth + 1)); }
                        catch (Exception x) { throw new FormatException("[" + i + "]: " + x.Message); }
                        i++;
                    }
                }
                Array arr = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (!t.IsPrimitive && !t.IsInterface && !t.IsAbstract)
            {
                Expect(kind, t, "struct");
                object obj = Activator.CreateInstance(t); // boxed, so field writes on structs stick
                foreach (XmlElement m in Elements(typed))
                {
                    if (m.Name != "member") continue;
                    XmlElement n = Child(m, "name");
                    XmlElement v = Child(m, "value");
                    if (n == null || v == null) throw new FormatException("struct member without name or value");
                    string name = n.InnerText.Trim();
                    FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                    if (f == null || f.IsInitOnly || f.IsLiteral) continue; // unknown members are ignored
                    try { f.SetValue(obj, ReadValue(v, f.FieldType, depth + 1)); }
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

        private static bool IsInteger(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong);
        }

        private static long ParseInteger(string text)
        {
            return long.Parse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads a value for an object-typed target: XML-RPC's own types, structs as dictionaries.</summary>
        private static object ReadNatural(XmlElement typed, string kind, string text, int depth)
        {
            switch (kind)
            {
                case "i4": case "int": return (int)ParseInteger(text);
                case "i8": return ParseInteger(text);
                case "boolean": return text.Trim() == "1" || text.Trim() == "true";
                case "string": return text;
                case "double": return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                case "dateTime.iso8601":
                    return DateTime.ParseExact(text.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                case "base64": return Convert.FromBase64String(text.Trim());
                case "array":
                {
                    List<object> items = new List<object>();
                    XmlElement data = Child(typed, "data");
                    if (data != null)
                        foreach (XmlElement v in Elements(data))
                            items.Add(ReadValue(v, typeof(object), depth + 1));
                    return items.ToArray();
                }
                case "struct":
                {
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    foreach (XmlElement m in Elements(typed))
                    {
                        XmlElement n = Child(m, "name"), v = Child(m, "value");
                        if (m.Name == "member" && n != null && v != null)
                            d[n.InnerText.Trim()] = ReadValue(v, typeof(object), depth + 1);
                    }
                    return d;
                }
            }
            throw new FormatException("unknown value type <" + kind + ">");
        }

        // ---- writing ---------------------------------------------------------------------------------

        private static XmlWriter NewWriter(Stream s)
        {
            return XmlWriter.Create(s, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                NewLineHandling = NewLineHandling.None,
            });
        }

        private static byte[] WriteResponse(object result, Type declared)
        {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = NewWriter(ms))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                w.WriteStartElement("params");
                w.WriteStartElement("param");
                WriteValue(w, result, declared == typeof(void) ? typeof(string) : declared, 0);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            return ms.ToArray();
        }

        private static byte[] WriteFault(int code, string message)
        {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = NewWriter(ms))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                w.WriteStartElement("fault");
                w.WriteStartElement("value");
                w.WriteStartElement("struct");
                WriteMemberStart(w, "faultCode");
                w.WriteElementString("i4", code.ToString(CultureInfo.InvariantCulture));
                WriteMemberEnd(w);
                WriteMemberStart(w, "faultString");
                WriteString(w, message);
                WriteMemberEnd(w);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            return ms.ToArray();
        }

        private static void WriteMemberStart(XmlWriter w, string name)
        {
            w.WriteStartElement("member");
            w.WriteStartElement("name");
            w.WriteString(Clean(name));
            w.WriteEndElement();
            w.WriteStartElement("value");
        }

        private static void WriteMemberEnd(XmlWriter w)
        {
            w.WriteEndElement(); // value
            w.WriteEndElement(); // member
        }

        private static void WriteString(XmlWriter w, string s)
        {
            w.WriteStartElement("string");
            w.WriteString(Clean(s ?? ""));
            w.WriteFullEndElement();
        }

        /// <summary>Writes one &lt;value&gt; element for v (declared is used when v is null).</summary>
        private static void WriteValue(XmlWriter w, object v, Type declared, int depth)
        {
            w.WriteStartElement("value");
            WriteInner(w, v, declared, depth);
            w.WriteEndElement();
        }

        private static void WriteInner(XmlWriter w, object v, Type declared, int depth)
        {
            if (depth > MaxDepth) throw new InvalidOperationException("value nested too deeply");
            if (v == null)
            {
                if (declared != null && declared.IsArray)
                {
                    w.WriteStartElement("array");
                    w.WriteStartElement("data");
                    w.WriteFullEndElement();
                    w.WriteEndElement();
                }
                else
                    WriteString(w, "");
                return;
            }
            Type t = v.GetType();
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (v is string) { WriteString(w, (string)v); return; }
            if (v is bool) { w.WriteElementString("boolean", (bool)v ? "1" : "0"); return; }
            if (t.IsEnum)
            {
                w.WriteElementString("i4", Convert.ToInt64(v, inv).ToString(inv));
                return;
            }
            if (v is int || v is short || v is byte || v is sbyte || v is ushort)
            {
                w.WriteElementString("i4", Convert.ToInt32(v, inv).ToString(inv));
                return;
            }
            if (v is long || v is uint || v is ulong)
            {
                w.WriteElementString("i8", Convert.ToString(v, inv));
                return;
            }
            if (v is double || v is float || v is decimal)
            {
                double d = Convert.ToDouble(v, inv);
                w.WriteElementString("double", d.ToString("0.0################", inv));
                return;
            }
            if (v is DateTime)
            {
                w.WriteElementString("dateTime.iso8601", ((DateTime)v).ToString("yyyyMMdd'T'HH':'mm':'ss", inv));
                return;
            }
            if (v is byte[])
            {
                w.WriteElementString("base64", Convert.ToBase64String((byte[])v));
                return;
            }
            if (v is Array)
            {
                Type et = t.GetElementType();
                w.WriteStartElement("array");
                w.WriteStartElement("data");
                foreach (object item in (Array)v)
                    WriteValue(w, item, et, depth + 1);
                w.WriteFullEndElement();
                w.WriteEndElement();
                return;
            }
            w.WriteStartElement("struct");
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                foreach (DictionaryEntry e in dict)
                {
                    WriteMemberStart(w, Convert.ToString(e.Key, inv));
                    WriteInner(w, e.Value, e.Value == null ? typeof(string) : e.Value.GetType(), depth + 1);
                    WriteMemberEnd(w);
                }
            }
            else
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    WriteMemberStart(w, f.Name);
                    WriteInner(w, f.GetValue(v), f.FieldType, depth + 1);
                    WriteMemberEnd(w);
                }
            }
            w.WriteEndElement();
        }

        /// <summary>Drops characters that XML 1.0 cannot carry (control characters, lone surrogates).</summary>
        private static string Clean(string s)
        {
            int i = 0;
            while (i < s.Length && IsXmlCharAt(s, i)) i += char.IsHighSurrogate(s[i]) ? 2 : 1;
            if (i >= s.Length) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            sb.Append(s, 0, i);
            while (i < s.Length)
            {
                if (IsXmlCharAt(s, i))
                {
                    if (char.IsHighSurrogate(s[i])) { sb.Append(s[i]).Append(s[i + 1]); i += 2; continue; }
                    sb.Append(s[i]);
                }
                i++;
            }
            return sb.ToString();
        }

        private static bool IsXmlCharAt(string s, int i)
        {
            char c = s[i];
            if (char.IsHighSurrogate(c))
                return i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
            if (char.IsLowSurrogate(c)) return false;
            return XmlConvert.IsXmlChar(c);
        }
    }
}
