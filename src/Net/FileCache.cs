using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace BelraTix.Net
{
	class FileCache
	{
		private static FileCache _instance;

		public static FileCache Instance
		{
			get
			{
				if (_instance == null) _instance = new FileCache();
				return _instance;
			}
		}

		public static void destroyInstance()
		{
			if (_instance != null)
			{
				Dictionary<string, FileCacheItem> tmp;
				// Only a copy of the dictionary is taken under the lock; the entries are closed
				// outside it.
				lock (_instance.itemslock)
				{
					tmp = new Dictionary<string, FileCacheItem>(_instance.items);
				}
				foreach (FileCacheItem f in tmp.Values)
				{
					f.Close(true);
				}
			}
		}

		// -------------------------------------------------------

		private Dictionary<string, FileCacheItem> items;

		private object itemslock = new object();

		protected FileCache()
		{
			items = new Dictionary<string, FileCacheItem>();
		}

		public void removeFileItem(FileCacheItem fi)
		{
			lock (itemslock)
			{
				items.Remove(fi.fullpath.ToLower());
			}
		}

		public void destroyFileCacheItem(string basedir, string path)
		{
			FileCacheItem fi;
			// Relative paths may use '/', so converting to '\\' and lower-casing gives the same
			// key form as the lower-cased full paths stored elsewhere.
			string tofind = Path.Combine(basedir, path.Replace('/', '\\')).ToLower();
			lock (itemslock)
			{
				if (items.ContainsKey(tofind))
				{
					fi = items[tofind];
					items.Remove(tofind);
					fi.Close(true);
				}
			}
		}

		/// <summary>
		/// Returns null while the entry for this path is still in use. An abandoned entry is reused
		/// only if filetime and size both match; otherwise it is closed and replaced.
		/// </summary>
		public FileCacheItem getFileCacheItem(string fullpath, string path, long size, long filetime)
		{
			lock (itemslock)
			{
				FileCacheItem fi = null;
				// maybe it already exists
				if (items.ContainsKey(fullpath.ToLower()))
				{
					fi = items[fullpath.ToLower()];
					// still in use, not available
					if (!fi.isAbandoned())
					{
						return null;
					}
					// if it is abandoned, reuse it unless the conditions have changed
					if (fi.filetime != filetime || fi.desiredsize != size)
					{
						items.Remove(fullpath.ToLower());
						fi.Close(true);
						fi = new FileCacheItem(fullpath, path, size, filetime);
						items.Add(fullpath.ToLower(), fi);
					}
				}
				else
				{
					// create a new file cache item
					fi = new FileCacheItem(fullpath, path, size, filetime);
					items.Add(fullpath.ToLower(), fi);
				}
				return fi;
			}
		}
	}
}
