/*
 * Holds one phone's contacts or calendar events and replays them through the sync calls. The add,
 * put and remove methods edit items and record a pending change, 1 for changed and 2 for removed.
 * The sync method reports those changes and works through the returned change list. It records in
 * fids which PC entry id each phone id is paired with, and in answers what each send returned. It
 * clears the pending changes after a successful commit. Tests use the string indexer with a PC
 * entry id to read the phone item paired with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    /// <summary>
    /// Plays one phone's store of contacts (type 4) or calendar events (type 6) through the sync
    /// flow: it reports its changes since the last run, then applies the change list as a phone
    /// does (1 pair, 2 fetch the PC item, 3 send its own, 4 delete) and commits.
    /// </summary>
    class PhoneSync
    {
        /// <summary>
        /// Maps each phone id to the item struct it holds.
        /// </summary>
        public readonly Dictionary<long, object> items = new Dictionary<long, object>();
        /// <summary>
        /// Maps each phone id to the PC entry id it is paired with.
        /// </summary>
        public readonly Dictionary<long, string> fids = new Dictionary<long, string>();
        /// <summary>
        /// Maps each phone id to the fid returned the last time that item was sent.
        /// </summary>
        public readonly Dictionary<long, string> answers = new Dictionary<long, string>();
        /// <summary>
        /// Holds the changes pending since the last sync. A later put or remove of the same id
        /// overwrites the earlier entry, so each id is reported once.
        /// </summary>
        private readonly Dictionary<long, int> changes = new Dictionary<long, int>();
        private readonly string uid, kind, data, member;
        private readonly int type;
        /// <summary>
        /// Supplies ids both for add and for PC items fetched with an id of 0 or below, starting at
        /// 1.
        /// </summary>
        private long nextId = 1;

        public PhoneSync(AppHost app, string uid, int type)
        {
            Pairing.pair(app, uid);
            this.uid = uid;
            this.type = type;
            // kind names the Set and Delete calls, data names the Insert and Get calls, and member
            // names the struct field the item is wrapped in.
            kind = type == 4 ? "Contact" : "Event";
            data = type == 4 ? "Contact" : "CalEvent";
            member = type == 4 ? "contact" : "calevent";
        }

        public long add(object item)
        {
            long id = nextId++;
            put(id, item);
            return id;
        }

        public void put(long id, object item)
        {
            items[id] = item;
            changes[id] = 1;
        }

        public void remove(long id)
        {
            items.Remove(id);
            changes[id] = 2;
        }

        /// <summary>
        /// The phone id of the item paired with this PC entry id.
        /// </summary>
        public long idOf(string fid)
        {
            // Single throws unless exactly one phone id is paired with this fid.
            return fids.Single(f => f.Value == fid).Key;
        }

        public Dictionary<string, object> this[string fid]
        {
            // The item is returned as stored, so this works only for items held as string-keyed
            // dictionaries, such as those fetched from the PC.
            get { return (Dictionary<string, object>)items[idOf(fid)]; }
        }

        /// <summary>
        /// One sync run; returns the change list as (id, fid, action).
        /// </summary>
        public List<Tuple<long, string, int>> sync(int conflwin = 0)
        {
            var list = new List<Tuple<long, string, int>>();
            using (Phone p = new Phone())
            {
                long rid = Convert.ToInt64(p.callStruct("belratix.InitiateSyncRequest", new { uid, type, conflwin })["rid"]);
                // The events the phone holds or reports (0 starts without history); 700 allows deletes.
                if (type == 6) p.call("belratix.SetCalendarExtras", rid, items.Count + changes.Count, 700);
                p.call("belratix.InsertChangeItems", rid, changes.Select(c => new { id = c.Key, action = c.Value }).ToList());
                // Only ids with change 1 carry an item. Each is wrapped as an id plus the member
                // field and sent in one batched call.
                p.call("belratix.Insert" + data + "s", rid, changes.Where(c => c.Value == 1)
                    .Select(c => new Dictionary<string, object> { { "id", c.Key }, { member, items[c.Key] } }).ToList());
                p.call("belratix.CalculateChangeList", rid);
                int status = 0;
                // The wait ends on any non-zero status, and the assert then requires 1.
                AppHost.waitFor(() => (status = (int)p.call("belratix.GetRequestStatus", rid)) != 0);
                Assert.Equal(1, status);
                int n = (int)p.call("belratix.GetChangeListSize", rid);
                object[] chas = n == 0 ? new object[0] : (object[])p.call("belratix.GetChangeList", rid, 0, n - 1);
                foreach (Dictionary<string, object> cha in chas)
                {
                    long id = Convert.ToInt64(cha["id"]);
                    string fid = (string)cha["fid"];
                    int action = (int)cha["action"];
                    list.Add(Tuple.Create(id, fid, action));
                    if (action == 2)
                    {
                        // Action 2 with an id of 0 or below is an item new to the phone, so it
                        // gets the next phone id.
                        if (id <= 0) id = nextId++;
                        items[id] = ((Dictionary<string, object>)p.call("belratix.Get" + data, rid, fid))[member];
                    }
                    else if (action == 3)
                    {
                        // For action 3 the returned fid is kept in answers and also used for the
                        // pairing below.
                        fid = answers[id] = (string)p.call("belratix.Set" + kind, rid, cha, items[id]);
                    }
                    else if (action == 4)
                    {
                        // Action 4 drops the item and its pairing and skips PairItem.
                        items.Remove(id);
                        fids.Remove(id);
                        p.call("belratix.Delete" + kind, rid, cha);
                        continue;
                    }
                    // A send answered with ";del;" is neither recorded in fids nor paired.
                    if (fid == ";del;") continue;
                    fids[id] = fid;
                    // Actions 1 and 2, and any send not skipped above, end here: the fid is
                    // recorded and PairItem must return rid 0.
                    Assert.Equal(0L, Convert.ToInt64(p.callStruct("belratix.PairItem", rid, new { id, fid, action })["rid"]));
                }
                Assert.Equal(0L, Convert.ToInt64(p.callStruct("belratix.CommitRequest", rid)["rid"]));
            }
            // Pending changes are cleared only after the commit assert passes. A failed run leaves
            // them in place for the next call.
            changes.Clear();
            return list;
        }
    }
}
