/*
 * Base for requests whose state lasts across protocol calls: a progress counter and a last-access
 * time. Both are read and written under one lock, so different threads see consistent values.
 * Subclasses supply commit, abort and a display name.
 */
namespace BelraTix.Net {
    using System;
    using System.Net.Sockets;
    using System.Xml.Serialization;

    using BelraTix.Db;
    using BelraTix.Futil;
    using BelraTix.Model;
    using BelraTix.Outl;
    using BelraTix.Properties;

    using log4net;

    public abstract class ProtItem {

        private DateTime lastAccess;
        private int progression;
        private Object lo = new Object();

        public ProtItem () {
            lastAccess = DateTime.Now;
            progression = 0;
        }

        public void incProgress () {
            lock (lo) {
                progression++;
            }
        }

        public int Progression {
            get { lock (lo) { return progression; } }
            set { lock (lo) { progression = value; } }
        }

        public DateTime LastAccess {
            get { lock (lo) { return lastAccess; } }
            set { lock (lo) { lastAccess = value; } }
        }

        public void updateAccess () {
            LastAccess = DateTime.Now;
        }

        /// <summary>
        /// An item times out once more than one minute has passed since construction or the last
        /// updateAccess. For example, 61 seconds without access times it out, but 60 seconds does
        /// not.
        /// </summary>
        public virtual bool isTimedOut () {
            return (DateTime.Now - LastAccess).TotalMinutes > 1;
        }

        public abstract void commit ();
        public abstract void abort ();
        public abstract string getRequestName ();
    }
}
