/*
 * Builds and applies the change actions for a calendar sync with one device. calculateChangeList
 * loads the local events, compares them with the SYNCLOG rows stored for this request type and
 * device, and then with the remote change items in chitems. The result is a list of PUT, GET and
 * DELETELOCAL actions. Each action is then carried out through setCalEvent, getCalEvent,
 * deleteEvent and postPairAction. Those methods share the eventlist cache with OController and
 * keep SYNCLOG in step with it. calculateChangeList must run before the lookup methods, and
 * setExtras should run before calculateChangeList, because it supplies count and access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using System.Data.SQLite;

using BelraTix.Model;
using BelraTix.Utils;
using BelraTix.Db;
using BelraTix.Outl;
using BelraTix.Net;
using BelraTix.Forms;

namespace BelraTix.Net
{
    /// <summary>
    /// Calendar variant of ProtSyncItem; entry ids are local calendar ids, while iid and cha.id
    /// carry the id the event has on the other device.
    /// </summary>
    class ProtCalSyncItem : ProtSyncItem
    {
        private static readonly ILog log = LogManager.GetLogger("ProtCalSyncItem");

        /// <summary>
        /// Local events as loaded by the last calculateChangeList; null until then, and kept
        /// current by setCalEvent, deleteEvent and postPairAction.
        /// </summary>
        private List<CalEvent> eventlist;
        /// <summary>
        /// When 0, calculateChangeList wipes this device's SYNCLOG rows first, so every local event
        /// is then reported as changed.
        /// </summary>
        private int count;
        /// <summary>
        /// Below 700, calculateChangeList rewrites the actions so that nothing is deleted or
        /// overwritten on the remote device.
        /// </summary>
        private int access;

        public ProtCalSyncItem(SyncReqest sreq)
            : base(sreq)
        {
        }

        /// <summary>
        /// Left uncalled, both fields stay 0, which means history is cleared and the access rewrite
        /// is applied.
        /// </summary>
        public void setExtras(int count, int access)
        {
            this.count = count;
            this.access = access;
        }

        public override string getRequestName()
        {
            return Properties.Resources.request_synccal;
        }

        public override string getItemDescr(string entryid)
        {
            // An unknown entry id yields the placeholder event from getCalEvent, so its title is
            // used rather than an exception being thrown.
            return Ut.nz(getCalEvent(entryid, false).calevent.title);
        }

        /// <summary>
        /// Returns status -1 with a new SCalEvent(true) when the cache is not built or the entry id
        /// is unknown; otherwise returns status 0 with the cached event's SCalEvent. verbose only
        /// controls logging.
        /// </summary>
        public CalEventData getCalEvent(string entryid, bool verbose)
        {
            if (eventlist == null)
            {
                return new CalEventData(-1, new SCalEvent(true));
            }

            // If several cached events share an entry id, the first one in the list is used.
            IEnumerable<CalEvent> clist = eventlist.Where(calevent => calevent.entryid.Equals(entryid));
            CalEvent ev = clist.Count()==0 ? null : clist.First();            
                        
            if (ev == null) 
            {
                if (verbose)
                {
                    log.Error("request to get unknown event with entryid " + entryid);
                } 

                return new CalEventData(-1, new SCalEvent(true));
            }

            if (verbose)
            {
                Model.Logger.logMessage( Model.Logger.Severity.MESSAGE, string.Format(Properties.Resources.sending_calevent, ev.scalevent.title, ev.scalevent.getRealDtStartAsString())) ;
            }

            // For a recurrence child whose originaleventid is not yet set, the parent is found by
            // its entry id and its remote iid is written into the child. This changes the cached
            // event itself. If no parent is found, the event is still returned with status 0.
            if (ev.parentEvent != null && ev.scalevent.originaleventid <= 0)
            {
                clist = eventlist.Where(calevent => calevent.entryid.Equals(ev.parentEvent));
                CalEvent parent = clist.Count()==0 ? null : clist.First();
                if (parent != null)
                {
                    ev.scalevent.originaleventid = parent.iid;
                }
                else
                {
                    if (verbose)
                    {
                        log.Error("Protocol error, cannot find recurrent parent event for id " + ev.parentEvent + ", event title " + ev.scalevent.title);
                    }
                    if (verbose)
                    {
                        Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.proterror);
                    }
                }
            }

            return new CalEventData(0, ev.scalevent);
        }

        /// <summary>
        /// The version is the event's lastModificationTime, which is compared with the VER column
        /// of SYNCLOG; -1 means unknown or not loaded.
        /// </summary>
        public override long getVerForEntryId(string entryid) 
        {
            if (eventlist == null)
            {
                return -1;
            }

            var clist = eventlist.Where(calevent => calevent.entryid.Equals(entryid));
            CalEvent ev = clist.Count()==0 ? null : clist.First();

            if (ev == null)
            {
                return -1;
            }

            return ev.lastModificationTime;
        }

        /// <summary>
        /// After a pairing, stores the remote id in the cached event so that later recurrence
        /// children can resolve originaleventid from it. An id of 0 or less leaves the old iid in
        /// place.
        /// </summary>
        public override void postPairAction(ChangeAction cha)
        {
            var ievents = eventlist.Where(ievent => ievent.entryid.Equals(cha.fid));
            CalEvent ev = ievents.Count()==0 ? null : ievents.First();

            if (ev == null)
            {
                log.Warn("could not find calendar event with event id " + cha.fid);
                return;
            }

            if (cha.id > 0)
            {
                ev.iid = cha.id;
            }
        }

        /// <summary>
        /// Applies an incoming event. An empty fid creates the event, and any other fid changes
        /// that event. Returns the resulting entry id; "" when the change failed; or ";del;" when a
        /// creation could not be done. Other exceptions are logged and rethrown.
        /// </summary>
        public string setCalEvent(ChangeAction cha, SCalEvent calevent)
        {
            CalEvent ev = null;

            try
            {
                if (cha.fid == null || cha.fid.Length == 0)
                {
                    CalEvent parent = null;
                    // A positive originaleventid marks a recurrence exception, and its parent must
                    // already be cached with that iid. For example, originaleventid 42 needs a
                    // cached event whose iid is 42.
                    if (calevent.originaleventid > 0)
                    {
                        var parents = eventlist.Where(cevent => cevent.iid == calevent.originaleventid);
                        parent = parents.Count()==0 ? null : parents.First();
                        if (parent == null)
                        {
                            log.Error("Protocol error, cannot find recurrenct parent event for id " + calevent.originaleventid + ", event title " + calevent.title);
                            Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.proterror);
                            return ";del;";
                        }
                    }

                    // A failed creation is reported as ";del;" instead of propagating, so the
                    // caller treats the item as deleted.
                    try
                    {
                        ev = OController.Instance.createEvent(parent, calevent);
                    }
                    catch (Exception) {
                        return ";del;";
                    }
                    // Adding the new event keeps later lookups, such as a child whose parent was
                    // just created, able to find it.
                    eventlist.Add(ev);

                }
                else
                {
                    // changeEvent may return the same entry id, a new one, or ";del;", and each
                    // case updates SYNCLOG differently below.
                    ev = OController.Instance.changeEvent(cha.fid, calevent);
                    if (ev == null)
                    {
                        log.Warn("could not change event, stopping calendar sync, fid: " + cha.fid);
                        return "";
                    }

                    // If the entry id changed, the SYNCLOG row is moved. Changing fid "A" into
                    // entry id "B" deletes row A and inserts row B with cha.id and the new
                    // version. With ";del;" the old row is only deleted.
                    if (ev.entryid.Equals(";del;") || !cha.fid.Equals(ev.entryid))
                    {
                        Dao.Instance.deleteSyncLogItem(sreq.type, cha.fid, deviceid);
                    }

                    if (!cha.fid.Equals(ev.entryid) && !ev.entryid.Equals(";del;"))
                    {
                        Dao.Instance.execInsert("SYNCLOG", new string[] {"TYPE", "IID", "VER", "ENTRYID", "DEVICEID"}
                        , new Object[] {sreq.type, cha.id, ev.lastModificationTime, ev.entryid, deviceid});
                    }

                    var matches = eventlist.Where(ievent => ievent.entryid.Equals(cha.fid));
                    CalEvent cached = matches.Count()==0 ? null : matches.First();

                    // The cached copy takes the new version and entry id, so later lookups under
                    // the new id succeed.
                    if (cached != null && ev != null)
                    {
                        cached.lastModificationTime = ev.lastModificationTime;
                        cached.entryid = ev.entryid;

                        if (ev.parentEvent != null)
                        {
                            // For recurrence children, the parent's entry id is passed to
                            // updateSyncLogItem together with the event's id.
                            Dao.Instance.updateSyncLogItem(ev.id, sreq.type, deviceid, ev.parentEvent);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Model.Logger.logMessage(Model.Logger.Severity.ERROR, Properties.Resources.dberror);
                log.Error("error in setCalEvent", e);
                throw e;
            }

            // ev stays null only when none of the branches produced an event.
            if (ev == null)
            {
                return "";
            }
            else
            {
                return ev.entryid;
            }
        }

        public void deleteEvent(ChangeAction cha)
        {
            deleteEvent(cha, true);
        }

        /// <summary>
        /// The calendar delete happens only for cached events, but the SYNCLOG row for cha.fid is
        /// removed in every case. This lets a stale log entry be cleared even when no local event
        /// exists.
        /// </summary>
        public void deleteEvent(ChangeAction cha, bool sendifapplicable)
        {
            var ces = eventlist.Where(calevent => calevent.entryid.Equals(cha.fid));
            CalEvent ce = ces.Count()==0 ? null : ces.First();
            if (ce != null)
            {
                OController.Instance.deleteEvent(cha.fid, sendifapplicable);
                eventlist.Remove(ce);
            }
            Dao.Instance.deleteSyncLogItem(sreq.type, cha.fid, deviceid);
        }

        /// <summary>
        /// Produces the ordered list of actions in four passes. It first classifies local events
        /// against SYNCLOG as SYNCED, CHANGED or REMOVED. It then matches each remote change item
        /// and resolves conflicts with sreq.conflwin. Next it reports the local changes that are
        /// left, and last it applies the access restriction.
        /// </summary>
        public override ChangeAction[] calculateChangeList()
        {
            List<ChangeAction> rv = new List<ChangeAction>();

            // Two lists are built from the same CalEvent objects. events is the working list that
            // gains stubs and loses matched items, while eventlist keeps the full set for later
            // lookups; changes to action or iid show through both.
            List<CalEvent> events = new List<CalEvent>(OController.Instance.getEvents(false, this));
            eventlist = new List<CalEvent>(events);

            // Defaults to CHANGED, so an event with no SYNCLOG row counts as a new local change
            // that is sent to the remote.
            foreach (CalEvent calevent in events)
            {
                calevent.action = ProtSyncItem.CHANGED;
            }

            if (count == 0) // clean old history
            {
                Dao.Instance.deleteSyncLogItems(sreq.type, deviceid);
            }

            using (SQLiteConnection conn = Dao.Instance.getConn())
            {
                SQLiteCommand cmd = new SQLiteCommand(
                    "SELECT * FROM SYNCLOG WHERE TYPE=@type AND DEVICEID=@deviceid", conn);
                cmd.Parameters.AddWithValue("@type", sreq.type);
                cmd.Parameters.AddWithValue("@deviceid", deviceid);
                SQLiteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    long id = reader.GetInt64(0); // id is of synclog
                    // Columns are read by position: 2 is the remote id, 3 the stored version and 4
                    // the entry id. This depends on the SYNCLOG column order.
                    long iid = reader.GetInt64(2);
                    long ver = reader.GetInt64(3);
                    string entryid = reader.GetString(4);
                    var cevents = events.Where(calevent => calevent.entryid.Equals(entryid));
                    CalEvent ev = cevents.Count()==0 ? null : cevents.First();

                    // A logged entry with no local event was deleted here since the last sync. A
                    // REMOVED stub carrying the log id and remote iid stands in for it.
                    if (ev == null)
                    {
                        CalEvent calevent = new CalEvent();
                        calevent.id = id;
                        calevent.iid = iid;
                        calevent.entryid = entryid;
                        calevent.action = ProtSyncItem.REMOVED;
                        events.Add(calevent);
                    }
                    else 
                    {
                        if (ev.action == ProtSyncItem.REMOVED) // delete, do nothing because we have already prepared that for sending
                        {
                            // skip 
                        }
                        else
                        {
                            ev.id = id;
                            ev.iid = iid;
                            // For example, a stored version of 100 against a current 120 gives
                            // CHANGED; equal values give SYNCED.
                            if (ver != ev.lastModificationTime)
                            {
                                ev.action = ProtSyncItem.CHANGED; // change
                            }
                            else
                            {
                                ev.action = ProtSyncItem.SYNCED; // no change
                            }
                        }
                    }

                }

                reader.Close();
            }

            foreach (ProtSyncItem.ChItem chitem in chitems)
            {
                // Remote items are matched to local events by remote id, which is known only for
                // events read from SYNCLOG or set by postPairAction.
                var matches = events.Where(calevent => calevent.iid == chitem.id);
                CalEvent ievent = matches.Count()==0 ? null : matches.First();

                if (ievent == null) // event do not exist at target device
                {
                    CalEvent propEv = chitem.details as CalEvent;

                    CalEvent lookalike = null;
                    // find local event equal to remote event, but not on remote
                    bool isexception = false;
                    // Remote items that carry an originaleventid are recurrence exceptions, and
                    // rvAdd places their actions after all the others.
                    if (propEv != null && propEv.scalevent.originaleventid > 0)
                    {
                        isexception = true;
                    }
                    if (propEv != null)
                    {
                        // An id of 0 means the event has no SYNCLOG row. An unpaired, non-deleted
                        // local event equal by equalsTc is paired with the remote one instead of
                        // making a duplicate.
                        var lookalikes = events.Where(calevent => calevent.equalsTc(propEv) && (calevent.action != ProtSyncItem.REMOVED) && (calevent.id == 0));
                        lookalike = lookalikes.Count()==0 ? null : lookalikes.First();                        
                    }

                    if (lookalike == null)
                    {
                        if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) // change
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, "", ChangeAction.ACTION_PUT), isexception); // create
                        }
                        else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED) // delete
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, "", ChangeAction.ACTION_DELETELOCAL), false);
                        }

                    }
                    else 
                    { // event do not exist at host device either, but simillar event exist
                        if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) // change
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, lookalike.entryid, ChangeAction.ACTION_UPDATE), isexception); // change
                            // Removing the lookalike keeps the final loop from also emitting a GET
                            // for it.
                            events.Remove(lookalike);
                        }
                        else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED) // delete
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, "", ChangeAction.ACTION_DELETELOCAL), false); // nothing to do
                        }
                    }
                }
                else  // event exist at target device
                {
                    // A ';' in the entry id is taken as a recurrence exception when ordering
                    // actions.
                    bool isexcep = ievent.entryid.Contains(';');                    
                    if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) // change
                    {
                        if (ievent.action == ProtSyncItem.SYNCED) // no change
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_PUT), isexcep); // change
                        }
                        else if (ievent.action == ProtSyncItem.CHANGED) // change on the other device
                        {
                            // Both sides changed: CONFLICT_P applies the remote version here
                            // (PUT), and otherwise the local version is sent (GET).
                            if (sreq.conflwin == ProtSyncRequest.CONFLICT_P) // target
                            {
                                rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_PUT), isexcep); // change
                            }
                            else // this device                        
                            {
                                rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_GET), isexcep); // change here 
                            }
                        }
                        else if (ievent.action == ProtSyncItem.REMOVED) // event is deleted on the other device
                        {
                            if (sreq.conflwin == ProtSyncRequest.CONFLICT_P) // target device will win
                            {
                                // Remote changed and local deleted, with the remote side winning:
                                // the stale local record is cleared, and a PUT with an empty fid
                                // recreates the event here.
                                rvAdd(rv, new ChangeAction(0, ievent.entryid, ChangeAction.ACTION_DELETELOCAL), false);
                                rvAdd(rv, new ChangeAction(chitem.id, "", ChangeAction.ACTION_PUT), isexcep); // create again here
                            }
                            else // this device - change on target device should be verified, because this event is changed on this device
                            {
                                rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_DELETELOCAL), false); // deleted on target device
                            }
                        }
                    }
                    else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED) // delete
                    {
                        if (ievent.action == ProtSyncItem.SYNCED) // no change
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_DELETELOCAL), false); // delete
                        }
                        else if (ievent.action == ProtSyncItem.CHANGED) // change on the other device but delete here
                        {
                            if (sreq.conflwin == ProtSyncRequest.CONFLICT_P) // target device will win
                            {
                                rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_DELETELOCAL), false);
                            }
                            else // this device will win
                            {
                                rvAdd(rv, new ChangeAction(chitem.id, "", ChangeAction.ACTION_DELETELOCAL), false);
                                rvAdd(rv, new ChangeAction(0, ievent.entryid, ChangeAction.ACTION_GET), isexcep); // resend
                            }
                        }
                        else if (ievent.action == ProtSyncItem.REMOVED) // already deleted
                        {
                            rvAdd(rv, new ChangeAction(chitem.id, ievent.entryid, ChangeAction.ACTION_DELETELOCAL), false); // nothing to do
                        }
                    }

                    // Matched events are dropped so the following loop sees only local changes
                    // that have no remote counterpart.
                    events.Remove(ievent);

                }
            }

            // Leftover CHANGED events become GET actions, and REMOVED stubs become DELETELOCAL
            // actions carrying their remote iid. As in rvAdd, exceptions are appended and all
            // other actions are put at the front.
            foreach (CalEvent ievent in events)
            {
                if (ievent.action == ProtSyncItem.SYNCED) // ignore not changed
                {
                    continue;
                }

                if (ievent.entryid.Contains(';') || ievent.scalevent.originaleventid > 0)
                {
                    rv.Add(new ChangeAction(ievent.iid, ievent.entryid, ievent.action == ProtSyncItem.CHANGED ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
                }
                else
                {
                    rv.Insert(0, new ChangeAction(ievent.iid, ievent.entryid, ievent.action == ProtSyncItem.CHANGED ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
                }
            }

            // With limited access, nothing is created or deleted here on the remote's behalf. A
            // PUT with an empty fid becomes DELETELOCAL, and any other PUT becomes GET, so the
            // local version is sent back. A DELETELOCAL that carries fid "X" loses its fid, and a
            // GET for "X" with id 0 is appended.
            if (access < 700) // cannot delete (on remote device), translate that to change (fill in empty details)
            {
                for (int i = 0; i < rv.Count; i++)
                {
                    if (rv[i].action == ChangeAction.ACTION_PUT) // local change
                    {
                        if (rv[i].fid.Length == 0)
                        {
                            ChangeAction cha = rv[i];
                            cha.action = ChangeAction.ACTION_DELETELOCAL; // delete
                            rv[i] = cha;
                        }
                        else
                        {
                            ChangeAction cha = rv[i];
                            cha.action = ChangeAction.ACTION_GET; // remote change
                            rv[i] = cha;
                        }
                    }
                    else if (rv[i].action == ChangeAction.ACTION_DELETELOCAL && rv[i].fid.Length != 0) // remote delete (which never happen, but in case of)
                    {
                        ChangeAction cha = rv[i];
                        string fid = cha.fid;
                        cha.fid = "";
                        rv[i] = cha;

                        cha = new ChangeAction();
                        cha.action = ChangeAction.ACTION_GET; // remote change
                        cha.fid = fid;
                        cha.id = 0;
                        rv.Add(cha);
                    }
                }
            }            

            return rv.ToArray();
        }

        /// <summary>
        /// Exceptions are appended and other actions are inserted at index 0. Non-exception actions
        /// therefore come first, in reverse order of addition, followed by exceptions in order of
        /// addition.
        /// </summary>
        protected void rvAdd(List<ChangeAction> rv, ChangeAction cha, bool isexcept)
        {
            if (isexcept)
            {
                rv.Add(cha);
            }
            else
            {
                rv.Insert(0, cha);
            }
        }
    }
}
