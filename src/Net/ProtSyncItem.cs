/*
 * Shared base for sync requests. resolveSyncItem maps the request type number to a subclass, and
 * the constructor looks up the device id from the request uid. initCalcChangeList computes the
 * change actions on a background thread; success raises Progression by one, and failure sets
 * STATUS_ERROR. Callers then read the actions in slices through getChangeSubList and record each
 * handled action with pairItem, which rewrites SYNCLOG rows for this type and device. abort clears
 * state and sets a flag that checkabort turns into an exception; commit stamps the device's sync
 * time.
 */
namespace BelraTix.Net {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Xml.Serialization;

    using BelraTix.Db;
    using BelraTix.Futil;
    using BelraTix.Model;
    using BelraTix.Outl;
    using BelraTix.Properties;

    using log4net;

    public abstract class ProtSyncItem : ProtItem {
        public const int SYNCED = 0;
        public const int CHANGED = 1;
        public const int REMOVED = 2;

        private static readonly ILog log = LogManager.GetLogger ("ProtSyncItem");

        /// <summary>
        /// chitems holds ChItem entries for lookup by id and for attaching details. chactions stays
        /// null until the background calculation stores its result.
        /// </summary>
        protected SyncReqest sreq;
        protected List<ChItem> chitems;
        protected ChangeAction[] chactions;
        protected long deviceid;

        /// <summary>
        /// alock guards isaborted, which abort sets on one thread while the calculation thread
        /// reads it through checkabort.
        /// </summary>
        private Object alock = new Object ();
        protected bool isaborted;

        public bool IsAborted { get { lock (alock) { return isaborted; } } set { lock (alock) { isaborted = value; } } }

        // constructor 
        public ProtSyncItem (SyncReqest sreq) {
            this.sreq = sreq;
            chitems = new List<ChItem> ();
            deviceid = MModel.Instance.getDevice (sreq.uid).Id;
        }

        public long DeviceId { get { return deviceid; } }

        // The following actions are SHARED between PULL and PUSH requests

        public override void commit () {
            // Here commit only sets the device's sync time to now.
            MModel.Instance.updateDeviceSyncTimeToNow (deviceid);
        }

        public void checkabort () {
            if (IsAborted) {
                throw new AbortedException ();
            }
        }

        /// <summary>
        /// Clears the collected items, sets the request uid to null and sets the flag. A
        /// calculation that then calls checkabort gets an AbortedException, which
        /// _initCalcChangeList maps to STATUS_ERROR.
        /// </summary>
        public override void abort () {
            chitems.Clear ();
            sreq.uid = null;
            IsAborted = true;
        }

        public void insertChItem (ChItem chitem) {
            chitems.Add (chitem);
        }

        public void insertDetails (long id, Object details) {
            ChItem chit = getItemById (id);
            if (chit != null) {
                chit.details = details;
            }
        }

        public ChItem getItemById (long id) {
            // If ids repeat, the first matching item wins. No match gives null, and insertDetails
            // then does nothing.
            var matches = chitems.Where (chitem => chitem.id == id);
            if (matches.Count () != 0) {
                return matches.First ();
            } else {
                return null;
            }
        }

        protected void _initCalcChangeList (Object o) {
            // initCalcChangeList reads isSsl on the starting thread and passes it as the thread
            // argument. This worker writes it to SslServer.isSsl before the calculation runs.
            SslServer.isSsl = (Boolean)o;
            try {
                chactions = calculateChangeList ();
                // Success raises Progression by one, for example from 0 to 1. An abort sets
                // STATUS_ERROR without logging, and other failures are logged first.
                incProgress();
                log.Info ("change list calculated for " + getRequestName ());
            } catch (AbortedException aex) {
                Progression = SyncMain.STATUS_ERROR;
            } catch (Exception e) {
                Logger.logMessage (Logger.Severity.ERROR, e.Message);
                log.Error ("error calculateChangeList", e);
                Progression = SyncMain.STATUS_ERROR;

            }
        }

        public void initCalcChangeList () {
            // Returns at once. Callers follow the work through Progression and getChangeListSize,
            // which stays 0 until chactions is set.
            new Thread (new ParameterizedThreadStart (_initCalcChangeList)).Start (SslServer.isSsl);

        }

        public abstract ChangeAction[] calculateChangeList ();

        // wrappers for Outlook requests

        public virtual int getChangeListSize () {
            if (chactions == null) {
                return 0; // while change list is not yet calculated
            }
            return chactions.Length;
        }

        /// <summary>
        /// Both indexes are inclusive and clamped into range. For example, with 10 actions, asking
        /// for (8, 20) returns items 8 and 9. An empty list, or a start index past the end index,
        /// gives one action -1. Calling it before the list exists is not guarded.
        /// </summary>
        public ChangeAction[] getChangeSubList (int fromIndex, int toIndex) {
            int first = Math.Min (Math.Max (0, fromIndex), chactions.Length - 1);
            int last = Math.Min (Math.Max (0, toIndex), chactions.Length - 1);
            int count = last - first + 1;
            if (count <= 0 || chactions.Length == 0) {
                ChangeAction[] ret = new ChangeAction[1];
                ret [0].action = -1;
                return ret;
            }
            ChangeAction[] sub = new ChangeAction[count];
            Array.Copy (chactions, first, sub, 0, count);
            if (Logger.shouldlogsomething ()) {
                // The log shows the requested indexes, not the clamped ones, against the total
                // count.
                Logger.logMessage (Logger.Severity.MESSAGE, String.Format (Resources.process_changes, fromIndex, toIndex, chactions.Length));
            }
            return sub;
        }

        /// <summary>
        /// With a positive item id and a blank fid, every SYNCLOG row for this type, item id and
        /// device is deleted, and the version is not checked. With a positive id and a fid, the
        /// rows for that item id are deleted, the entry is also removed by fid, and a new row is
        /// inserted. For example, id 42, fid "A1" and version 3 leave the row (type, 42, 3, "A1",
        /// device). With an id of 0 or less, only the stored version for fid is updated. A negative
        /// version returns STATUS_ERROR with proterror.
        /// </summary>
        public OpResult pairItem (ChangeAction cha) {
            long ver = getVerForEntryId (cha.fid);
            if (cha.id > 0) {
                if (cha.fid.Trim ().Length == 0) {
                    // clean any pairing information when operation id delete or move
                    Dao.Instance.execNq ("DELETE FROM SYNCLOG WHERE TYPE=" + sreq.type + " AND IID='" + cha.id + "' AND DEVICEID=" + deviceid);
                } else {
                    if (ver < 0) {
                        return new OpResult (SyncMain.STATUS_ERROR, Resources.proterror);
                    }
                    // remove the synclog table entry containing it:
                    Dao.Instance.execNq ("DELETE FROM SYNCLOG WHERE IID=" + cha.id + " AND DEVICEID=" + deviceid + " AND TYPE=" + sreq.type);
                    if (cha.fid.Length > 0) {
                        Dao.Instance.deleteSyncLogItem (sreq.type, cha.fid, deviceid);
                    }
                    Dao.Instance.execInsert ("SYNCLOG",
                                             new String[] { "TYPE",
                                                "IID",
                                                "VER",
                                                "ENTRYID",
                                                "DEVICEID"},
                                             sreq.type,
                                             cha.id,
                                             ver,
                                             cha.fid,
                                             deviceid);
                }
            } else {
                if (ver < 0) {
                    return new OpResult (SyncMain.STATUS_ERROR, Resources.proterror);
                }
                Dao.Instance.updateSyncLogItem (ver, sreq.type, deviceid, cha.fid);
            }
            // postPairAction does nothing here. It runs after the table change and before the log
            // message.
            postPairAction (cha);
            if (Logger.shouldlogsomething () && cha.fid.Trim ().Length != 0 && ver >= 0) {
                Logger.logMessage (Logger.Severity.MESSAGE, Resources.item_pairing + " " + getItemDescr (cha.fid));
            }
            // A status of 0 with an empty message means success.
            return new OpResult (0, "");
        }

        public virtual void postPairAction (ChangeAction cha) { }

        public abstract long getVerForEntryId (String entryid);

        public string getOutlookUserAddress () {
            return OController.Instance.getOutlookUserAddress ();
        }

        public abstract String getItemDescr (String entryid);

        /// <summary>
        /// Types 1, 2, 3, 4 and 6 throw OutlookLessException while OController.LessMode is set.
        /// Types 5 and 10 are always served, and any other number throws NotSupportedException.
        /// </summary>
        public static ProtSyncItem resolveSyncItem (SyncReqest sreq) {
            switch (sreq.type) {
                case 1:
                    if (OController.LessMode) {
                        throw new OutlookLessException (Resources.outlook_less);
                    }
                    return new ProtNoteSyncItem (sreq);
                case 2:
                    if (OController.LessMode) {
                        throw new OutlookLessException (Resources.outlook_less);
                    }
                    return new ProtCategSyncItem (sreq);
                case 3:
                    if (OController.LessMode) {
                        throw new OutlookLessException (Resources.outlook_less);
                    }
                    return new ProtTaskSyncItem (sreq);
                case 4:
                    if (OController.LessMode) {
                        throw new OutlookLessException (Resources.outlook_less);
                    }
                    return new ProtContactSyncItem (sreq);
                case 5:
                    return new ProtFileSyncItem (sreq);
                case 6:
                    if (OController.LessMode) {
                        throw new OutlookLessException (Resources.outlook_less);
                    }
                    return new ProtCalSyncItem (sreq);
                case 10:
                    return new ProtTestSyncItem (sreq);
                default:
                    throw new NotSupportedException ();

            }
        }

        /// <summary>
        /// Only code inside ProtSyncItem can name this type. checkabort throws it, and
        /// _initCalcChangeList catches it.
        /// </summary>
        private class AbortedException : Exception {
            public AbortedException () { }
        }


        /// <summary>
        /// Holds an item id, an action (CHANGE_MODIFIED or CHANGE_REMOVED), and details that
        /// insertDetails attaches later.
        /// </summary>
        public class ChItem {
            public const int CHANGE_MODIFIED = 1;
            public const int CHANGE_REMOVED = 2;

            public long id;
            public int action;
            public Object details;

            public ChItem (long id, int action) {
                this.id = id;
                this.action = action;
            }
        }

    }
}
