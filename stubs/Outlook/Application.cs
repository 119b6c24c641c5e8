// Plain in-memory stand-in for the Outlook object model used by OController (Outlook is a host program
// that cannot run here); this is not the real interop assembly. This file: application, session,
// folders, categories, time zones, address entries and the property accessor.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// The Outlook application: loads the store file (see Store.cs) and holds the one MAPI session.
    /// </summary>
    public class Application
    {
        private readonly NameSpace ns;

        public Application()
        {
            ns = new NameSpace(new Store());
        }

        public string ProductCode
        {
            get { return "{00000000-0000-0000-0000-00000000057D}"; }
        }

        public NameSpace Session
        {
            get { return ns; }
        }

        public TimeZones TimeZones
        {
            get { return new TimeZones(); }
        }

        /// <summary>
        /// Only "MAPI" exists.
        /// </summary>
        public NameSpace GetNamespace(string Type)
        {
            if (!"MAPI".Equals(Type, StringComparison.OrdinalIgnoreCase)) throw Store.Error("Unknown namespace " + Type);
            return ns;
        }
    }

    /// <summary>
    /// The MAPI session: default folders of the one store, item lookup, current user, categories.
    /// </summary>
    public class NameSpace
    {
        internal readonly Store store;

        internal NameSpace(Store s)
        {
            store = s;
        }

        public Recipient CurrentUser
        {
            get { store.ReadUser(); return new Recipient(store.UserName, store.UserAddress); }
        }

        public Categories Categories
        {
            get { return new Categories(store); }
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            MAPIFolder f;
            if (!store.Folders.TryGetValue((int)FolderType, out f)) throw Store.Error("No such default folder: " + FolderType);
            return f;
        }

        /// <summary>
        /// The saved, not deleted item with exactly this EntryID, from any folder of the store.
        /// </summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            ItemBase it;
            string sid = EntryIDStore as string;
            if (EntryIDItem == null || (sid != null && sid.Length > 0 && sid != store.StoreID)
                || !store.ById.TryGetValue(EntryIDItem, out it) || it.deleted)
            {
                throw Store.Error("The operation failed. An object could not be found (" + EntryIDItem + ").");
            }
            return it;
        }

        public AddressEntry GetAddressEntryFromID(string ID)
        {
            return AddressEntry.FromId(ID);
        }

        /// <summary>
        /// Opens an iCalendar file (as written by AppointmentItem.SaveAs) as a meeting request.
        /// </summary>
        public object OpenSharedItem(string Path)
        {
            return MeetingItem.FromICal(store, Path);
        }
    }

    /// <summary>
    /// One default folder; its items are the saved items in insertion order.
    /// </summary>
    public class MAPIFolder
    {
        internal readonly Store store;
        internal readonly int id;
        internal readonly List<ItemBase> items = new List<ItemBase>();

        internal MAPIFolder(Store s, int folderId)
        {
            store = s;
            id = folderId;
        }

        public Items Items
        {
            get { return new Items(this); }
        }

        public string StoreID
        {
            get { return store.StoreID; }
        }
    }

    /// <summary>
    /// The items of a folder, 1-based.
    /// </summary>
    public class Items
    {
        private readonly MAPIFolder folder;

        internal Items(MAPIFolder f)
        {
            folder = f;
        }

        public int Count
        {
            get { return folder.items.Count; }
        }

        public object this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > folder.items.Count) throw Store.Error("Array index out of bounds.");
                return folder.items[i - 1];
            }
        }

        /// <summary>
        /// A new, unsaved item of the given OlItemType; Save() puts it into this folder.
        /// </summary>
        public object Add(object Type)
        {
            ItemBase it;
            switch (Convert.ToInt32(Type))
            {
                case (int)OlItemType.olNoteItem: it = new NoteItem(folder.store, folder); break;
                case (int)OlItemType.olTaskItem: it = new TaskItem(folder.store, folder); break;
                case (int)OlItemType.olContactItem: it = new ContactItem(folder.store, folder); break;
                case (int)OlItemType.olAppointmentItem: it = new AppointmentItem(folder.store, folder); break;
                default: throw Store.Error("Item type not supported: " + Type);
            }
            it.InitNew();
            return it;
        }
    }

    /// <summary>
    /// The master category list of the session, 1-based.
    /// </summary>
    public class Categories
    {
        private readonly Store store;

        internal Categories(Store s)
        {
            store = s;
        }

        public int Count
        {
            get { return store.Categories.Count; }
        }

        /// <summary>
        /// By 1-based index or by name.
        /// </summary>
        public Category this[object Index]
        {
            get { return find(Index); }
        }

        /// <summary>
        /// Appends a category; the name must be new, the color 0-25.
        /// </summary>
        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            if (string.IsNullOrEmpty(Name)) throw Store.Error("The category name is empty.");
            if (store.Categories.Any(c => string.Equals(c.name, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw Store.Error("A category named \"" + Name + "\" already exists.");
            }
            var cat = new Category(store, Name, Category.CheckColor(Color == null ? 0 : Convert.ToInt32(Color)));
            store.Categories.Add(cat);
            store.Persist();
            return cat;
        }

        /// <summary>
        /// Removes by 1-based index or by name; later categories move down.
        /// </summary>
        public void Remove(object Index)
        {
            store.Categories.Remove(find(Index));
            store.Persist();
        }

        private Category find(object index)
        {
            string name = index as string;
            Category c;
            if (name != null)
            {
                c = store.Categories.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                int i = Convert.ToInt32(index);
                c = i >= 1 && i <= store.Categories.Count ? store.Categories[i - 1] : null;
            }
            if (c == null) throw Store.Error("Array index out of bounds.");
            return c;
        }
    }

    /// <summary>
    /// One category of the master list; changes are stored at once.
    /// </summary>
    public class Category
    {
        private readonly Store store;
        internal string name;
        internal int color;

        internal Category(Store s, string n, int c)
        {
            store = s;
            name = n;
            color = c;
        }

        public string Name
        {
            get { return name; }
            set
            {
                if (string.IsNullOrEmpty(value)) throw Store.Error("The category name is empty.");
                if (store.Categories.Any(c => c != this && string.Equals(c.name, value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw Store.Error("A category named \"" + value + "\" already exists.");
                }
                name = value;
                store.Persist();
            }
        }

        public OlCategoryColor Color
        {
            get { return (OlCategoryColor)color; }
            set
            {
                color = CheckColor((int)value);
                store.Persist();
            }
        }

        internal static int CheckColor(int c)
        {
            if (c < 0 || c > 25) throw Store.Error("Invalid category color " + c + ".");
            return c;
        }
    }

    /// <summary>
    /// Time zones by Windows (or, here, system) id.
    /// </summary>
    public class TimeZones
    {
        internal TimeZones()
        {
        }

        /// <summary>
        /// The zone with this id, or null when the system does not know it.
        /// </summary>
        public TimeZone this[object Index]
        {
            get
            {
                string id = Index as string;
                if (string.IsNullOrEmpty(id)) return null;
                try
                {
                    return new TimeZone(TimeZoneInfo.FindSystemTimeZoneById(id));
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// A time zone; only passed on to AppointmentItem.StartTimeZone/EndTimeZone.
    /// </summary>
    public class TimeZone
    {
        internal readonly TimeZoneInfo info;

        internal TimeZone(TimeZoneInfo i)
        {
            info = i;
        }
    }

    /// <summary>
    /// An SMTP address book entry. Its id (hex) is what GetAddressEntryFromID takes.
    /// </summary>
    public class AddressEntry
    {
        private const string Prefix = "LSAE\n";
        private readonly string name;
        private readonly string address;

        internal AddressEntry(string n, string a)
        {
            name = n ?? "";
            address = a ?? "";
        }

        public string Name
        {
            get { return name; }
        }

        public string Address
        {
            get { return address; }
        }

        public string Type
        {
            get { return "SMTP"; }
        }

        public OlAddressEntryUserType AddressEntryUserType
        {
            get { return OlAddressEntryUserType.olSmtpAddressEntry; }
        }

        /// <summary>
        /// Knows PR_SMTP_ADDRESS only.
        /// </summary>
        public PropertyAccessor PropertyAccessor
        {
            get
            {
                return new PropertyAccessor(tag =>
                {
                    if (tag.Equals("http://schemas.microsoft.com/mapi/proptag/0x39FE001E", StringComparison.OrdinalIgnoreCase)) return address;
                    throw Store.Error("The property \"" + tag + "\" is unknown or cannot be found.");
                }, null);
            }
        }

        /// <summary>
        /// Always null: there are no Exchange users here.
        /// </summary>
        public ExchangeUser GetExchangeUser()
        {
            return null;
        }

        internal byte[] IdBytes
        {
            get { return Encoding.UTF8.GetBytes(Prefix + name + "\n" + address); }
        }

        internal static AddressEntry FromId(string id)
        {
            string s = Encoding.UTF8.GetString(Store.FromHex(id ?? ""));
            string[] parts = s.Split('\n');
            if (!s.StartsWith(Prefix) || parts.Length != 3) throw Store.Error("The address entry could not be found.");
            return new AddressEntry(parts[1], parts[2]);
        }
    }

    /// <summary>
    /// An Exchange user (never returned here, see AddressEntry.GetExchangeUser).
    /// </summary>
    public class ExchangeUser
    {
        internal ExchangeUser()
        {
        }

        public string PrimarySmtpAddress
        {
            get { return ""; }
        }
    }

    /// <summary>
    /// Reads and writes named (DASL) properties. Binary values are byte[]; unknown names throw.
    /// </summary>
    public class PropertyAccessor
    {
        private readonly Func<string, object> getter;
        private readonly Action<string, object> setter;

        internal PropertyAccessor(Func<string, object> get, Action<string, object> set)
        {
            getter = get;
            setter = set;
        }

        public dynamic GetProperty(string SchemaName)
        {
            return getter(SchemaName ?? "");
        }

        public void SetProperty(string SchemaName, object Value)
        {
            if (setter == null) throw Store.Error("The property \"" + SchemaName + "\" cannot be set.");
            byte[] b = Value as byte[];
            setter(SchemaName ?? "", b != null ? (object)b.ToArray() : Value);
        }

        /// <summary>
        /// byte[] to uppercase hex.
        /// </summary>
        public string BinaryToString(object Value)
        {
            byte[] b = Value as byte[];
            if (b == null) throw Store.Error("The value is not binary.");
            return Store.Hex(b);
        }

        /// <summary>
        /// Hex to byte[].
        /// </summary>
        public object StringToBinary(string Value)
        {
            return Store.FromHex(Value);
        }
    }
}
