/*
 * Builds the list of change actions that brings the device's categories in line with the local
 * categories that OController supplies, and applies the device's category writes and deletes.
 * calculateChangeList must run first: it fills categlist, which getCategory, getVerForEntryId,
 * setCategory and deleteCategory read, and before that they return -1 or an error result. It marks
 * every local category modified, then downgrades or adds entries from the SYNCLOG rows for this
 * type and device. Each reported device item is then matched by iid or by content, and whatever
 * stays unmatched becomes a GET or DELETELOCAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using log4net;
using BelraTix.Model;
using BelraTix.Utils;
using BelraTix.Db;
using BelraTix.Outl;
using BelraTix.Forms;
using BelraTix.Properties;

namespace BelraTix.Net
{
	class ProtCategSyncItem : ProtSyncItem
	{
		private static readonly ILog log = LogManager.GetLogger("ProtCategSyncItem");
		
		/// <summary>
		/// Snapshot of local categories taken in calculateChangeList and kept current by
		/// setCategory; null until that first call.
		/// </summary>
		List<Category> categlist;
		
		public override String getRequestName()
		{
			return Resources.request_synccategories;
		}
		
		public ProtCategSyncItem(SyncReqest sreq) : base(sreq){
		}
		
		/// <summary>
		/// Returns the category's last modification time, or -1 when the list is not loaded or the
		/// entry id is absent; with duplicate ids the first match wins.
		/// </summary>
		public override long getVerForEntryId(string entryid){
			if (categlist==null) return -1;
			var matches = from categ in categlist where categ.entryid.Equals(entryid) select categ;
			Category category = matches.Count()==0 ? null : matches.First();
			if (category==null) return -1;
			return category.lastModificationTime;
		}
		
		/// <summary>
		/// Empty string whenever getCategory fails, since failures carry opresult -1.
		/// </summary>
		public override String getItemDescr(String entryid){
			CategoryData categdata = getCategory(entryid,false);
			if (categdata.opresult >= 0) return Ut.nz(categdata.text);
			return "";
		}
		
		/// <summary>
		/// Success gives opresult 0 with the text and color id; a missing list or unknown id gives
		/// -1 with the dberror text and color 0.
		/// </summary>
		public CategoryData getCategory(String entryid, bool verbose)
		{
			if (categlist == null) return new CategoryData(-1, Resources.dberror, 0);
			
			var matches = from categ in categlist where categ.entryid.Equals(entryid) select categ;
			Category category = matches.Count()==0 ? null : matches.First();
			
			if (category == null) return new CategoryData(-1, Resources.dberror, 0);
			if (verbose) {
				Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Resources.sending_category, category.text));
			}
			return new CategoryData(0, category.text, category.colorid);
		}
		
		/// <summary>
		/// An empty fid means create, otherwise change. Returns the resulting entry id, "" if the
		/// change yields null, or null if creation throws; any other exception is logged and
		/// rethrown.
		/// </summary>
		public String setCategory(ChangeAction cha, SCateg categ){
			
			Category category = null;
			try	{
				if (cha.fid.Length==0){
					try{
						category = OController.Instance.createCategory(categ);
					}catch(Exception e){
						log.Error("cannot create category, name " +categ.text, e);
						return null;
					}
					categlist.Add(category);
				}else{
					category = OController.Instance.changeCategory(cha.fid, categ);					
					var matches = from icateg in categlist where icateg.entryid.Equals(cha.fid) select icateg;
					Category old = matches.Count()==0 ? null : matches.First();
					// Copies the new timestamp so getVerForEntryId reports the post-change version
					// for this id.
					if (old!=null && category!=null) old.lastModificationTime = category.lastModificationTime;
					if (category!=null && !cha.fid.Equals(category.entryid)){
						categlist.Remove(old);
						// Because old was just removed from categlist, deleteCategory's lookup
						// normally finds nothing, so in that case only the sync log row for the
						// old id is dropped.
						deleteCategory(cha);
						categlist.Add(category);
					}
				}
				if (category==null) return "";
				return category.entryid;
			}catch(Exception e){
				Logger.logMessage(Logger.Severity.ERROR, String.Format(Resources.sync_error, (e.Message==null ? "" : e.Message)));
				log.Error("category could not be saved", e);
				throw e;
			}
		}
		
		/// <summary>
		/// Deletes locally only when the id is in categlist; the sync log row for this type, id and
		/// device is removed either way.
		/// </summary>
		public void deleteCategory(ChangeAction cha){
			var matches = from categ in categlist where categ.entryid.Equals(cha.fid) select categ;
			Category category = matches.Count()==0 ? null : matches.First();
			if (category!=null) OController.Instance.deleteCategory(cha.fid);
			
			Dao.Instance.deleteSyncLogItem(sreq.type, cha.fid, deviceid);
		}

		/* Calculates which changes the PocketPC must perform to adapt to the changes
		 * in the outlook categories.
		 */
		public override ChangeAction[] calculateChangeList()
		{
			var returnlist = new List<ChangeAction>();
			var list = new List<Category>(OController.Instance.getCategories());
			// A separate list, so removals from list during matching do not affect later lookups,
			// but both hold the same Category objects, so action and id changes are shared.
			categlist = new List<Category>(list);
			foreach(Category categ in list){
				// Default for categories with no sync log row: treated as new or changed and,
				// unless the device claims them, sent as GET.
				categ.action = Category.ACTION_MODIFIED;
			}
			
			SQLiteConnection conn = null;
			try{
				conn = Dao.Instance.getConn();
				// Columns are read by position (0 id, 2 iid, 3 modification time, 4 entry id), so
				// this depends on the SYNCLOG column order returned by SELECT *.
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
					
					var matches = from categ in list where categ.entryid.Equals(entryid) select categ;
					Category category = matches.Count()==0 ? null : matches.First();
					
					// A sync log row with no local category means it was deleted locally since the
					// last sync. It is marked ACTION_DELETED and, if nothing on the device
					// claims it, ends up as an ACTION_DELETELOCAL in the final loop.
					if (category==null) {
						Category newcategory = new Category(null, 0);
						newcategory.id = id;
						newcategory.iid = iid;
						newcategory.entryid = entryid;
						newcategory.action = Category.ACTION_DELETED;
						list.Add(newcategory);
						continue;
					}
					
					//Always make a "1" to all categories already synced. Perhaps, it has been 
					// changed (the opposite didn't happen)
					if (category.action!=Category.ACTION_DELETED){
						category.id = id;
						category.iid = iid;
						if (lastmodiftime != category.lastModificationTime){
							category.action = Category.ACTION_MODIFIED;
						}else{
							category.action = Category.ACTION_NOTHING;
						}
					}
				}
				reader.Close();
			}finally{
				// Runs on success and failure, so the connection is closed even if reading a row
				// throws.
				if (conn!=null) conn.Close();
			}
			
			foreach (ProtSyncItem.ChItem chitem in chitems)
			{
				// Device items are matched by iid, the device-side id stored in the sync log.
				var matches = from categ in list where categ.iid == chitem.id select categ;
				Category category = matches.Count()==0 ? null : matches.First();
				
				if (category==null)
				{
					// Content matching only considers categories never logged (id 0) and not
					// deleted, so an already-paired category is never paired twice.
					var lookalikes = from categ in list where chitem.details!=null && chitem.details is Category && 
						categ.equalsTc(chitem.details as Category) && categ.action!=Category.ACTION_DELETED && categ.id==0 
						select categ;
					Category lookalike = lookalikes.Count()==0 ? null : lookalikes.First();
					if (lookalike==null){
						if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED){
							returnlist.Add(new ChangeAction(chitem.id,"",ChangeAction.ACTION_PUT)); //PC doesn't have => PUT
						}else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED){
							returnlist.Add(new ChangeAction(chitem.id,"",ChangeAction.ACTION_DELETELOCAL)); //pocket that hasn't...
						}
					}else{
						if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED){
							returnlist.Add(new ChangeAction(chitem.id,lookalike.entryid,ChangeAction.ACTION_UPDATE));
							// For a content match, ACTION_UPDATE links the two and is always sent first;
							// the second action says which side's data wins the conflict.
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								returnlist.Add(new ChangeAction(chitem.id,lookalike.entryid,ChangeAction.ACTION_PUT));
							}else{
								returnlist.Add(new ChangeAction(chitem.id,lookalike.entryid,ChangeAction.ACTION_GET));
							}
							// Removing the match keeps the final loop from also emitting a GET for
							// it.
							list.Remove(lookalike);
						}else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED){
							returnlist.Add(new ChangeAction(chitem.id,"",ChangeAction.ACTION_DELETELOCAL));
						}
					}
				}else{
					//The pocket has this category
					
					if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED){
						if (category.action == Category.ACTION_NOTHING){
							returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_PUT));
						}else if (category.action == Category.ACTION_MODIFIED){
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_PUT));
							}else{
								returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_GET));
							}
						}else if (category.action == Category.ACTION_DELETED){
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								// Device wins over a local delete: the stale local pairing is
								// dropped with device id 0, then the device PUTs its copy with an
								// empty fid, which setCategory treats as a create.
								returnlist.Add(new ChangeAction(0,category.entryid, ChangeAction.ACTION_DELETELOCAL));
								returnlist.Add(new ChangeAction(chitem.id,"", ChangeAction.ACTION_PUT));
							}else{
								//option: conflictwin - outlook
								returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_DELETELOCAL));
							}
						}
					}else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED){
						if (category.action == Category.ACTION_NOTHING){
							returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_DELETELOCAL));
						}else if (category.action == Category.ACTION_MODIFIED){
							if (sreq.conflwin==ProtSyncRequest.CONFLICT_P){
								returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_DELETELOCAL));
							}else{
								// Local wins over a device delete: the device's record is dropped
								// and the local category is re-sent with device id 0, as a new
								// item.
								returnlist.Add(new ChangeAction(chitem.id,"", ChangeAction.ACTION_DELETELOCAL));
								returnlist.Add(new ChangeAction(0,category.entryid, ChangeAction.ACTION_GET));
							}
						}else if (category.action == Category.ACTION_DELETED){
							returnlist.Add(new ChangeAction(chitem.id,category.entryid, ChangeAction.ACTION_DELETELOCAL));
						}
					}
					// Handled items leave the list so the final loop sees only unclaimed ones.
					list.Remove(category);
				}
			}
			
			//remaining categories that still need an action on the pocket
			foreach(Category categ in list)
				if (categ.action != Category.ACTION_NOTHING)
					returnlist.Add(new ChangeAction(categ.iid,categ.entryid,categ.action==Category.ACTION_MODIFIED ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
			
			// Actions come back in the order added: device-item actions first, then leftovers,
			// where ACTION_MODIFIED becomes GET and ACTION_DELETED becomes DELETELOCAL.
			return returnlist.ToArray();
		}
	}
}
