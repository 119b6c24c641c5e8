/*
 * Checks contact sync between simulated phones and Outlook. Contacts built by contact() are added
 * on a phone, synced, and read back from OController or a second phone. sync() returns tuples of
 * phone id, Outlook id and ChangeAction, which the tests match to see what each run did. Edits are
 * made on either side before the next sync, through PhoneSync.put or OController.changeContact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraTix.Model;
using BelraTix.Net;
using BelraTix.Outl;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class ContactSyncTests
    {
        private readonly AppHost app;

        public ContactSyncTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Also used by the calendar tests; fills names, phones, both addresses, two mails and
        /// categories, the first mail built from the lower-cased first name.
        /// </summary>
        internal static SContact contact(string first, string last)
        {
            SContact c = new SContact(true);
            c.firstname = first;
            c.lastname = last;
            c.mobilephone = "+49 170 1234567";
            c.homephone = "030 123456";
            c.hstreet = "Main Street 1";
            c.hcity = "Berlin";
            c.hzip = "10115";
            c.bstreet = "Work Road 2";
            c.bcity = "Potsdam";
            c.email1 = first.ToLower() + "@example.com";
            c.email2 = "second@example.com";
            c.categories = "Friends;Work";
            return c;
        }

        private static Contact outlook(string fid)
        {
            return OController.Instance.getContacts(null).SingleOrDefault(c => c.entryid == fid);
        }

        [Fact]
        public void phoneContactGetsItsBirthdayEventAndReachesASecondPhoneWithAllFieldsAndPhoto()
        {
            PhoneSync a = new PhoneSync(app, "contacts-a", 4), b = new PhoneSync(app, "contacts-b", 4);
            SContact c = contact("Ann", "Lee");
            c.birthday = "1990-05-17T00:00:00";
            // A small photo payload in Base64, compared back unchanged together with every other
            // field.
            c.photo = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 });
            long id = a.add(c);

            // A new contact's tuple carries an empty Outlook id, since it had none before the
            // sync; the id is known only afterwards through a.fids.
            Assert.Contains(Tuple.Create(id, "", ChangeAction.ACTION_PUT), a.sync());
            string fid = a.fids[id];
            Contact oc = outlook(fid);
            Assert.Equal("Ann", oc.scontact.firstname);
            // The birthday creates a yearly Outlook event whose entry id plus a semicolon equals
            // the contact's eventids.
            CalEvent bday = OController.Instance.getEvents(true, null).Single(e => oc.eventids == e.entryid + ";");
            Assert.Equal("1990-05-17", bday.scalevent.dtstart);
            Assert.Equal(5, bday.scalevent.recurrencetype);

            b.sync();
            Dictionary<string, object> got = b[fid];
            // Every public SContact field, set or not, must reach b equal to what a sent.
            foreach (var f in typeof(SContact).GetFields())
            {
                Assert.Equal(f.GetValue(c), got[f.Name]);
            }
        }

        [Fact]
        public void changesAndDeletesTravelBothWays()
        {
            PhoneSync a = new PhoneSync(app, "contacts-c", 4), b = new PhoneSync(app, "contacts-d", 4);
            SContact c = contact("Bob", "Stone");
            long id = a.add(c);
            a.sync();
            string fid = a.fids[id];
            b.sync();

            c.jobtitle = "Chief";
            a.put(id, c);
            Assert.Contains(Tuple.Create(id, fid, ChangeAction.ACTION_PUT), a.sync());
            Assert.Equal("Chief", outlook(fid).scontact.jobtitle);
            // b sees a's edit as a get of its own copy, found through the shared Outlook id.
            Assert.Contains(Tuple.Create(b.idOf(fid), fid, ChangeAction.ACTION_GET), b.sync());
            Assert.Equal("Chief", b[fid]["jobtitle"]);

            c.department = "Sales";
            // Edit made straight in Outlook; a pulls it on its next sync and b sees it after that.
            OController.Instance.changeContact(fid, c);
            a.sync();
            b.sync();
            Assert.Equal("Sales", a[fid]["department"]);

            // Deleting on b removes the Outlook contact; a then reports a local delete and drops
            // the item.
            b.remove(b.idOf(fid));
            b.sync();
            Assert.Null(outlook(fid));
            Assert.Contains(Tuple.Create(id, fid, ChangeAction.ACTION_DELETELOCAL), a.sync());
            Assert.False(a.items.ContainsKey(id));
        }

        [Fact]
        public void conflwinDecidesADoubleEdit()
        {
            PhoneSync a = new PhoneSync(app, "contacts-e", 4);
            SContact c = contact("Cid", "Moss"), o = c;
            long id = a.add(c);
            a.sync();
            string fid = a.fids[id];

            c.jobtitle = "phone";
            a.put(id, c);
            o.jobtitle = "outlook";
            OController.Instance.changeContact(fid, o);
            // Both sides changed since the last sync, and the argument to sync picks the winner:
            // with 1 the Outlook value comes to the phone, with 0 the phone value goes to Outlook.
            Assert.Contains(Tuple.Create(id, fid, ChangeAction.ACTION_GET), a.sync(1));
            Assert.Equal("outlook", a[fid]["jobtitle"]);

            c.jobtitle = "phone 2";
            a.put(id, c);
            o.jobtitle = "outlook 2";
            OController.Instance.changeContact(fid, o);
            Assert.Contains(Tuple.Create(id, fid, ChangeAction.ACTION_PUT), a.sync(0));
            Assert.Equal("phone 2", outlook(fid).scontact.jobtitle);
        }

        [Fact]
        public void contactOnBothSidesIsPairedByContentWhateverTheCategorySeparator()
        {
            SContact c = contact("Dee", "Fox");
            c.categories = "Friends, Work";
            // The contact exists in Outlook first with comma-and-space categories; the phone then
            // adds the same person with the categories reordered and separated by semicolons.
            string fid = OController.Instance.createContact(c, new List<CalEvent>(), "").entryid;
            PhoneSync a = new PhoneSync(app, "contacts-f", 4);
            c.categories = "Work;Friends";
            long id = a.add(c);

            // The first sync matches the two by content, reports an update carrying the existing
            // Outlook id, and no second Outlook contact appears.
            Assert.Contains(Tuple.Create(id, fid, ChangeAction.ACTION_UPDATE), a.sync());
            Assert.Single(OController.Instance.getContacts(null), x => x.scontact.firstname == "Dee");
        }
    }
}
