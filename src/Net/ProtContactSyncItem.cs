/*
 * Builds the list of change actions that brings the device's contacts in line with the local
 * contacts that OController supplies, and applies the device's contact writes and deletes.
 * calculateChangeList must run first: it loads contactlist, calevents and bdentryids, which
 * setContact and the lookups depend on. The SYNCLOG rows for this type and device decide which
 * local contacts are unchanged, modified or deleted. Each device item is then matched by iid or by
 * content, and whatever stays unmatched becomes a GET or DELETELOCAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using log4net;
using BelraTix.Model;
using BelraTix.Utils;
using BelraTix.Db;
using BelraTix.Outl;
using BelraTix.Forms;
using BelraTix.Properties;
using Contact = BelraTix.Model.Contact;

namespace BelraTix.Net
{
	class ProtContactSyncItem : ProtSyncItem
	{
		private static readonly ILog log = LogManager.GetLogger("ProtContactSyncItem");
		
		/// <summary>
		/// Local contact snapshot from calculateChangeList, kept current by setContact; null before
		/// that call.
		/// </summary>
		List<Contact> contactlist;
		/// <summary>
		/// Filled from getEvents in calculateChangeList and passed to createContact for each new
		/// contact.
		/// </summary>
		List<CalEvent> calevents;
		
		public override String getRequestName()
		{
			return Resources.request_synccontacts;
		}
		
		/// <summary>
		/// Concatenation of all contacts' eventids, rebuilt in calculateChangeList and extended by
		/// each created contact; passed to createContact.
		/// </summary>
		private string bdentryids = "";
		
		public ProtContactSyncItem(SyncReqest sreq) : base(sreq){
			calevents = new List<CalEvent>();
		}
		
		/// <summary>
		/// Uses getFLName of the stored SContact; "" when the lookup fails.
		/// </summary>
		public override String getItemDescr(String entryid){
			ContactData contactdata = getContact(entryid, false);
			if (contactdata.opresult >= 0) return contactdata.contact.getFLName();
			return "";
		}
		
		/// <summary>
		/// Failure (list not loaded or id unknown) returns opresult -1 with a new SContact(true)
		/// instead of null.
		/// </summary>
		public ContactData getContact(String entryid, bool verbose)
		{
			if (contactlist == null) return new ContactData(-1, new SContact(true));
			
			var matches = from icont in contactlist where icont.entryid.Equals(entryid) select icont;
			Contact contact = matches.Count()==0 ? null : matches.First();
			
			if (contact == null) return new ContactData(-1, new SContact(true));
			if (verbose) {
				Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Resources.sending_contact, contact.scontact.firstname, contact.scontact.lastname));
			}
			return new ContactData(0, contact.scontact);
		}
		
		/// <summary>
		/// Create errors are logged and return null; change errors are not caught here and
		/// propagate. Returns the resulting entry id.
		/// </summary>
		public String setContact(ChangeAction cha, SContact contact){
			
			Contact ncontact = null;
			if (cha.fid.Length==0){
				try{
					ncontact = OController.Instance.createContact(contact, calevents, bdentryids);
					if (ncontact.eventids != null && ncontact.eventids.Length>0){
						// Appending lets later creates in the same session see this contact's
						// event ids.
						bdentryids += ncontact.eventids;
					}
				}catch(Exception e){
					log.Error("setContact", e);
					return null;
				}
				contactlist.Add(ncontact);
			}else{
				ncontact = OController.Instance.changeContact(cha.fid, contact);
				
				var matches = from icont in contactlist where icont.entryid.Equals(cha.fid) select icont;
				Contact old = matches.Count()==0 ? null : matches.First();
				if (old!=null) old.lastModificationTime = ncontact.lastModificationTime;
				if (!cha.fid.Equals(ncontact.entryid)){
					contactlist.Remove(old);
					// When the entry id changed, the contact is re-read under the new id and
					// stored in place of the old one.
					Contact fresh = OController.Instance.getContact(ncontact.entryid);
					fresh.entryid = ncontact.entryid;
					// With old already removed, deleteContact normally only drops the sync log row
					// for the old id.
					deleteContact(cha);
					contactlist.Add(fresh);
				}
			}
			if (ncontact==null) return "";
			return ncontact.entryid;
		}
		
		/// <summary>
		/// Last modification time of the first contact with this id, or -1 if the list is not
		/// loaded or the id is absent.
		/// </summary>
		public override long getVerForEntryId(string entryid){
			if (contactlist==null) return -1;
			var matches = from icont in contactlist where icont.entryid.Equals(entryid) select icont;
			Contact contact = matches.Count()==0 ? null : matches.First();
			if (contact==null) return -1;
			return contact.lastModificationTime;
		}
		
		/// <summary>
		/// Local delete only for a known id; the sync log row is removed regardless.
		/// </summary>
		public void deleteContact(ChangeAction cha){
			var matches = from icont in contactlist where icont.entryid.Equals(cha.fid) select icont;
			Contact contact = matches.Count()==0 ? null : matches.First();
			if (contact!=null) OController.Instance.deleteContact(cha.fid);
			
			Dao.Instance.deleteSyncLogItem(sreq.type, cha.fid, deviceid);
		}

		/* Calculates which changes the PocketPC must perform to adapt to the changes
		 * in the outlook contacts.
		 */
		public override ChangeAction[] calculateChangeList()
		{
			// Appends rather than replaces, so repeated calls on one instance accumulate events.
			calevents.AddRange(OController.Instance.getEvents(true, this));

			var returnlist = new List<ChangeAction>();
			var list = new List<Contact>(OController.Instance.getContacts(this));
			// Separate list over the same Contact objects: removals from list leave contactlist
			// intact, while action and id edits are shared.
			contactlist = new List<Contact>(list);

			var allEventIds = new StringBuilder () ;
			foreach (Contact contact in contactlist) {
				allEventIds.Append (Ut.nz (contact.eventids)) ;
			}
			bdentryids = allEventIds.ToString ();
			

			foreach(Contact contact in list){
				// Anything with no sync log row stays modified and is sent as GET unless the
				// device claims it.
				contact.action = Contact.ACTION_MODIFIED;
			}
			
			SQLiteConnection conn = null;
			try{
				conn = Dao.Instance.getConn();
				// Fields are read by column position (0 id, 2 iid, 3 time, 4 entry id), relying on
				// SYNCLOG's column order.
				var cmd = new SQLiteCommand("SELECT * FROM SYNCLOG WHERE TYPE=@type AND DEVICEID=@deviceid", conn);
				cmd.Parameters.AddWithValue("@type", sreq.type);
				cmd.Parameters.AddWithValue("@deviceid", deviceid);
				var reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					var id = reader.GetInt64(0);
					var iid = reader.GetInt64(2);
					var lastmodiftime = reader.GetInt64(3);
					var entryid = reader.GetString(4);
					
					var matches = from icont in list where icont.entryid.Equals(entryid) select icont;
					Contact contact = matches.Count()==0 ? null : matches.First();
					
					// A logged contact that is missing locally was deleted here; unless the device
					// claims it, it becomes an ACTION_DELETELOCAL in the final loop.
					if (contact==null) {
						Contact newcontact = new Contact();
						newcontact.id = id;
						newcontact.iid = iid;
						newcontact.entryid = entryid;
						newcontact.action = Contact.ACTION_DELETED;
						list.Add(newcontact);
						continue;
					}
					
					//Always make a "1" to all contacts already synced. Perhaps, it has been 
					// changed (the opposite didn't happen)
					if (contact.action!=Contact.ACTION_DELETED){
						contact.id = id;
						contact.iid = iid;
						if (lastmodiftime != contact.lastModificationTime){
							contact.action = Contact.ACTION_MODIFIED;
						}else{
							contact.action = Contact.ACTION_NOTHING;
						}
					}
				}
				reader.Close();
			}finally{
				// Closes the connection whether or not reading succeeded.
				if (conn!=null) conn.Close();
			}
			
			foreach (ProtSyncItem.ChItem chitem in chitems)
			{
				// Pairing uses iid, the device id recorded in the sync log.
				var matches = from icont in list where icont.iid == chitem.id select icont;
				Contact contact = matches.Count()==0 ? null : matches.First();
				
				if (contact==null)
				{
					// Only contacts never logged (id 0) and not deleted may pair by content via
					// equalsTc.
					var lookalikes = from icont in list where chitem.details!=null && chitem.details is Contact && 
						icont.equalsTc(chitem.details as Contact) && icont.action!=Contact.ACTION_DELETED && icont.id==0 
						select icont;
					Contact lookalike = lookalikes.Count()==0 ? null : lookalikes.First();
					if (lookalike==null){
						if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED){
							returnlist.Add(new ChangeAction(chitem.id,"",ChangeAction.ACTION_PUT)); //PC doesn't have => PUT
						}else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED){
							returnlist.Add(new ChangeAction(chitem.id,"",ChangeAction.ACTION_DELETELOCAL)); //pocket that hasn't...
						}
					}else{
						// Unlike categories, a content match sends only ACTION_UPDATE, with no follow-up
						// action chosen by the conflict winner.
						if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED){
							returnlist.Add(new ChangeAction(chitem.id,lookalike.entryid,ChangeAction.ACTION_UPDATE));
							list.Remove(lookalike);
						}else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED){
							returnlist.Add(new ChangeAction(chitem.id,"",ChangeAction.ACTION_DELETELOCAL));
						}
					}
				}else{
					//The pocket has this contact
					
					if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED){
						if (contact.action == Contact.ACTION_NOTHING){
							returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_PUT));
						}else if (contact.action == Contact.ACTION_MODIFIED){
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_PUT));
							}else{
								returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_GET));
							}
						}else if (contact.action == Contact.ACTION_DELETED){
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								// Device wins over a local delete: the local pairing is dropped
								// under device id 0 and the device's copy is PUT with empty fid,
								// so setContact creates it.
								returnlist.Add(new ChangeAction(0,contact.entryid, ChangeAction.ACTION_DELETELOCAL));
								returnlist.Add(new ChangeAction(chitem.id,"", ChangeAction.ACTION_PUT));
							}else{
								//option: conflictwin - outlook
								returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_DELETELOCAL));
							}
						}
					}else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED){
						if (contact.action == Contact.ACTION_NOTHING){
							returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_DELETELOCAL));
						}else if (contact.action == Contact.ACTION_MODIFIED){
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_DELETELOCAL));
							}else{
								// Local wins over a device delete: the device record goes and the
								// local contact is sent again as new with device id 0.
								returnlist.Add(new ChangeAction(chitem.id,"", ChangeAction.ACTION_DELETELOCAL));
								returnlist.Add(new ChangeAction(0,contact.entryid, ChangeAction.ACTION_GET));
							}
						}else if (contact.action == Contact.ACTION_DELETED){
							returnlist.Add(new ChangeAction(chitem.id,contact.entryid, ChangeAction.ACTION_DELETELOCAL));
						}
					}
					// Removing handled contacts leaves only unclaimed ones for the final loop.
					list.Remove(contact);
				}
			}
			
			//remaining contacts that still need an action on the pocket
			foreach(Contact contact in list)
				if (contact.action != Contact.ACTION_NOTHING)
					returnlist.Add(new ChangeAction(contact.iid,contact.entryid,contact.action==Contact.ACTION_MODIFIED ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
			
			// Device-item actions precede leftovers, where ACTION_MODIFIED maps to GET and
			// ACTION_DELETED to DELETELOCAL.
			return returnlist.ToArray();
		}
	}
}
