using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

using BelraTix.Model;
using BelraTix.Outl;
using BelraTix.Db;
using BelraTix.Properties;

namespace BelraTix.Net
{
    /// <summary>
    /// Note sync item: builds the action list from local notes, the sync log and the device's
    /// reported changes, then serves reads and writes against a cached note list.
    /// </summary>
    class ProtNoteSyncItem : ProtSyncItem
    {
        private List<Note> noteslist;

        public override string GetType2() {
            return Resources.request_syncnotes;
        }

        public ProtNoteSyncItem(SyncReqest sreq) : base(sreq) {}

        public override string getItemDescr(string entryid)
        {
            NoteData nd = getNote(entryid, false);
            if (nd.opresult >= 0) {
                return nd.getTitle();
            }
            return "";
        }

        /// <summary>
        /// The result is -1 with Resources.dberror when the list has not been built by
        /// calculateChangeList or no note has this entryid.
        /// </summary>
        public NoteData getNote(string entryid, bool verbose)
        {
            if (noteslist == null) {
                return new NoteData(-1, Resources.dberror, "");
            }

            IEnumerable<Note> notes = noteslist.Where(note => note.entryid.Equals(entryid));
            Note o = notes.Count() == 0 ? null : notes.First();

            if (o == null) {
                return new NoteData(-1, Resources.dberror, "");
            }
            if (verbose) {
                Logger.logMessage(Logger.Severity.MESSAGE, string.Format(Resources.sending_note, o.getTitle()));
            }
            return new NoteData(0, o.text, o.categories);
        }

        public string setNote(ChangeAction cha, SNote note)
        {
            Note o = null;

            // An empty fid means there is no local counterpart, so a new note is created and
            // cached.
            if (cha.fid.Length == 0) {
                o = OController.Instance.createNote(note);
                noteslist.Add(o);
            } else {
                o = OController.Instance.changeNote(cha.fid, note);

                IEnumerable<Note> notes = noteslist.Where(inote => inote.entryid.Equals(cha.fid));
                Note oold = notes.Count() == 0 ? null : notes.First();

                if (oold != null) {
                    // The cached time is refreshed so getVerForEntryId reports the version just
                    // written.
                    oold.lastModificationTime = o.lastModificationTime;
                }
                // The store may return a different entryid after a change. The cached note is
                // replaced. Since oold is already out of the list, deleteNote finds no match and
                // only drops the sync log row for the old entryid.
                if (!cha.fid.Equals(o.entryid)) {
                    noteslist.Remove(oold);
                    deleteNote(cha);
                    noteslist.Add(o);
                }
            }
            return (o == null) ? "" : o.entryid;
        }

        public void deleteNote(ChangeAction cha)
        {
            IEnumerable<Note> notes = noteslist.Where(note => note.entryid.Equals(cha.fid));
            Note c = notes.Count() == 0 ? null : notes.First();
            if (c != null) {
                OController.Instance.deleteNote(cha.fid);
            }
            // The log row is removed even when no cached note matched.
            Dao.Instance.deleteSyncLogItem(sreq.type, cha.fid, deviceid);
        }

        /// <summary>
        /// The result is -1 when the list is not built or the entryid is unknown, otherwise the
        /// note's modification time.
        /// </summary>
        public override long getVerForEntryId(string entryid) {
            if (noteslist == null) {
                 return -1;
            }

            IEnumerable<Note> notes = noteslist.Where(note => note.entryid.Equals(entryid));
            Note o = notes.Count() == 0 ? null : notes.First();

            if (o == null) {
                 return -1;
            }
            return o.lastModificationTime;
        }

        public override ChangeAction[] calculateChangeList()
        {
            List<ChangeAction> cha = new List<ChangeAction>();
            List<Note> notes = new List<Note>(OController.Instance.getNotes(this));

            // This is a separate copy, so removals from notes below never drop entries that
            // getNote and getVerForEntryId must still find.
            noteslist = new List<Note>(notes);

            // Every local note starts as changed. Only a matching sync log row with the same
            // modification time lowers it to ACTION_NONE.
            foreach (Note o in notes) {
                o.action = Note.ACTION_UPDATE;
            }

            SQLiteConnection cn = null;
            try {
                cn = Dao.Instance.getConn();
                SQLiteDataReader r = Dao.Instance.getReader(cn, 
                    "SELECT * FROM SYNCLOG WHERE TYPE=" + sreq.type + " AND DEVICEID=" + deviceid);
                while (r.Read()) {
                    long id = r.GetInt64(0);
                    long iid = r.GetInt64(2);
                    long lastmodificationtime = r.GetInt64(3);
                    string entryid = r.GetString(4);

                    IEnumerable<Note> candidates = notes.Where(note => note.entryid.Equals(entryid));
                    Note o = candidates.Count() == 0 ? null : candidates.First();

                    // A log row with no local note means the note was deleted locally. A
                    // placeholder keeps the log's id and iid so the device side can be matched.
                    if (o == null) {
                        Note orec = new Note(null, null);
                        orec.id = id;
                        orec.iid = iid;
                        orec.entryid = entryid;
                        orec.action = Note.ACTION_DELETE;
                        notes.Add(orec);
                        continue;
                    }

                    // This is reached only when an earlier row for the same entryid already added
                    // a placeholder, so repeated log rows leave it as a delete.
                    if (o.action == Note.ACTION_DELETE) {
                        continue;
                    }

                    o.id = id;
                    o.iid = iid;
                    o.action = (lastmodificationtime == o.lastModificationTime) ? Note.ACTION_NONE : Note.ACTION_UPDATE;
                }
                r.Close();
            } finally {
                if (cn != null) {
                    cn.Close();
                }
            }

            foreach (ProtSyncItem.ChItem i in chitems) {
                // Device changes are matched by iid, which only notes tied to a sync log row
                // carry.
                IEnumerable<Note> candidates = notes.Where(note => note.iid == i.id);
                Note o = candidates.Count() == 0 ? null : candidates.First();

                if (o == null) {
                    Note tfn = (i.details != null && i.details is Note) ? (i.details as Note) : null;
                    Note oldn = null;

                    if (tfn != null) {
                        // With no iid match, a content match is tried, but only among live notes
                        // with id 0, which are local notes never recorded in the sync log.
                        IEnumerable<Note> fnotes = notes.Where(note => note.equalsTc(tfn) && note.action != Note.ACTION_DELETE && note.id == 0);
                        oldn = fnotes.Count() == 0 ? null : fnotes.First();
                    }

                    if (oldn == null) {
                        if (i.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) {
                            cha.Add(new ChangeAction(i.id, "", ChangeAction.ACTION_PUT));
                        } else if (i.action == ProtSyncItem.ChItem.CHANGE_REMOVED) {
                            cha.Add(new ChangeAction(i.id, "", ChangeAction.ACTION_DELETELOCAL));
                        }
                    } else {
                        // those matched to be similar and they likely be the same,
                        // but cannot be sure (could be some changes in one another),
                        // add a modified locally and remove in syncdb
                        if (i.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) {
                            cha.Add(new ChangeAction(i.id, oldn.entryid, ChangeAction.ACTION_UPDATE));
                            // The matched note is removed so the final loop does not also queue
                            // it.
                            notes.Remove(oldn);
                        } else if (i.action == ProtSyncItem.ChItem.CHANGE_REMOVED) {
                            cha.Add(new ChangeAction(i.id, "", ChangeAction.ACTION_DELETELOCAL));
                        }
                    }
                    continue;
                }

                if (i.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) {
                    if (o.action == Note.ACTION_NONE) {
                        cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_PUT));
                    } else if (o.action == Note.ACTION_UPDATE) {
                        // A conflwin of 0 lets the device change win. Any other value keeps the
                        // local side.
                        if (this.sreq.conflwin == 0) {
                            cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_PUT));
                        } else {
                            cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_GET));
                        }
                    } else if (o.action == Note.ACTION_DELETE) {
                        if (this.sreq.conflwin == 0) {
                            // The local record is dropped, and the device note is then put with an
                            // empty fid, so setNote creates it anew.
                            cha.Add(new ChangeAction(0, o.entryid, ChangeAction.ACTION_DELETELOCAL));
                            cha.Add(new ChangeAction(i.id, "", ChangeAction.ACTION_PUT));
                        } else {
                            cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_DELETELOCAL));
                        }
                    }
                } else if (i.action == ProtSyncItem.ChItem.CHANGE_REMOVED) {
                    if (o.action == Note.ACTION_NONE) {
                        cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_DELETELOCAL));
                    } else if (o.action == Note.ACTION_UPDATE) {
                        if (this.sreq.conflwin == 0) {
                            cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_DELETELOCAL));
                        } else {
                            cha.Add(new ChangeAction(i.id, "", ChangeAction.ACTION_DELETELOCAL));
                            cha.Add(new ChangeAction(0, o.entryid, ChangeAction.ACTION_GET));
                        }
                    } else if (o.action == Note.ACTION_DELETE) {
                        cha.Add(new ChangeAction(i.id, o.entryid, ChangeAction.ACTION_DELETELOCAL));
                    }
                }
                // Each note handled against a device change is removed, so the final loop sees
                // only notes the device did not report.
                notes.Remove(o);
            }

            // Of the remaining notes, changed ones are sent and deleted ones become local deletes.
            // ACTION_NONE notes need nothing.
            foreach (Note o in notes) {
                if (o.action != Note.ACTION_NONE) {
                    cha.Add(new ChangeAction(o.iid, o.entryid, (o.action == Note.ACTION_UPDATE) ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
                }
            }
            return cha.ToArray();
        }
    }
}
