// Plain in-memory stand-in for the Outlook object model used by OController (Outlook is a host program
// that cannot run here); this is not the real interop assembly. This file: the store behind it, which
// keeps every saved item, the category list and the id counter in ONE XML file, reloaded by each
// new Application and rewritten after every change.
//
// File: $LOCALSYNC_OUTLOOK_FILE, else <ApplicationData>/Local Sync Outlook/outlook.xml. Format:
//   <outlook userName="Jane Doe" userAddress="jane@example.com" storeKey="..." nextId="1" stamp="ticks">
//     <categories><category name="..." color="0..25"/></categories>
//     <folder id="9|10|12|13"><item kind="note|task|contact|appointment" id="EntryID" modified="ticks">
//       <p n="Subject" t="s|s64|d|i|b|x">value</p>   item fields (d: ticks, x: hex, s64: base64 UTF-8)
//       <m n="http://schemas..." t="...">value</m>   PropertyAccessor properties
//       <recipient .../> <pattern ...><exception .../></pattern> <picture>base64</picture>
//     </item></folder>
//     <sent kind="request|cancel|response" .../>      what Send() would have mailed
//   </outlook>
// userName and userAddress are the current user (NameSpace.CurrentUser); they are read from the file
// again whenever the current user is asked for or the store is written, so they can be set at any time.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// The data of one Outlook profile: folders, items by EntryID, categories, current user.
    /// </summary>
    internal sealed class Store
    {
        internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        internal readonly string FilePath;
        internal string UserName = "";
        internal string UserAddress = "";
        internal string StoreKey;
        internal readonly Dictionary<int, MAPIFolder> Folders = new Dictionary<int, MAPIFolder>();
        internal readonly Dictionary<string, ItemBase> ById = new Dictionary<string, ItemBase>(StringComparer.Ordinal);
        internal readonly List<Category> Categories = new List<Category>();
        private readonly List<XElement> sent = new List<XElement>();
        private long nextId = 1;
        private long lastStamp;

        internal Store()
        {
            string f = Environment.GetEnvironmentVariable("LOCALSYNC_OUTLOOK_FILE");
            if (string.IsNullOrEmpty(f))
            {
                f = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Local Sync Outlook"), "outlook.xml");
            }
            FilePath = f;
            foreach (int id in new[] { 3, 9, 10, 12, 13 })
            {
                Folders[id] = new MAPIFolder(this, id);
            }
            bool fresh = !File.Exists(FilePath);
            if (!fresh)
            {
                load(XDocument.Load(FilePath, LoadOptions.PreserveWhitespace).Root);
            }
            if (fresh || StoreKey == null)
            {
                if (StoreKey == null) StoreKey = Guid.NewGuid().ToString("N").ToUpperInvariant();
                Persist();
            }
        }

        internal string StoreID
        {
            get { return "0000000053544F5245" + StoreKey; }
        }

        /// <summary>
        /// A new unique uppercase-hex EntryID.
        /// </summary>
        internal string NewEntryId()
        {
            return "00000000" + StoreKey + (nextId++).ToString("X8");
        }

        /// <summary>
        /// A modification time (local wall clock, millisecond steps) later than every earlier one.
        /// </summary>
        internal DateTime NewStamp()
        {
            long now = DateTime.Now.Ticks;
            now -= now % TimeSpan.TicksPerMillisecond;
            if (now <= lastStamp) now = lastStamp + TimeSpan.TicksPerMillisecond;
            lastStamp = now;
            return new DateTime(now, DateTimeKind.Unspecified);
        }

        internal static bool IsNoDate(DateTime d)
        {
            return d >= NoDate || d == DateTime.MinValue;
        }

        internal static DateTime Local(DateTime d)
        {
            return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
        }

        internal static COMException Error(string message)
        {
            return new COMException(message, unchecked((int)0x8004010F));
        }

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }

        internal static byte[] FromHex(string s)
        {
            if (s == null || s.Length % 2 != 0) throw Error("Not a hexadecimal string.");
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                try
                {
                    b[i] = (byte)(Uri.FromHex(s[2 * i]) * 16 + Uri.FromHex(s[2 * i + 1]));
                }
                catch (ArgumentException)
                {
                    throw Error("Not a hexadecimal string.");
                }
            }
            return b;
        }

        /// <summary>
        /// Records what Send() would have mailed (kept in the file, last 200).
        /// </summary>
        internal void RecordSent(string kind, string subject, string to, int response)
        {
            var e = new XElement("sent", new XAttribute("kind", kind), new XAttribute("subject", Safe(subject)),
                new XAttribute("to", Safe(to)), new XAttribute("at", DateTime.Now.ToString("s")));
            if (response >= 0) e.Add(new XAttribute("response", response));
            sent.Add(e);
            if (sent.Count > 200) sent.RemoveAt(0);
            Persist();
        }

        /// <summary>
        /// Writes the whole store to the file (saved state of every item).
        /// </summary>
        internal void Persist()
        {
            lock (this)
            {
                ReadUser();
                var root = new XElement("outlook", new XAttribute("userName", UserName), new XAttribute("userAddress", UserAddress),
                    new XAttribute("storeKey", StoreKey), new XAttribute("nextId", nextId), new XAttribute("stamp", lastStamp));
                root.Add(new XElement("categories", Categories.Select(c => new XElement("category",
                    new XAttribute("name", Safe(c.name)), new XAttribute("color", c.color)))));
                foreach (var f in Folders.Values)
                {
                    root.Add(new XElement("folder", new XAttribute("id", f.id), f.items.Select(i => i.saved)));
                }
                root.Add(sent);
                string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                Directory.CreateDirectory(dir);
                string tmp = FilePath + ".tmp";
                var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize, Encoding = new UTF8Encoding(false) };
                using (var w = XmlWriter.Create(tmp, settings))
                {
                    new XDocument(root).Save(w);
                }
                if (File.Exists(FilePath))
                {
                    File.Replace(tmp, FilePath, null);
                }
                else
                {
                    File.Move(tmp, FilePath);
                }
            }
        }

        /// <summary>
        /// Takes userName and userAddress from the file as it is now.
        /// </summary>
        internal void ReadUser()
        {
            lock (this)
            {
                if (!File.Exists(FilePath)) return;
                XElement root = XDocument.Load(FilePath).Root;
                UserName = (string)root.Attribute("userName") ?? "";
                UserAddress = (string)root.Attribute("userAddress") ?? "";
            }
        }

        private void load(XElement root)
        {
            UserName = (string)root.Attribute("userName") ?? "";
            UserAddress = (string)root.Attribute("userAddress") ?? "";
            StoreKey = (string)root.Attribute("storeKey");
            nextId = (long?)root.Attribute("nextId") ?? 1;
            lastStamp = (long?)root.Attribute("stamp") ?? 0;
            foreach (var c in root.Elements("categories").Elements("category"))
            {
                Categories.Add(new Category(this, (string)c.Attribute("name") ?? "", (int?)c.Attribute("color") ?? 0));
            }
            foreach (var fe in root.Elements("folder"))
            {
                MAPIFolder f;
                if (!Folders.TryGetValue((int)fe.Attribute("id"), out f)) continue;
                foreach (var ie in fe.Elements("item"))
                {
                    ItemBase it = ItemBase.Load(this, f, ie);
                    f.items.Add(it);
                    ById[it.id] = it;
                    it.saved = ie;
                }
            }
            sent.AddRange(root.Elements("sent"));
        }

        /// <summary>
        /// Text that XML 1.0 can carry (other characters are dropped); used for attributes.
        /// </summary>
        internal static string Safe(string s)
        {
            if (s == null) return "";
            return new string(s.Where(ch => XmlConvert.IsXmlChar(ch) || char.IsSurrogate(ch)).ToArray());
        }

        /// <summary>
        /// One typed value as &lt;tag n="name" t="type"&gt;value&lt;/tag&gt;.
        /// </summary>
        internal static XElement Value(string tag, string name, object v)
        {
            string t, s;
            if (v is DateTime)
            {
                t = "d"; s = ((DateTime)v).Ticks.ToString();
            }
            else if (v is bool)
            {
                t = "b"; s = (bool)v ? "1" : "0";
            }
            else if (v is int)
            {
                t = "i"; s = v.ToString();
            }
            else if (v is byte[])
            {
                t = "x"; s = Hex((byte[])v);
            }
            else
            {
                t = "s"; s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                try
                {
                    XmlConvert.VerifyXmlChars(s);
                }
                catch (XmlException)
                {
                    t = "s64"; s = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                }
            }
            return new XElement(tag, new XAttribute("n", name), new XAttribute("t", t), s);
        }

        /// <summary>
        /// Reads back what <see cref="Value"/> wrote.
        /// </summary>
        internal static object ReadValue(XElement e)
        {
            string s = e.Value;
            switch ((string)e.Attribute("t"))
            {
                case "d": return new DateTime(long.Parse(s), DateTimeKind.Unspecified);
                case "b": return s == "1";
                case "i": return int.Parse(s);
                case "x": return FromHex(s);
                case "s64": return Encoding.UTF8.GetString(Convert.FromBase64String(s));
                default: return s;
            }
        }
    }
}
