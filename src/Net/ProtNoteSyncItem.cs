/*
 * Works out which notes must move between the local note store and a device during a sync, and
 * applies the individual note reads, writes and deletes. calculateChangeList loads the store's
 * notes into noteslist. It compares them with the SYNCLOG rows for this request type and device to
 * mark each note as unchanged, changed or gone. It then pairs them with the device's change items
 * to build ChangeAction entries, settling conflicts by sreq.conflwin. The other methods look notes
 * up in noteslist, so calculateChangeList must run first: before it, getNote returns an error
 * result, getVerForEntryId returns -1, and setNote and deleteNote need the list to be set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

using BelraTix.Model;
using BelraTix.Outl;
using BelraTix.Db;
using BelraTix.Properties;
using BelraTix.Forms;

namespace BelraTix.Net
{
    class ProtNoteSyncItem : ProtSyncItem
    {
        /// <summary>
        /// Set by calculateChangeList and holding the same Note objects that the change calculation
        /// marks; delete placeholders are added only to the local copy and never enter this list.
        /// </summary>
        private List<Note> noteslist;

        public override string getRequestName() {
            return Resources.request_syncnotes;
        }

        public ProtNoteSyncItem(SyncReqest sreq) : base(sreq) {}

        /// <summary>
        /// Returns an empty string when the entry is not cached, because getNote then reports a
        /// negative opresult.
        /// </summary>
        public override string getItemDescr(string entryid)
        {
            NoteData nd = getNote(entryid, false);
            if (nd.opresult >= 0) {
                return nd.getTitle();
            }
            return "";
        }

        /// <summary>
        /// Result code 0 carries the note text and categories. It is -1 with the database error
        /// text when the cache is unset or no cached note has this entryid.
        /// </summary>
        public NoteData getNote(string entryid, bool verbose)
        {
            if (noteslist == null) {
                return new NoteData(-1, Resources.dberror, "");
            }

            IEnumerable<Note> notes = noteslist.Where(inote => inote.entryid.Equals(entryid));
            // If several notes share an entryid, the first match is used.
            Note note = notes.Count() == 0 ? null : notes.First();

            if (note == null) {
                return new NoteData(-1, Resources.dberror, "");
            }
            if (verbose) {
                Logger.logMessage(Logger.Severity.MESSAGE, string.Format(Resources.sending_note, note.getTitle()));
            }
            return new NoteData(0, note.text, note.categories);
        }

        /// <summary>
        /// An empty cha.fid means the device item has no local counterpart, so a new note is
        /// created and cached. Otherwise the existing note is changed and its cached timestamp
        /// refreshed. Returns the entryid the store now uses.
        /// </summary>
        public string setNote(ChangeAction cha, SNote note)
        {
            Note saved = null;

            if (cha.fid.Length == 0) {
                saved = OController.Instance.createNote(note);
                noteslist.Add(saved);
            } else {
                saved = OController.Instance.changeNote(cha.fid, note);

                IEnumerable<Note> notes = noteslist.Where(inote => inote.entryid.Equals(cha.fid));
                Note old = notes.Count() == 0 ? null : notes.First();

                if (old != null) {
                    old.lastModificationTime = saved.lastModificationTime;
                }
                // The store may return a different entryid after a change. The cached note is
                // replaced. Since old is already out of the list, deleteNote finds no match and
                // only drops the sync log row for the old entryid.
                if (!cha.fid.Equals(saved.entryid)) {
                    noteslist.Remove(old);
                    deleteNote(cha);
                    noteslist.Add(saved);
                }
            }
            return (saved == null) ? "" : saved.entryid;
        }

        /// <summary>
        /// The store delete runs only when the entry is cached, but the sync log row for this type,
        /// entryid and device is removed either way.
        /// </summary>
        public void deleteNote(ChangeAction cha)
        {
            IEnumerable<Note> notes = noteslist.Where(inote => inote.entryid.Equals(cha.fid));
            Note note = notes.Count() == 0 ? null : notes.First();
            if (note != null) {
                OController.Instance.deleteNote(cha.fid);
            }
            Dao.Instance.deleteSyncLogItem(sreq.type, cha.fid, deviceid);
        }

        /// <summary>
        /// The cached modification time serves as the version number; -1 when there is no cache or
        /// no match.
        /// </summary>
        public override long getVerForEntryId(string entryid) {
            if (noteslist == null) {
                 return -1;
            }

            IEnumerable<Note> notes = noteslist.Where(inote => inote.entryid.Equals(entryid));
            Note note = notes.Count() == 0 ? null : notes.First();

            if (note == null) {
                 return -1;
            }
            return note.lastModificationTime;
        }

        public override ChangeAction[] calculateChangeList()
        {
            List<ChangeAction> actions = new List<ChangeAction>();
            List<Note> notes = new List<Note>(OController.Instance.getNotes(this));

            noteslist = new List<Note>(notes);

            // Every note starts marked as updated, and only a sync log row with an equal
            // modification time downgrades it below. Notes never logged for this device therefore
            // count as changed.
            foreach (Note note in notes) {
                note.action = Note.ACTION_UPDATE;
            }

            SQLiteConnection conn = null;
            try {
                conn = Dao.Instance.getConn();
                SQLiteDataReader r = Dao.Instance.getReader(conn, 
                    "SELECT * FROM SYNCLOG WHERE TYPE=" + sreq.type + " AND DEVICEID=" + deviceid);
                while (r.Read()) {
                    long id = r.GetInt64(0);
                    long iid = r.GetInt64(2);
                    long lastmodificationtime = r.GetInt64(3);
                    string entryid = r.GetString(4);

                    IEnumerable<Note> candidates = notes.Where(inote => inote.entryid.Equals(entryid));
                    Note note = candidates.Count() == 0 ? null : candidates.First();

                    // A logged entryid with no current note was deleted locally since the last
                    // sync, so a delete-marked placeholder carrying the logged ids stands in for
                    // it.
                    if (note == null) {
                        Note placeholder = new Note(null, null);
                        placeholder.id = id;
                        placeholder.iid = iid;
                        placeholder.entryid = entryid;
                        placeholder.action = Note.ACTION_DELETE;
                        notes.Add(placeholder);
                        continue;
                    }

                    // Skips a second log row for an entryid that has already become a placeholder.
                    if (note.action == Note.ACTION_DELETE) {
                        continue;
                    }

                    note.id = id;
                    note.iid = iid;
                    // Example: a log time of 100 and a note time of 100 give ACTION_NONE, while a
                    // note time of 120 gives ACTION_UPDATE.
                    note.action = (lastmodificationtime == note.lastModificationTime) ? Note.ACTION_NONE : Note.ACTION_UPDATE;
                }
                r.Close();
            } finally {
                if (conn != null) {
                    conn.Close();
                }
            }

            // Each device change item is matched to a note through the logged iid. Every matched
            // note is removed from notes at the end of the pass, so the final loop emits nothing
            // more for it.
            foreach (ProtSyncItem.ChItem chitem in chitems) {
                IEnumerable<Note> candidates = notes.Where(inote => inote.iid == chitem.id);
                Note note = candidates.Count() == 0 ? null : candidates.First();

                // With no log link, the code looks for an unlogged note (id 0), not marked
                // deleted, whose content equalsTc the device's note. This pairs notes that exist
                // on both sides before they share a log row.
                if (note == null) {
                    Note deviceNote = chitem.details as Note;
                    Note lookalike = null;

                    if (deviceNote != null) {
                        IEnumerable<Note> lookalikes = notes.Where(inote => inote.equalsTc(deviceNote) && inote.action != Note.ACTION_DELETE && inote.id == 0);
                        lookalike = lookalikes.Count() == 0 ? null : lookalikes.First();
                    }

                    if (lookalike == null) {
                        if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) {
                            actions.Add(new ChangeAction(chitem.id, "", ChangeAction.ACTION_PUT));
                        } else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED) {
                            actions.Add(new ChangeAction(chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                        }
                    } else {
                        // those matched to be similar and they likely be the same,
                        // but cannot be sure (could be some changes in one another),
                        // add a modified locally and remove in syncdb
                        if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) {
                            actions.Add(new ChangeAction(chitem.id, lookalike.entryid, ChangeAction.ACTION_UPDATE));
                            // Removing the lookalike keeps it from matching a later item and from
                            // getting an extra action in the final loop.
                            notes.Remove(lookalike);
                        } else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED) {
                            actions.Add(new ChangeAction(chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                        }
                    }
                    continue;
                }

                if (chitem.action == ProtSyncItem.ChItem.CHANGE_MODIFIED) {
                    if (note.action == Note.ACTION_NONE) {
                        actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_PUT));
                    } else if (note.action == Note.ACTION_UPDATE) {
                        // Both sides changed: CONFLICT_P queues PUT for the device item, and any
                        // other setting queues GET for the local entry.
                        if (this.sreq.conflwin == ProtSyncRequest.CONFLICT_P) {
                            actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_PUT));
                        } else {
                            actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_GET));
                        }
                    } else if (note.action == Note.ACTION_DELETE) {
                        // Device modified a note deleted locally: CONFLICT_P queues two actions,
                        // DELETELOCAL for the local entryid with id 0 and PUT for the device item
                        // with no entryid. Otherwise a single DELETELOCAL links both.
                        if (this.sreq.conflwin == ProtSyncRequest.CONFLICT_P) {
                            actions.Add(new ChangeAction(0, note.entryid, ChangeAction.ACTION_DELETELOCAL));
                            actions.Add(new ChangeAction(chitem.id, "", ChangeAction.ACTION_PUT));
                        } else {
                            actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_DELETELOCAL));
                        }
                    }
                } else if (chitem.action == ProtSyncItem.ChItem.CHANGE_REMOVED) {
                    if (note.action == Note.ACTION_NONE) {
                        actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_DELETELOCAL));
                    } else if (note.action == Note.ACTION_UPDATE) {
                        // Device removed a note changed locally: CONFLICT_P gives one DELETELOCAL
                        // for the pair. Otherwise the two sides get separate actions, DELETELOCAL
                        // with no entryid and GET with id 0.
                        if (this.sreq.conflwin == ProtSyncRequest.CONFLICT_P) {
                            actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_DELETELOCAL));
                        } else {
                            actions.Add(new ChangeAction(chitem.id, "", ChangeAction.ACTION_DELETELOCAL));
                            actions.Add(new ChangeAction(0, note.entryid, ChangeAction.ACTION_GET));
                        }
                    } else if (note.action == Note.ACTION_DELETE) {
                        actions.Add(new ChangeAction(chitem.id, note.entryid, ChangeAction.ACTION_DELETELOCAL));
                    }
                }
                notes.Remove(note);
            }

            // The remaining notes had no device change item. Changed notes yield GET, delete
            // placeholders yield DELETELOCAL, and unchanged notes yield nothing.
            foreach (Note note in notes) {
                if (note.action != Note.ACTION_NONE) {
                    actions.Add(new ChangeAction(note.iid, note.entryid, (note.action == Note.ACTION_UPDATE) ? ChangeAction.ACTION_GET : ChangeAction.ACTION_DELETELOCAL));
                }
            }
            return actions.ToArray();
        }
    }
}
