/*
 * Drives note (type 1), category (type 2) and task (type 3) syncs through the phone's call
 * sequence against the running program. Each phone's store is modelled as a dictionary from id to
 * struct. The sync helper performs one full request: initiate, report changes, calculate, poll the
 * status, read the change list, act on and pair each entry, then commit. It returns the actions so
 * tests can assert which way each item travelled. Other tests check how conflwin resolves
 * conflicts, category colours, task recurrence fields, the user address read from the
 * configuration file, and the reduced answers while OController.LessMode is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BelraTix.Model;
using BelraTix.Net;
using BelraTix.Outl;
using BelraTix.Properties;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    /// <summary>
    /// Notes, categories and tasks synced as the phone does it, against the program and its
    /// Outlook stand-in; the Outlook user's address.
    /// </summary>
    [Collection("App")]
    public class OutlookSyncTests
    {
        private readonly AppHost app;

        public OutlookSyncTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// One sync of the given type as a phone holding `items` (id to struct): reports the ids in
        /// `changed` as modified (or removed when no longer in `items`), then carries out the PC's
        /// change list on `items` and commits. Returns the actions as "action:id".
        /// </summary>
        private static List<string> sync(string uid, int type, int conflwin, Dictionary<long, object> items, params long[] changed)
        {
            // The type picks the method name suffix: 1 gives Note, 2 Category, and any other value
            // Task.
            string kind = type == 1 ? "Note" : type == 2 ? "Category" : "Task";
            var done = new List<string>();
            using (Phone p = new Phone())
            {
                long rid = Convert.ToInt64(p.callStruct("belratix.InitiateSyncRequest", new { uid, type, conflwin })["rid"]);
                Assert.True(rid > 0);
                // A changed id is reported as action 1 if the phone still holds it and as action 2
                // if it was removed. The call must return 0.
                Assert.Equal(0, p.call("belratix.InsertChangeItems", rid, changed.Select(id => new { id, action = items.ContainsKey(id) ? 1 : 2 }).ToArray()));
                // Only ids still held are sent with their struct, because removed ids have none.
                foreach (long id in changed.Where(items.ContainsKey)) p.call("belratix.Insert" + kind, rid, id, items[id]);
                p.call("belratix.CalculateChangeList", rid);
                int status = 0;
                // Polling stops on either 1 or -1, and the assert then requires 1. A failed
                // calculation therefore fails the test at once instead of running into the wait
                // timeout.
                AppHost.waitFor(() => Math.Abs(status = (int)p.call("belratix.GetRequestStatus", rid)) == 1);
                Assert.Equal(1, status);
                int n = (int)p.call("belratix.GetChangeListSize", rid);
                // An empty list, or a range whose start lies past its end, gives the -1 marker.
                if (n != 1) Assert.Equal(-1, ((Dictionary<string, object>)((object[])p.call("belratix.GetChangeList", rid, n - 1, 0)).Single())["action"]);
                // With n == 1 the marker check above is skipped, because the range 0..0 is valid.
                // With n == 0 no list is requested at all.
                object[] list = n == 0 ? new object[0] : (object[])p.call("belratix.GetChangeList", rid, 0, n - 1);
                foreach (Dictionary<string, object> ca in list)
                {
                    long id = Convert.ToInt64(ca["id"]);
                    string fid = (string)ca["fid"];
                    int action = (int)ca["action"];
                    done.Add(action + ":" + id);
                    // The assertions below read action 2 as fetched from the PC, 3 as sent to it
                    // and 4 as deleted on the phone. An id of 0 means the phone has no item yet,
                    // so the next free id is used. That is max + 1, or 1 on an empty store, since
                    // DefaultIfEmpty gives 0.
                    if (action == ChangeAction.ACTION_GET)
                    {
                        var d = p.callStruct("belratix.Get" + kind, rid, fid);
                        Assert.Equal(0L, Convert.ToInt64(d["opresult"]));
                        if (id == 0) id = items.Keys.DefaultIfEmpty().Max() + 1;
                        // Tasks come back wrapped under the "task" key, while notes and categories
                        // are the returned struct itself.
                        items[id] = type == 3 ? d["task"] : d;
                    }
                    else if (action == ChangeAction.ACTION_PUT)
                    {
                        // The phone item is sent, and the PC entry id it was stored under comes
                        // back. That id is used for the pairing below.
                        fid = (string)p.call("belratix.Set" + kind, rid, ca, items[id]);
                        Assert.NotEqual("", fid);
                    }
                    else if (action == ChangeAction.ACTION_DELETELOCAL)
                    {
                        // A delete with id 0 has no phone item to pair, so it skips PairItem. Any
                        // other id is paired with an empty fid.
                        items.Remove(id);
                        Assert.Equal(0, p.call("belratix.Delete" + kind, rid, ca));
                        if (id == 0) continue;
                        fid = "";
                    }
                    // Every entry that reaches this point is confirmed with PairItem, which must
                    // answer rid 0. Before the commit, all pairings are sent within the same
                    // request.
                    Assert.Equal(0L, Convert.ToInt64(p.callStruct("belratix.PairItem", rid, new { id, fid, action })["rid"]));
                }
                Assert.Equal(0L, Convert.ToInt64(p.callStruct("belratix.CommitRequest", rid)["rid"]));
            }
            return done;
        }

        /// <summary>
        /// Reads a field from either a struct returned by the program, which is a string-keyed
        /// dictionary, or a phone-side object such as SNote, through reflection on its public
        /// field.
        /// </summary>
        private static object get(Dictionary<long, object> items, long id, string field)
        {
            var d = items[id] as Dictionary<string, object>;
            return d != null ? d[field] : items[id].GetType().GetField(field).GetValue(items[id]);
        }

        /// <summary>
        /// The id of the one phone item whose field has this value.
        /// </summary>
        private static long find(Dictionary<long, object> items, string field, object value)
        {
            // Single throws when no item, or more than one, has the value. Values are compared
            // with Equals, so a boxed int matches only an int.
            return items.Keys.Single(id => value.Equals(get(items, id, field)));
        }

        [Fact]
        public void notesGoBothWaysAndDeletionsFollow()
        {
            Device a = Pairing.pair(app, "notes-a");
            Pairing.pair(app, "notes-b");
            var pa = new Dictionary<long, object> { { 1, new SNote { text = "Shopping\nmilk", categories = "Home" } } };
            var pb = new Dictionary<long, object>();

            // Phone a's first sync sends note 1 as action 3. Afterwards the Device returned by
            // pairing shows a non-zero MTime.
            Assert.Contains("3:1", sync("notes-a", 1, 0, pa, 1));
            Assert.NotEqual(0, a.MTime.Ticks);
            // A second run with nothing reported gives an empty change list.
            Assert.Empty(sync("notes-a", 1, 0, pa));

            // Phone b starts empty, so it receives the note as action 2 with id 0 and stores it
            // under a new id.
            Assert.Contains("2:0", sync("notes-b", 1, 0, pb));
            long b1 = find(pb, "text", "Shopping\nmilk");
            Assert.Equal("Home", get(pb, b1, "categories"));
            Assert.Empty(sync("notes-b", 1, 0, pb));

            // Removed on phone b, so removed on the PC, and then on phone a.
            pb.Remove(b1);
            Assert.Equal(new[] { "4:" + b1 }, sync("notes-b", 1, 0, pb, b1));
            Assert.DoesNotContain(OController.Instance.getNotes(null), n => n.text == "Shopping\nmilk");
            // Phone a reports nothing and is told to delete its id 1 with action 4. The helper
            // then removes that id from its store.
            Assert.Equal(new[] { "4:1" }, sync("notes-a", 1, 0, pa));
            Assert.False(pa.ContainsKey(1));
        }

        [Fact]
        public void aNoteEditedOnBothSidesFollowsConflwin()
        {
            Pairing.pair(app, "notes-c");
            var pc = new Dictionary<long, object> { { 1, new SNote { text = "Plan", categories = "" } } };
            sync("notes-c", 1, 0, pc, 1);
            string fid = OController.Instance.getNotes(null).Single(n => n.text == "Plan").entryid;

            OController.Instance.changeNote(fid, new SNote { text = "Plan from PC", categories = "" });
            pc[1] = new SNote { text = "Plan from phone", categories = "" };
            // With conflwin 0 the phone's edit wins: action 3 sends it, and the PC note keeps its
            // entry id but takes the phone's text.
            Assert.Equal(new[] { "3:1" }, sync("notes-c", 1, 0, pc, 1));
            Assert.Contains(OController.Instance.getNotes(null), n => n.entryid == fid && n.text == "Plan from phone");

            OController.Instance.changeNote(fid, new SNote { text = "Plan from PC", categories = "" });
            pc[1] = new SNote { text = "Plan from phone again", categories = "" };
            // With conflwin 1 the PC's edit wins: action 2 overwrites the phone item with the PC
            // text.
            Assert.Equal(new[] { "2:1" }, sync("notes-c", 1, 1, pc, 1));
            Assert.Equal("Plan from PC", get(pc, 1, "text"));
        }

        [Fact]
        public void categoriesKeepTheirColour()
        {
            Pairing.pair(app, "categ-a");
            Pairing.pair(app, "categ-b");
            var pa = new Dictionary<long, object> { { 1, new SCateg { text = "Garden", colorid = 5 } } };
            var pb = new Dictionary<long, object>();
            Assert.Contains("3:1", sync("categ-a", 2, 0, pa, 1));
            Assert.Contains("2:0", sync("categ-b", 2, 0, pb));
            // colorid 5 arrives unchanged on phone b.
            Assert.Equal(5, get(pb, find(pb, "text", "Garden"), "colorid"));

            pa[1] = new SCateg { text = "Garden", colorid = 7 };
            // A new colour under the same name is sent as action 3 and updates the PC category in
            // place.
            Assert.Equal(new[] { "3:1" }, sync("categ-a", 2, 0, pa, 1));
            Assert.Equal(7, OController.Instance.getCategories().Single(c => c.text == "Garden").colorid);
            // After that run, nothing is left to send.
            Assert.Empty(sync("categ-a", 2, 0, pa));
            pa.Remove(1);
            // Removing the item on the phone and reporting it deletes the PC category.
            Assert.Equal(new[] { "4:1" }, sync("categ-a", 2, 0, pa, 1));
            Assert.DoesNotContain(OController.Instance.getCategories(), c => c.text == "Garden");

            // Changed on the phone, and removed in Outlook while the phone works through the list:
            // no category is left, which the answer "" says.
            pa[2] = new SCateg { text = "Pond", colorid = 3 };
            // This run stores Pond on the PC, so the request below gets a change list entry
            // carrying its fid.
            sync("categ-a", 2, 0, pa, 2);
            using (Phone p = new Phone())
            {
                long rid = Convert.ToInt64(p.callStruct("belratix.InitiateSyncRequest", new { uid = "categ-a", type = 2, conflwin = 0 })["rid"]);
                p.call("belratix.InsertChangeItems", rid, new[] { new { id = 2L, action = 1 } });
                p.call("belratix.InsertCategory", rid, 2L, pa[2]);
                p.call("belratix.CalculateChangeList", rid);
                AppHost.waitFor(() => (int)p.call("belratix.GetRequestStatus", rid) == 1);
                // The range 0..0 takes the single entry, and its fid names the PC category that is
                // deleted next.
                var ca = (Dictionary<string, object>)((object[])p.call("belratix.GetChangeList", rid, 0, 0)).Single();
                OController.Instance.deleteCategory((string)ca["fid"]);
                Assert.Equal("", p.call("belratix.SetCategory", rid, ca, pa[2]));
                p.call("belratix.AbortRequest", rid, true, "");
            }
        }
    
        [Fact]
        public void recurringAndCompletedTasksRoundTrip()
        {
            Pairing.pair(app, "tasks-a");
            Pairing.pair(app, "tasks-b");
            var weekly = new STask(true) { subject = "Bins", duedate = "2026-01-05", startdate = "2026-01-05", isrecurring = 1, parid = 1,
                rrecurrencetype = 1, rdayofweekmask = 2, rinterval = 1, rstartdate = "2026-01-05" };
            var done = new STask(true) { subject = "Taxes", duedate = "2026-01-02", status = 2, datecompleted = "2026-01-03" };
            var pa = new Dictionary<long, object> { { 1, weekly }, { 2, done } };
            var pb = new Dictionary<long, object>();
            Assert.Equal(new[] { "3:1", "3:2" }, sync("tasks-a", 3, 0, pa, 1, 2).Where(a => a.StartsWith("3:")));
            Assert.Empty(sync("tasks-a", 3, 0, pa));

            sync("tasks-b", 3, 0, pb);
            long b1 = find(pb, "subject", "Bins"), b2 = find(pb, "subject", "Taxes");
            // Phone b receives the recurrence fields and dates exactly as phone a sent them, with
            // status 0 for the open task.
            Assert.Equal(new object[] { 1, 1, 2, 1, "2026-01-05", "2026-01-05", 0 },
                new[] { "isrecurring", "rrecurrencetype", "rdayofweekmask", "rinterval", "rstartdate", "duedate", "status" }.Select(f => get(pb, b1, f)));
            // The completed task comes back with status 2, its completion date and a prccomplete
            // of 100, although phone a sent no prccomplete.
            Assert.Equal(new object[] { 2, "2026-01-03", 100 }, new[] { "status", "datecompleted", "prccomplete" }.Select(f => get(pb, b2, f)));

            // A phone task that no longer recurs, paired with the recurring head on the PC.
            weekly.isrecurring = 0;
            weekly.order = -1;
            pa[1] = weekly;
            // Sending the task again as action 3 clears isrecurring on the PC task with that
            // subject.
            Assert.Equal(new[] { "3:1" }, sync("tasks-a", 3, 0, pa, 1));
            Assert.Equal(0, OController.Instance.getTasks(null).Single(t => t.taskdata.subject == "Bins").taskdata.isrecurring);
        }
    
        /// <summary>
        /// Sets the current user's address in the Outlook stand-in's file, as the README says.
        /// </summary>
        private static void setUser(string name, string address)
        {
            string f = Path.Combine(AppHost.ConfigHome, "Local Sync Outlook", "outlook.xml");
            XDocument x = XDocument.Load(f);
            // Both root attributes are overwritten, which is why the test below restores the
            // values AppHost started with in a finally block.
            x.Root.SetAttributeValue("userName", name);
            x.Root.SetAttributeValue("userAddress", address);
            x.Save(f);
        }

        [Fact]
        public void theOutlookUserAddressIsTheOneSetInOutlook()
        {
            // AppHost's Outlook user, logged when the program started.
            string logged = string.Format(Resources.email_address, "me@example.com");
            // The start-up log line is looked up in the second column of the main form's "log"
            // list view.
            Assert.True(app.ui(() => ((ListView)app.Main.Controls.Find("log", true)[0]).Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == logged)));
            Pairing.pair(app, "address");
            using (Phone p = new Phone())
            {
                long rid = Convert.ToInt64(p.callStruct("belratix.InitiateSyncRequest", new { uid = "address", type = 1, conflwin = 0 })["rid"]);
                // The address is returned in the "text" field of the answer.
                Assert.Equal("me@example.com", p.callStruct("belratix.GetOutlookUserAddress", rid)["text"]);
                setUser("", "");
                try
                {
                    // Once the configured address is empty, the answer is rid -1 with the
                    // addressempty resource text.
                    var r = p.callStruct("belratix.GetOutlookUserAddress", rid);
                    Assert.Equal(-1L, Convert.ToInt64(r["rid"]));
                    Assert.Equal(Resources.addressempty, r["text"]);
                }
                finally
                {
                    // The user is restored in finally so later tests sharing the AppHost see the
                    // original address.
                    setUser("Test User", "me@example.com");
                }
                p.call("belratix.AbortRequest", rid, true, "");
            }
        }

        [Fact]
        public void withoutOutlookOnlyTheRegistrationCheckAnswers()
        {
            Pairing.pair(app, "outlookless");
            // As the nooutlstart setting or a missing Outlook leave the program.
            OController.LessMode = true;
            try
            {
                using (Phone p = new Phone())
                {
                    foreach (int type in new[] { 1, 2, 3 })
                    {
                        // Each of the types 1, 2 and 3 is refused with rid -6 while LessMode is
                        // on.
                        Assert.Equal(-6L, Convert.ToInt64(p.callStruct("belratix.InitiateSyncRequest", new { uid = "outlookless", type, conflwin = 0 })["rid"]));
                    }
                    // Type 10, the registration check, still answers, with the text "go".
                    Assert.Equal("go", p.callStruct("belratix.InitiateSyncRequest", new { uid = "outlookless", type = 10, conflwin = 0 })["text"]);
                }
            }
            finally
            {
                // LessMode is reset in finally because the controller is shared with every other
                // test in the collection.
                OController.LessMode = false;
            }
        }
    }
}
