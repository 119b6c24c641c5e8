/*
 * Exposes a sync protocol as XML-RPC methods, with each request kept as an item in the shared
 * ProtHandler.Instance registry under a numeric id. PairRequest and InitiateSyncRequest register
 * an item and return its id. The client then passes that id back to push change items and record
 * details, build and page through a change list, and read, write or delete single records.
 * CommitRequest or AbortRequest ends the exchange and removes the item; GetRequestStatus also
 * removes it once its progression turns negative. Most methods check the item's concrete type
 * before delegating to it, and report failure as negative codes or empty strings instead of
 * throwing.
 */
using System;
using System.Linq;
using CookComputing.XmlRpc;
using BelraTix.Db;
using BelraTix.Model;
using BelraTix.Outl;
using log4net;

namespace BelraTix.Net
{
    class SyncMain : XmlRpcServerProtocol
    {
        /// <summary>
        /// log4net logger used only for exception details and internal errors, kept apart from the
        /// Logger.logMessage entries written for each request step.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("SyncMain");

        /// <summary>
        /// Negative status codes shared by the methods below, so a client can tell them from
        /// non-negative ids, progressions and sizes.
        /// </summary>
        public const int STATUS_ERROR = -1;
        public const int STATUS_ABORTED = -2;
        public const int STATUS_IGNORED = -4;
        public const int STATUS_BUSY = -5;
        public const int STATUS_OUTLOOKLESS = -6;

        /// <summary>
        /// Wraps the pairing data in a PairReqProtItem and registers it. The returned id is what
        /// the client passes to GetRequestStatus, CommitRequest or AbortRequest.
        /// </summary>
        [XmlRpcMethod("belratix.PairRequest")]
        public long PairRequest(PairRequest request)
        {
            Logger.logMessage(Logger.Severity.MESSAGE, Properties.Resources.pairing_request);
            return ProtHandler.Instance.registerItem(new PairReqProtItem(request));
        }

        [XmlRpcMethod("belratix.GetRequestStatus")]
        public int getRequestStatus(long id)
        {
            // A negative progression marks a request that has ended badly. The item is logged and
            // removed here, but its progression is still returned once; any later call with the
            // same id finds nothing and gets STATUS_ABORTED.
            ProtItem item = ProtHandler.Instance.getItem(id);
            if (item != null && item.Progression < 0)
            {
                Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.request_aborted, item.getRequestName()));
                Logger.logMessage(Logger.Severity.MESSAGE, "------------------------------");
                ProtHandler.Instance.removeItem(id);
            }
            if (item != null)
                return item.Progression;
            // Unknown ids, including ids already committed, aborted or removed above, all report
            // as STATUS_ABORTED.
            return STATUS_ABORTED;
        }

        [XmlRpcMethod("belratix.ServerInfo")]
        public SrvInfo serverInfo()
        {
            try
            {
                // The custom-certificate state goes over the wire as 1 or 0 because XML-RPC
                // carries it here as an int.
                return new SrvInfo(0, 37, Dao.Instance.getDbUid(), SslServer.Port, SslServer.IsUsingCustomCert ? 1 : 0);
            }
            catch (Exception x)
            {
                // On any failure, such as the database uid lookup throwing, both leading fields
                // carry STATUS_ERROR and the exception message takes the place of the uid.
                return new SrvInfo(STATUS_ERROR, STATUS_ERROR, x.Message, 0, 0);
            }
        }

        [XmlRpcMethod("belratix.AbortRequest")]
        public void abortRequest(long id, bool stopped, string message)
        {
            // Unknown ids are ignored silently: nothing is logged and nothing is removed.
            ProtItem item = ProtHandler.Instance.getItem(id);
            if (item != null)
            {
                if (item is ProtSyncItem)
                {
                    // A sync item that already reports itself aborted gets no stop or abort entry.
                    // It is still removed and abort() is still called below, so repeated abort
                    // calls log the request name again each time.
                    if (!(item as ProtSyncItem).IsAborted)
                    {
                        // stopped separates a user stop, logged as a warning, from a failure,
                        // logged as an error with the client's message appended when it is not
                        // blank.
                        if (stopped)
                        {
                            Logger.logMessage(Logger.Severity.WARNING, Properties.Resources.stop_request);
                        }
                        else
                        {
                            Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.abort_request + (String.IsNullOrWhiteSpace(message) ? "" : " " + message));
                        }
                    }
                }
                else
                {
                    if (stopped)
                    {
                        Logger.logMessage(Logger.Severity.WARNING, Properties.Resources.stop_request);
                    }
                    else
                    {
                        Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.abort_request + (String.IsNullOrWhiteSpace(message) ? "" : " " + message));
                    }

                }
                // The item leaves the registry before abort() runs, so other calls with this id no
                // longer find it while it is being torn down.
                ProtHandler.Instance.removeItem(id);
            }
            if (item != null)
            {
                item.abort();
                Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.request_aborted, item.getRequestName()));
                Logger.logMessage(Logger.Severity.MESSAGE, "------------------------------");
            }
        }

        [XmlRpcMethod("belratix.CommitRequest")]
        public OpResult commitRequest(long id)
        {
            try
            {
                // Removal happens before commit(), so the request is gone from the registry even
                // when commit() throws. An unknown id yields a null item, the commit call then
                // throws, and the catch turns that into STATUS_ERROR with the exception message.
                ProtItem item = ProtHandler.Instance.getItem(id);
                ProtHandler.Instance.removeItem(id);
                item.commit();
                Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.request_finished_ok, item.getRequestName()));
                Logger.logMessage(Logger.Severity.MESSAGE, "------------------------------");
                return new OpResult(0, "");
            }
            catch (Exception x)
            {
                // Only the separator is logged on failure; the exception message goes back to the
                // client in the OpResult.
                Logger.logMessage(Logger.Severity.MESSAGE, "------------------------------");
                return new OpResult(STATUS_ERROR, x.Message);
            }
        }

        [XmlRpcMethod("belratix.InitiateSyncRequest")]
        public OpResult initiateSyncRequest(SyncReqest sreq)
        {
            // The request must come from a known device. An unknown uid returns -3 before any sync
            // item is built.
            Device d = MModel.Instance.getDevice(sreq.uid);
            if (d == null)
            {
                Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.initiate_request + " - " + Properties.Resources.unkdevice);
                return new OpResult(-3, Properties.Resources.unkdevice);
            }
            ProtSyncItem item = null;
            try
            {
                // resolveSyncItem picks the concrete sync item for the request. Each exception
                // type it can throw maps to its own result code below.
                item = ProtSyncItem.resolveSyncItem(sreq);
                Logger.logMessage(Logger.Severity.MESSAGE, Properties.Resources.sync_initiated + " - " + item.getRequestName());
            }
            catch (NotSupportedException)
            {
                // Unsupported operations return STATUS_ERROR with a fixed text and are not logged,
                // unlike the other failures.
                return new OpResult(STATUS_ERROR, Properties.Resources.unsupportedop);
            }
            catch (InvalidOperationException x)
            {
                Logger.logMessage(Logger.Severity.ERROR, x.Message);
                // Invalid operations return -4 with the exception message, after logging it as an
                // error.
                return new OpResult(-4, x.Message);
            }
            catch (System.IO.FileNotFoundException x)
            {
                // A missing-file exception whose message mentions Outlook switches the Outlook
                // controller into less mode and returns -4 with the outlook_less text. Any other
                // missing file falls through to STATUS_ERROR.
                if (x != null && x.Message.Contains("Outlook"))
                {
                    OController.LessMode = true;

                    log.Error("cound not initialize outlook", x);
                    Logger.logMessage(Logger.Severity.ERROR, x.Message);

                    Logger.logMessage(Logger.Severity.WARNING, Properties.Resources.outlook_less);
                    return new OpResult(-4, Properties.Resources.outlook_less);
                }

                return new OpResult(STATUS_ERROR, x.Message);
            }
            catch (OutlookLessException x)
            {
                Logger.logMessage(Logger.Severity.WARNING, Properties.Resources.deactivate_response);
                return new OpResult(STATUS_OUTLOOKLESS, x.Message);
            }
            catch (Exception x)
            {
                Logger.logMessage(Logger.Severity.ERROR, x.Message);
                return new OpResult(STATUS_ERROR, x.Message);
            }
            // Test items are never registered, so the client gets 0 instead of an id and has no
            // item to send later calls to.
            if (item is ProtTestSyncItem)
                return new OpResult(0, "go");
            // The new request id travels back in the OpResult's code field, with "go" as the text.
            return new OpResult(ProtHandler.Instance.registerItem(item), "go");
        }

        [XmlRpcMethod("belratix.InsertChangeItem")]
        public int insertChangeItem(long rid, long id, int action)
        {
            // Each change item is accepted only for a registered sync request; any other id or
            // item type gives STATUS_ERROR.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            (item as ProtSyncItem).insertChItem(new ProtSyncItem.ChItem(id, action));
            return 0;
        }

        [XmlRpcMethod("belratix.InsertChangeItems")]
        public int insertChangeItems(long rid, SChItem[] items)
        {
            // Stops at the first failed insert and returns its code. Items inserted before it stay
            // in the request, because each call looks the item up and inserts on its own.
            foreach (SChItem schItem in items)
            {
                int r = insertChangeItem(rid, schItem.id, schItem.action);
                if (r < 0)
                    return r;
            }
            return 0;
        }

        [XmlRpcMethod("belratix.InsertNote")]
        public int insertNote(long rid, long id, SNote note)
        {
            // Turns the wire note into a Note and files it under the client's id, so it can be
            // compared during change-list calculation. The log entry uses the note's title.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            (item as ProtSyncItem).insertDetails(id, new Note(note.text, note.categories));
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.comparing_note, note.getTitle()));
            return 0;
        }

        [XmlRpcMethod("belratix.InsertNotes")]
        public int insertNotes(long rid, SIdNote[] notes)
        {
            // Same first-failure rule as insertChangeItems: earlier notes stay inserted.
            foreach (SIdNote idn in notes)
            {
                int r = insertNote(rid, idn.id, idn.note);
                if (r < 0)
                    return r;
            }
            return 0;
        }

        [XmlRpcMethod("belratix.InsertCategory")]
        public int insertCategory(long rid, long id, SCateg categ)
        {
            // Categories are added as details like notes, but without a log entry, and there is no
            // batch form here.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            (item as ProtSyncItem).insertDetails(id, new Category(categ.text, categ.colorid));
            return 0;
        }

        [XmlRpcMethod("belratix.InsertTask")]
        public int insertTask(long rid, long id, STask task)
        {
            // Stores the task under the client's id and logs its subject.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            (item as ProtSyncItem).insertDetails(id, new Task(task));
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.comparing_task, task.subject));
            return 0;
        }

        [XmlRpcMethod("belratix.InsertTasks")]
        public int insertTasks(long rid, SIdTask[] tasks)
        {
            // Returns the first negative code; tasks already inserted are kept.
            foreach (SIdTask idt in tasks)
            {
                int r = insertTask(rid, idt.id, idt.task);
                if (r < 0)
                    return r;
            }
            return 0;
        }

        [XmlRpcMethod("belratix.InsertContact")]
        public int insertContact(long rid, long id, SContact contact)
        {
            // Stores the contact and logs it by first and last name.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            (item as ProtSyncItem).insertDetails(id, new Contact(contact));
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.comparing_contact, contact.firstname, contact.lastname));
            return 0;
        }

        [XmlRpcMethod("belratix.InsertContacts")]
        public int insertContacts(long rid, SIdContact[] contacts)
        {
            // Returns the first negative code; contacts already inserted are kept.
            foreach (SIdContact idc in contacts)
            {
                int r = insertContact(rid, idc.id, idc.contact);
                if (r < 0)
                    return r;
            }
            return 0;
        }

        [XmlRpcMethod("belratix.InsertCalEvent")]
        public int insertCalEvent(long rid, long id, SCalEvent cev)
        {
            // Stores the event and logs its title with the start value from
            // getRealDtStartAsString.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            (item as ProtSyncItem).insertDetails(id, new CalEvent(cev));
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.comparing_calevent, cev.title, cev.getRealDtStartAsString()));
            return 0;
        }

        [XmlRpcMethod("belratix.InsertCalEvents")]
        public int insertCalEvents(long rid, SIdCalEvent[] calevents)
        {
            // Returns the first negative code; events already inserted are kept.
            foreach (SIdCalEvent idcev in calevents)
            {
                int r = insertCalEvent(rid, idcev.id, idcev.calevent);
                if (r < 0)
                    return r;
            }
            return 0;
        }

        [XmlRpcMethod("belratix.CalculateChangeList")]
        public int calculateChangeList(long rid)
        {
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;            
            // The progression is read before initCalcChangeList runs, so the caller receives the
            // state the request was in when calculation was started, not the state afterwards.
            int r = item.Progression;
            (item as ProtSyncItem).initCalcChangeList();
            Logger.logMessage(Logger.Severity.MESSAGE, Properties.Resources.sync_calculated + " - " + item.getRequestName());
            return r;
        }

        [XmlRpcMethod("belratix.GetChangeListSize")]
        public int getChangeListSize(long rid)
        {
            // The size lets the client choose the fromIndex/toIndex ranges for GetChangeList
            // paging.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return STATUS_ERROR;
            return (item as ProtSyncItem).getChangeListSize();
        }

        [XmlRpcMethod("belratix.GetChangeList")]
        public ChangeAction[] getChangeList(long rid, int fromIndex, int toIndex)
        {
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
            {
                // An unknown or wrong-type id returns a one-element array whose action is
                // STATUS_ERROR, so the client always gets an array to inspect.
                ChangeAction[] ca = new ChangeAction[1];
                ca[0].action = STATUS_ERROR;
                return ca;
            }
            // The slice bounds are passed through unchecked; range handling is left to
            // getChangeSubList.
            return (item as ProtSyncItem).getChangeSubList(fromIndex, toIndex);
        }

        [XmlRpcMethod("belratix.GetFileChangeList")]
        public FileChangeAction[] getFileChangeList(long rid, int fromIndex, int toIndex)
        {
            ProtItem item = ProtHandler.Instance.getItem(rid);
            // File change lists need a file sync item specifically, not any sync item.
            if (item == null || !(item is ProtFileSyncItem))
            {
                FileChangeAction[] ca = new FileChangeAction[1];
                ca[0].action = STATUS_ERROR;
                return ca;
            }
            return (item as ProtFileSyncItem).getFileChangeSubList(fromIndex, toIndex);
        }

        [XmlRpcMethod("belratix.GetPort")]
        public int getPort(long rid)
        {
            // Returns the port held by the file sync request, or STATUS_ERROR when the id is not a
            // file sync request.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtFileSyncItem))
            {
                return STATUS_ERROR;
            }
            return (item as ProtFileSyncItem).Port;
        }

        [XmlRpcMethod("belratix.PairItem")]
        public OpResult pairItem(long rid, ChangeAction cha)
        {
            // The pairing result comes straight from the sync item; only an unknown or wrong-type
            // id is answered here.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return new OpResult(STATUS_ERROR, Properties.Resources.proterror);
            return (item as ProtSyncItem).pairItem(cha);
        }

        [XmlRpcMethod("belratix.GetNote")]
        public NoteData getNote(long rid, string entryid)
        {
            // The note lookup is passed true along with the entry id; errors come back inside
            // NoteData with an empty third field.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtNoteSyncItem))
                return new NoteData(STATUS_ERROR, Properties.Resources.proterror, "");
            return (item as ProtNoteSyncItem).getNote(entryid, true);
        }

        [XmlRpcMethod("belratix.GetCategory")]
        public CategoryData getCategory(long rid, string entryid)
        {
            // A wrong-type or unknown id yields CategoryData with STATUS_ERROR, the protocol error
            // text and 0 as the last field.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCategSyncItem))
                return new CategoryData(STATUS_ERROR, Properties.Resources.proterror, 0);
            return (item as ProtCategSyncItem).getCategory(entryid, true);
        }

        [XmlRpcMethod("belratix.GetTask")]
        public TaskData getTask(long rid, string entryid)
        {
            // Wrong-type ids and exceptions during lookup both return STATUS_ERROR with an empty
            // STask. Only the exception case is written to the log4net logger.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtTaskSyncItem))
                return new TaskData(STATUS_ERROR, new STask());

            try
            {
                return (item as ProtTaskSyncItem).getTask(entryid, true);
            }
            catch (Exception x)
            {
                log.Error("could not retrieve task", x);
                return new TaskData(STATUS_ERROR, new STask());
            }
        }

        [XmlRpcMethod("belratix.GetContact")]
        public ContactData getContact(long rid, string entryid)
        {
            // Unlike getTask, exceptions from getContact are not caught here.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtContactSyncItem))
                return new ContactData(STATUS_ERROR, new SContact());
            return (item as ProtContactSyncItem).getContact(entryid, true);
        }

        [XmlRpcMethod("belratix.GetCalEvent")]
        public CalEventData getCalEvent(long rid, string entryid)
        {
            // The error result carries an SCalEvent built with true, as the ctor requires an
            // argument.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCalSyncItem))
                return new CalEventData(STATUS_ERROR, new SCalEvent(true));
            return (item as ProtCalSyncItem).getCalEvent(entryid, true);
        }

        [XmlRpcMethod("belratix.SetCalendarExtras")]
        public void setCalendarExtras(long rid, int count, int access)
        {
            // There is no return value, so an unknown id can only be reported through both
            // loggers.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCalSyncItem))
            {
                Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.proterror);
                log.Error("setCalendarExtras to unknown request id");
                return;
            }
            (item as ProtCalSyncItem).setExtras(count, access);
        }

        [XmlRpcMethod("belratix.SetNote")]
        public string setNote(long rid, ChangeAction cha, SNote note)
        {
            // An empty string is the failure signal for all Set* methods; on success the string
            // comes from the item's setter.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtNoteSyncItem))
                return "";
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.received_note, note.getTitle()));
            return (item as ProtNoteSyncItem).setNote(cha, note);
        }

        [XmlRpcMethod("belratix.SetCategory")]
        public string setCategory(long rid, ChangeAction cha, SCateg categ)
        {
            // The category's text is logged before the item applies the change.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCategSyncItem))
                return "";
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.received_category, categ.text));
            return (item as ProtCategSyncItem).setCategory(cha, categ);
        }

        [XmlRpcMethod("belratix.SetTask")]
        public string setTask(long rid, ChangeAction cha, STask task)
        {
            // Logs the task subject, then returns whatever setTask produces.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtTaskSyncItem))
                return "";
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.received_task, task.subject));
            return (item as ProtTaskSyncItem).setTask(cha, task);
        }

        [XmlRpcMethod("belratix.SetEvent")]
        public string setEvent(long rid, ChangeAction cha, SCalEvent calevent)
        {
            // Events are logged with title and start value, the same way insertCalEvent logs them.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCalSyncItem))
                return "";
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.received_calevent, calevent.title, calevent.getRealDtStartAsString()));
            return (item as ProtCalSyncItem).setCalEvent(cha, calevent);
        }

        [XmlRpcMethod("belratix.SetContact")]
        public string setContact(long rid, ChangeAction cha, SContact contact)
        {
            // Contacts are logged by first and last name before being applied.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtContactSyncItem))
                return "";
            Logger.logMessage(Logger.Severity.MESSAGE, String.Format(Properties.Resources.received_contact, contact.firstname, contact.lastname));
            return (item as ProtContactSyncItem).setContact(cha, contact);
        }

        [XmlRpcMethod("belratix.DeleteNote")]
        public int deleteNote(long rid, ChangeAction cha)
        {
            // Delete methods return 0 once the item has been called; they carry no result from the
            // item itself.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtNoteSyncItem))
                return STATUS_ERROR;
            (item as ProtNoteSyncItem).deleteNote(cha);
            return 0;
        }

        [XmlRpcMethod("belratix.DeleteCategory")]
        public int deleteCategory(long rid, ChangeAction cha)
        {
            // Returns STATUS_ERROR only when the id is unknown or not a category sync request.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCategSyncItem))
                return STATUS_ERROR;
            (item as ProtCategSyncItem).deleteCategory(cha);
            return 0;
        }

        [XmlRpcMethod("belratix.DeleteTask")]
        public int deleteTask(long rid, ChangeAction cha)
        {
            // Returns STATUS_ERROR only when the id is unknown or not a task sync request.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtTaskSyncItem))
                return STATUS_ERROR;
            (item as ProtTaskSyncItem).deleteTask(cha);
            return 0;
        }

        [XmlRpcMethod("belratix.DeleteContact")]
        public int deleteContact(long rid, ChangeAction cha)
        {
            // Returns STATUS_ERROR only when the id is unknown or not a contact sync request.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtContactSyncItem))
                return STATUS_ERROR;
            (item as ProtContactSyncItem).deleteContact(cha);
            return 0;
        }

        [XmlRpcMethod("belratix.DeleteEvent")]
        public int deleteEvent(long rid, ChangeAction cha)
        {
            // Returns STATUS_ERROR only when the id is unknown or not a calendar sync request.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtCalSyncItem))
                return STATUS_ERROR;
            (item as ProtCalSyncItem).deleteEvent(cha);
            return 0;
        }

        [XmlRpcMethod("belratix.InsertFileList")]
        public int insertFileList(long rid, FileItem[] items)
        {
            // Hands the client's file list to the file sync request in one call; there is no
            // per-item loop here.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtFileSyncItem))
                return STATUS_ERROR;
            (item as ProtFileSyncItem).insertFileItems(items);
            return 0;
        }

        [XmlRpcMethod("belratix.SetDirEntries")]
        public int setDirEntries(long rid, DirEntry[] direntries)
        {
            // Directory entries also go in as a whole array and return 0 once accepted.
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtFileSyncItem))
                return STATUS_ERROR;
            (item as ProtFileSyncItem).setDirEntries(direntries);
            return 0;
        }

        [XmlRpcMethod("belratix.GetOutlookUserAddress")]
        public OpResult getOutlookUserAddress(long rid)
        {
            ProtItem item = ProtHandler.Instance.getItem(rid);
            if (item == null || !(item is ProtSyncItem))
                return new OpResult(STATUS_ERROR, Properties.Resources.proterror); 
            // A null or whitespace-only address is treated as missing and returned as STATUS_ERROR
            // with the addressempty text.
            string outlookUserAddress = (item as ProtSyncItem).getOutlookUserAddress();

            if (outlookUserAddress == null || outlookUserAddress.Trim().Length == 0)
            {
                Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.addressempty);
                return new OpResult(STATUS_ERROR, Properties.Resources.addressempty);
            }
               
               // The address is fetched a second time here, not taken from the value checked
               // above.
               return new OpResult(0, (item as ProtSyncItem).getOutlookUserAddress());
        }

        [XmlRpcMethod("belratix.useSSL")]
        public void useSSL(long rid, int useSsl)
        {
            ProtItem item = ProtHandler.Instance.getItem(rid);
            // Unknown or non-file requests are ignored without any log entry; any non-zero int
            // enables SSL.
            if (item == null || !(item is ProtFileSyncItem))
                return;
            (item as ProtFileSyncItem).UseSSL = useSsl != 0;
        }
    }
}
