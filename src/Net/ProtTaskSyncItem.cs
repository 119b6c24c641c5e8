using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data.SQLite;

using BelraTix.Model;

using BelraTix.Properties;

using BelraTix.Db;

using BelraTix.Outl;

using BelraTix.Utils;
using BelraTix.Forms;
using log4net;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BelraTix.Net {
    /**
     * Task item sync provider!
     * 
     * implements all the necessary sync provider methods!
     * takes the local entries, compares to own sync service data base
     * then compares for differences with local database (the one in the client, oulook!)
     * determines if to send new entries, changes or remoe tasks from client!
     * 
     * */
    class ProtTaskSyncItem : ProtSyncItem {

        private static readonly ILog log = LogManager.GetLogger("ProtTaskSyncItem");
        /**
         * returns this type of item description
         * */
        public override String getRequestName()
        {
            return Resources.request_synctasks;
        }

        private List<Task> tasklist;
        
        /**
         * ctor - does nothing but initialize fields
         * */
        public ProtTaskSyncItem (SyncReqest sreq) : base (sreq) 
        {
            
        }


        /**
         * determine whether a specified task is at the head of its chain
         * */
        public bool isHead (Task t) {
            // Occurrences sharing a conversation index are treated as one series.
            IEnumerable<Task> series = from task in tasklist where task.taskdata.conversationIndex.Equals (t.taskdata.conversationIndex) select task;
			
            // For regenerating tasks the head is decided by the deadocur flag alone, not by due
            // dates.
            if (t.taskdata.rregenerate == 1) {
                return !t.deadocur;
            }
            DateTime taskDate = DateUtils.StringToDate(t.taskdata.duedate);
            // A recurring open task is the head only when no task in its series has a later due
            // date; completed or non-recurring tasks are never heads.
            if (t.taskdata.isrecurring == 1 && t.taskdata.status != (int) Outlook.OlTaskStatus.olTaskComplete) {
                bool ret = true;
                foreach (Task other in series) {
                    DateTime otherDate = DateUtils.StringToDate(other.taskdata.duedate);
                    if (otherDate > taskDate) {
                        ret = false;
                        break;
                    }
                }
                return ret;
            } else {
                return false;
            }
        }

        /**
         * gets item description
         * */
        public override String getItemDescr (String entryid) {
            TaskData data = getTask (entryid, false);
            if (data.opresult >= 0) {
                return Ut.nz (data.task.subject);
            } else {
                return "";
            }
        }


        /**
         * gets task desscription
         * Used to transfer the local task to sync client - create or update
         * */
        public TaskData getTask (String entryid, bool verbose) 
        {
            if (tasklist == null) 
            {
                // Result code -1 means the task is unknown or the list is not loaded yet; callers
                // test opresult for a value of at least 0.
                return new TaskData (-1, new STask ());
            }
            IEnumerable<Task> li = from task in tasklist where task.entryid.Equals (entryid) select task;
            Task t = li.Count () == 0 ? null : li.First ();
            if (t == null) 
            {
                return new TaskData (-1, new STask ());
            }
            if (isHead (t)) {
                // parid is overwritten with a head flag here, 1 for head and 0 otherwise, before
                // the data is sent.
                t.taskdata.parid = 1;
            } else {
                t.taskdata.parid = 0;
            }
            if (verbose) 
            {
                Logger.logMessage (Logger.Severity.MESSAGE, String.Format(Resources.sending_task, t.taskdata.subject));
            }
            return new TaskData (0, t.taskdata);
        }


        /**
         * sets an array of recordds, that were received 
         * from the client to local database 
         * (side effect of the sync process)
         * */
        public String setTask (ChangeAction cha, STask task) {
            Task t = null;
            // An empty fid means the client item has no local counterpart yet, so a new task is
            // created.
            if (cha.fid.Length == 0) 
            {
                //creating task
                try {
                    t = OController.Instance.createTask (task);
                } catch (Exception e) {
                    log.Error ("could not setTask, returning null", e);
                    // Null tells the caller the write failed; an empty string means the task
                    // changed while being written.
                    return null;
                }
                tasklist.Add (t);
            } else {
                //updating task
                try {
                    t = OController.Instance.changeTask (cha.fid, task);
                } catch (Exception e) {
                    log.Error ("could not changeTask, returning null", e);
                    return null;
                }
                IEnumerable<Task> li = from itask in tasklist where itask.entryid.Equals (cha.fid) select itask;
                Task old = li.Count () == 0 ? null : li.First ();
                if (old != null) 
                {
                    old.lastModificationTime = t.lastModificationTime;
                }
                // If saving gave the task a new entry id or altered it, the old list entry and its
                // synclog row are replaced by a freshly read task.
                if (!cha.fid.Equals (t.entryid) || t.changed) 
                {
                    //creating a new task on the server if the entryid changed
                    tasklist.Remove (old);
                    Task fresh = null;
                    try {
                        fresh = OController.Instance.getTask (t.entryid);                    
                    } catch (Exception e) {
                        log.Error ("could not getTask, returning null", e);
                        return null;
                    }
                    fresh.entryid = t.entryid;
                    // Deleting uses cha.fid, the old entry id, so the stale synclog row is
                    // removed.
                    deleteTask (cha);
                    tasklist.Add (fresh);
                }
            }
            if (t == null || t.changed) {
                return "";
            } else {
                return t.entryid;
            }
        }

        /**
         * Deletes a task from the outl client and from the db
         * */
        public void deleteTask (ChangeAction cha) {
            IEnumerable<Task> li = from task in tasklist where task.entryid.Equals (cha.fid) select task;
            Task t = (li.Count () == 0) ? null : li.First ();
            if (t != null) 
            {
                OController.Instance.deleteTask (cha.fid);
            }
            // The synclog row goes even when the task is no longer in the list, so a later sync
            // does not report it as deleted again.
            Dao.Instance.deleteSyncLogItem (sreq.type, cha.fid, deviceid);
        }

        /**
         * algorithm to calculate the differences and make a list of update/create/delete requests!
         * */



         public override ChangeAction[] calculateChangeList ()
        {
            List<ChangeAction> actions = new List<ChangeAction> ();

            //initialize server instance of entries to sync with!
            List<Task> tasks = new List<Task>(OController.Instance.getTasks(this));
            // The copy lets tasks shrink as matches are consumed below while tasklist keeps every
            // local task for later lookups by entry id.
            tasklist = new List<Task>(tasks);

            //all items are to be synced at the beginning
            foreach (Task task in tasks)
            { 
                // Every local task starts as changed; only a synclog row with a matching version
                // downgrades it to synced, so tasks never synced before are sent as new.
                task.action = ProtSyncItem.CHANGED;
            }

            //map to store series of occured activities
            HashSet<Int64> replacedSeries = new HashSet<Int64>();
            Dictionary<Int64, DateTime> latestClientDue = new Dictionary<Int64,DateTime>();

            //for each task in the syncitems database, compare with the local instance (to set up entries in tasks for comparison)
            using (SQLiteConnection con = Dao.Instance.getConn())
            {
                using (SQLiteDataReader r = getSyncLogReader(con))
                {
                    while (r.Read())
                    {
                        // Columns are read by position: 0 is the log id, 2 the client item id, 3
                        // the stored version and 4 the entry id, so the SYNCLOG column order must
                        // not change.
                        Int64 id = r.GetInt64(0);
                        Int64 iid = r.GetInt64(2);
                        Int64 ver = r.GetInt64(3);
                        string entryid = r.GetString(4);

                        //now search the local version of data for that entry
                        IEnumerable<Task> li = from itask in tasks where itask.entryid.Equals (entryid) select itask;
                        Task t = li.Count() == 0 ? null : li.First ();
                        // A logged entry with no local task was deleted here since the last sync;
                        // a placeholder carrying the logged ids stands in so the client side can
                        // be told to remove it.
                        if (t == null)
                        {
                            //the task doesnt exist
                            Task placeholder = new Task(new STask (true));
                            placeholder.id = id;
                            placeholder.iid = iid;
                            placeholder.entryid = entryid;

                            placeholder.action = ProtSyncItem.REMOVED;
                            tasks.Add(placeholder);
                            continue;
                        }

                        //if not deleted, compare the stamp
                        if (t.action != ProtSyncItem.REMOVED)
                        {
                            t.id = id;
                            t.iid = iid;
                            // The stored version is the modification time recorded at the last
                            // sync; any difference means the local task was edited since then.
                            if (ver != t.lastModificationTime)
                            {
                                t.action = ProtSyncItem.CHANGED;
                            }
                            else
                            {
                                t.action = ProtSyncItem.SYNCED;
                            }
                        }
                    }

                }
            }

            //update the list with instances from client
            foreach (ProtSyncItem.ChItem chitem in chitems)
            {
                Task clientTask = chitem.details as Task;
                if (clientTask != null && clientTask.taskdata.isrecurring == 1)
                {
                    // For each recurring series, keep the latest due date the client reported, so
                    // a local occurrence can be checked against the newest one on the client.
                    if (latestClientDue.ContainsKey (clientTask.taskdata.parid))
                    {
                        //if exists, take the later of them
                        DateTime dueDate = DateUtils.StringToDate(clientTask.taskdata.duedate);
                        if (latestClientDue[clientTask.taskdata.parid] < dueDate)
                        {
                            latestClientDue[clientTask.taskdata.parid] = dueDate ;
                        }
                    }
                    else
                    {
                        latestClientDue[clientTask.taskdata.parid] = DateUtils.StringToDate(clientTask.taskdata.duedate);
                    }
                    
                }
            }


            //now iterate over all client instances in the idset
            //and remote instances
            //we will generate the change action list
            foreach (ChItem chitem in chitems)
            {
                
                //get corresponding task from the list
                IEnumerable<Task> li = from task in tasks where task.iid == chitem.id select task;
                // Client items are matched to local tasks through the client id recorded in the
                // synclog, not by entry id.
                Task t = li.Count () == 0 ? null : li.First ();

                //if null, the task at that entryid doesnt exist
                //if we've sent a task, there it exists
                if (t == null)
                {             
                    Task clientTask = chitem.details as Task;
                    //find a suitable item - similar with the task from client supplied 
                    //(sent while this is running, previously deleted task, whatever)
                    Task lookalike = null;
                    if (clientTask != null)
                    {
                        // With no synclog match, look for an unlogged, not removed local task with
                        // equal content, so a task created on both sides is paired instead of
                        // duplicated.
                        IEnumerable<Task> lookalikes = from task in tasks where (task.equalsTc (clientTask)) && task.action != ProtSyncItem.REMOVED && task.id == 0  select task;
                        lookalike = lookalikes.Count () == 0 ? null : lookalikes.First ();
                    }
                    //if the parid is in replacedSeries - it means that another series of the same condition-recurring occurred, but has it's head on the client
                    //hence delete it here
                    if (clientTask != null && replacedSeries.Contains (clientTask.taskdata.parid))
                    {
                        //remove the lookalike task, because we know that our client already has an entry for similar task

                        lookalike = null;
						chitem.action = ProtSyncItem.REMOVED;
                    }

                    if (lookalike == null)
                    {
                        //if there is no task - send an add request
                        if (chitem.action == ProtSyncItem.CHANGED)
                        {
                            actions.Add (new ChangeAction (chitem.id, "", ChangeAction.ACTION_PUT));
                        } 
                        else if (chitem.action == ProtSyncItem.REMOVED)
                        {
                            actions.Add (new ChangeAction (chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                        }
                    }                    
                    else 
                    {
                        if (chitem.action == ProtSyncItem.CHANGED)
                        {
                            actions.Add (new ChangeAction (chitem.id, lookalike.entryid, ChangeAction.ACTION_UPDATE));
                            
                            // Removing the paired task keeps it from being matched again and from
                            // being sent again as new in the final loop.
                            tasks.Remove (lookalike);
                        }
                        else if (chitem.action == ProtSyncItem.REMOVED)
                        {
                            actions.Add (new ChangeAction (chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                        }
                    }
                }
                else 
                {
                    //if the tasks exist, only make a change request
                    Task clientTask = chitem.details as Task;

                    //is this a new instance occurrence that has a head on the client?
                    bool newSerieFound = false;
                    // latestClientDue holds only parid values of recurring client items, so
                    // clientTask must be recurring before its parid is looked up.
                    if (clientTask != null && clientTask.taskdata.order < 0 && clientTask.taskdata.isrecurring == 1 &&
                        isHead (t) && DateUtils.StringToDate (t.taskdata.duedate) >= latestClientDue[clientTask.taskdata.parid])
                    {
                        newSerieFound = true;
                        replacedSeries.Add (clientTask.taskdata.parid);                        
                    }

                    // A newer local occurrence replaces the client's one: the client copy is
                    // removed and the local task sent as new.
                    if (newSerieFound)
                    {
                        //newSerieFound - delete the client instance
                        actions.Add (new ChangeAction (chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                        //and create a new one
                        actions.Add (new ChangeAction (0, t.entryid, ChangeAction.ACTION_GET));
                    }
                    else if (chitem.action == ProtSyncItem.CHANGED)
                    {
                        if (t.action == ProtSyncItem.SYNCED)
                        {
                            //add only
                            actions.Add (new ChangeAction (chitem.id, t.entryid, ChangeAction.ACTION_PUT));
                        }
                        else if (t.action == ProtSyncItem.CHANGED)
                        {
                            //one made a change, the other - too
                            if (sreq.conflwin == ProtSyncRequest.CONFLICT_P)
                            {
                                actions.Add (new ChangeAction (chitem.id, t.entryid, ChangeAction.ACTION_PUT));
                            }
                            else
                            {
                                actions.Add (new ChangeAction (chitem.id, t.entryid, ChangeAction.ACTION_GET));
                            }
                        }
                        else if (t.action == ProtSyncItem.REMOVED)
                        {
                            if (sreq.conflwin == ProtSyncRequest.CONFLICT_P)
                            {
                                // Client wins over a local delete: the local entry is dropped and
                                // the client item is brought in again.
                                actions.Add (new ChangeAction (0, t.entryid, ChangeAction.ACTION_DELETELOCAL));
                                actions.Add (new ChangeAction (chitem.id, "", ChangeAction.ACTION_PUT));
                            }
                            else
                            {
                                actions.Add (new ChangeAction (chitem.id, t.entryid, ChangeAction.ACTION_DELETELOCAL));
                            }
                        }
                    }
                    else if (chitem.action == ProtSyncItem.REMOVED)
                    {
                        if (t.action == ProtSyncItem.SYNCED)
                        {
                            //remove only
                            actions.Add (new ChangeAction (chitem.id, t.entryid, ChangeAction.ACTION_DELETELOCAL));
                            
                        }
                        else if (t.action == ProtSyncItem.CHANGED)
                        {
                            //one made a change, the other removed
                            if (sreq.conflwin == ProtSyncRequest.CONFLICT_P)
                            {
                                actions.Add (new ChangeAction (chitem.id, t.entryid, ChangeAction.ACTION_DELETELOCAL));
                            }
                            else
                            {
                                // Local wins over a client delete: the client entry is dropped and
                                // the local task is sent again as new.
                                actions.Add (new ChangeAction (chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                                actions.Add (new ChangeAction (0, t.entryid, ChangeAction.ACTION_GET));
                            }
                        }
                        else if (t.action == ProtSyncItem.REMOVED)
                        {
                            actions.Add(new ChangeAction(chitem.id, t.entryid, ChangeAction.ACTION_DELETELOCAL));
                        }
                    }

                    // Consumed tasks leave the list so the final loop sees only tasks the client did
                    // not mention.
                    tasks.Remove (t);
                }
            }

            //in tasks are the
            //tasks that didnt exist in the sent list
            foreach (Task t in tasks)
            {
                // Remaining tasks are local only: changed ones are sent to the client, removed
                // placeholders produce deletions using the logged client id.
                if (t.action != ProtSyncItem.SYNCED)
                {
                    actions.Add (new ChangeAction (t.iid, t.entryid, t.action == ProtSyncItem.CHANGED ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
                }
            }

            return actions.ToArray ();
        }

        /**
         * Reads the synclog entries of this item type and device
         * */
        private SQLiteDataReader getSyncLogReader (SQLiteConnection con)
        {
            // Rows are limited to this request type and device, so each device keeps its own sync
            // history.
            SQLiteCommand cmd = new SQLiteCommand ("SELECT * FROM SYNCLOG WHERE TYPE=@type AND DEVICEID=@deviceid", con);
            cmd.Parameters.AddWithValue ("@type", sreq.type);
            cmd.Parameters.AddWithValue ("@deviceid", deviceid);
            SQLiteDataReader r = cmd.ExecuteReader ();
            // With its reader open, the command is released when the reader is closed.
            cmd.Dispose ();
            return r;
        }

        /**
         * Obtains the corresponding task version which has a specific entry id
         * */
        public override long getVerForEntryId (string entryid)
        {
            if (tasklist == null)
            {
                // -1 marks an unknown entry or a list not loaded yet by calculateChangeList.
                return -1;
            }

            IEnumerable<Task> li = from task in tasklist where task.entryid.Equals(entryid) select task;
            Task t = li.Count () == 0 ? null : li.First ();
            if (t == null)
            {
                return -1;
            }

            return t.lastModificationTime;            
        }

    }
}
