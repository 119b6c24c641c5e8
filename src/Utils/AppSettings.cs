/*
 * Keeps application settings as a name-to-value table in one shared object, persisted with
 * BinaryFormatter to a file in the application folder. The static constructor builds the file path
 * and then loads the file, so the first use of the class replaces the shared instance with the
 * stored copy. If loading fails, Instance later creates an empty object instead. Table reads and
 * writes, load and save all lock the same static object, and callers change values through
 * Instance and then call save to write the whole object back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;

using BelraTix.Futil;

namespace BelraTix.Utils
{
    [Serializable]
    class AppSettings
    {
        /// <summary>
        /// Set by init; load and save both read it, so init must run first, which the static
        /// constructor ensures.
        /// </summary>
        static private String fullpath = null;
        static private AppSettings instance = null;
        /// <summary>
        /// One lock shared by the static file operations and every instance accessor.
        /// </summary>
        static public Object slock = new Object();

        private Hashtable settings = new Hashtable();
        static AppSettings()
        {
            init();
            load();
        }
        public AppSettings()
        {

        }

        public static void init()
        {
            fullpath = System.IO.Path.Combine(FileUtils.getApplicationFolder(), Constants.AppSettingsFileName);
        }
        #region Public Static Methods
        public static AppSettings Instance
        {
            get
            {
                // Still null when load found no file or failed, so the new object starts with an
                // empty table.
                if (instance == null)
                {
                    instance = new AppSettings();
                }
                return AppSettings.instance;
            }
        }

        public static void load()
        {
            lock (slock)
            {
                IFormatter formatter = null;
                Stream stream = null;
                try
                {
                    formatter = new BinaryFormatter();
                    // Any failure here, such as a missing file, is swallowed below and leaves
                    // instance unchanged.
                    stream = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    instance = (AppSettings)formatter.Deserialize(stream);
                }
                catch (Exception) { }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
        }

        public static void save()
        {
            lock (slock)
            {
                IFormatter formatter = null;
                Stream stream = null;
                try
                {
                    formatter = new BinaryFormatter();
                    // FileMode.Create truncates an existing file, so the whole settings object is
                    // rewritten on each save.
                    stream = new FileStream(fullpath, FileMode.Create, FileAccess.Write, FileShare.None);
                    formatter.Serialize(stream, AppSettings.Instance);
                }
                catch (Exception) { }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
        }
        #endregion

        #region Public Methods
        public object getSettings(String name) 
        {
            lock (slock)
            {
                if (settings == null)
                {
                    settings = new Hashtable();
                }

                if (!settings.ContainsKey(name))
                    return null;

                return settings[name];
            }
        }
        public bool getBool(String name, bool defaultval) 
        {
            lock (slock)
            {
                if ((settings == null) || !settings.ContainsKey(name))
                    return defaultval;

                // A stored value that is not a bool throws InvalidCastException here rather than
                // falling back to defaultval.
                return (bool)settings[name];
            }   
        }

        public String getString(String name, String defaultval)
        {
            lock (slock)
            {
                if ((settings == null) || !settings.ContainsKey(name))
                    return defaultval;

                return (String)settings[name];
            }
        }
        public void setSettings(String name, object value) {
            lock (slock)
            {
                if (settings == null)
                {
                    settings = new Hashtable();
                }
                // Hashtable.Add throws on an existing key, so the old entry is removed first; the
                // net effect is an overwrite.
                if (settings.ContainsKey(name))
                    settings.Remove(name);
                settings.Add(name, value);
            }
        }
        #endregion
    }
}
