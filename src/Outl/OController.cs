/*
 * Bridges the program's sync model and the local Outlook store through COM interop. It reads
 * notes, tasks, contacts, calendar events and categories from the default folders into model
 * objects, and it creates, changes and deletes Outlook items from the model's S-structures. One
 * shared controller holds the Outlook Application and MAPI namespace, and it reconnects to both
 * when a probe call on them fails. Most reads and writes run under one lock, so COM calls from
 * different threads do not interleave. Items are found by entry ID within the default folder's
 * store. A recurring-event occurrence is addressed as the parent entry ID, then ';', then the UTC
 * ticks of its original date. Calendar writes go through fillCalEventItem, and its return code
 * decides whether an item is sent, saved or answered.
 */
namespace BelraTix.Outl
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Text;
	using BelraTix.Model;
	using BelraTix.Net;
	using BelraTix.Utils;
	using BelraTix.Properties;
	using log4net;
	using Outlook = Microsoft.Office.Interop.Outlook;
	#pragma warning disable 1591

	class OController
	{
		/// <summary>
		/// When true, Instance returns null, so callers get no controller and no Outlook connection
		/// is opened.
		/// </summary>
		public static bool LessMode
		{
			set;get;
		}

		/// <summary>
		/// Reads the "noappointemail" setting, which defaults to false. When that setting is on,
		/// invitations, cancellations and meeting responses are not sent, and the affected items
		/// are only saved or deleted locally.
		/// </summary>
		public static bool SendAppointments
		{
			get {
				return !AppSettings.Instance.getBool("noappointemail",false);
			}

		}
		
		/// <summary>
		/// Creates the controller on first access and reuses it afterwards. Creating it connects to
		/// Outlook through Ns, and may start Outlook.
		/// </summary>
		public static OController Instance{
			get{
				if (LessMode) return null;
				if (instance == null) instance = new OController();
				return instance;
			}
			
		}
		
		/// <summary>
		/// Releases the COM references held by the current instance and ignores release errors. The
		/// static instance itself stays set, so a later Instance call returns the same object. Its
		/// OApp and Ns getters then fail their probe calls and reconnect.
		/// </summary>
		public static void DestroyInstance(){
			if (instance != null){
				try{
				
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(instance.oApp);
				} catch (Exception)
				{
					
				}
				try{
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(instance._ns);
				} catch (Exception)
				{}
			}
		}
		/// <summary>
		/// Guards every public read and write that touches COM. Monitor locks are re-entrant for
		/// the owning thread, which this class needs: createEvent calls changeEvent, changeCategory
		/// calls deleteCategory and createCategory, and many methods call getOutlookUserAddress,
		/// and each of these takes the lock again.
		/// </summary>
		protected object olock = new object();
		/// <summary>
		/// Marker text in a task body. fillTask reports a daily, regenerating task whose body
		/// contains it as a weekly task.
		/// </summary>
		private const string WEEKLY_HELPER = "_weekly_";

		
		private static readonly ILog log = LogManager.GetLogger(typeof(OController).Name);
		
		
		/// <summary>
		/// Touching Ns here obtains the Outlook application and MAPI namespace when the controller
		/// is built, not on first use.
		/// </summary>
		public OController()
    	{
			_ = Ns;
    	}
		
		protected Microsoft.Office.Interop.Outlook.MAPIFolder GetDefaultFolder(Outlook.OlDefaultFolders folder){
			return Ns.GetDefaultFolder(folder);
		}
		
		
		private static OController instance;
		
		private Outlook.Application oApp;
		
		private Outlook.NameSpace _ns;
		
		/// <summary>
		/// On first use, fetches the MAPI namespace from OApp. On later calls it probes
		/// oApp.ProductCode. If the probe throws because the connection is dead, it releases the
		/// stale namespace, ignoring errors, and requests a new one through OApp, which reconnects
		/// the application as well.
		/// </summary>
		private Outlook.NameSpace Ns{
			get{
				if (_ns == null){
					_ns = OApp.GetNamespace("MAPI");
				} else {
					try{
						var test = oApp.ProductCode;
					} catch (Exception) {
						try{
							System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_ns);
						} catch (Exception)
						{
							
						}
						_ns = OApp.GetNamespace("MAPI");
					}
				}
				return _ns;
			}
		}
		
				
		/// <summary>
		/// Probes the cached application with ProductCode. When oApp is still null, the property
		/// access throws NullReferenceException and lands in the same catch, so first use and a
		/// dead connection take one path. That path releases the old reference, starts Outlook
		/// minimized if no process named "outlook" runs, and creates a new Application object.
		/// Errors from starting the process are ignored; an error from creating the Application
		/// reaches the caller.
		/// </summary>
		private Outlook.Application OApp{
			get{
				
				try{
					var test = oApp.ProductCode;
				} catch (Exception) {
					if (oApp != null) {
						try
						{
							System.Runtime.InteropServices.Marshal.FinalReleaseComObject(this.oApp);
						} catch (Exception)
						{
							
						}
					}
					try{
						// GetProcessesByName matches the process name without its ".exe"
						// extension. Outlook is launched only when no such process is found, so an
						// already running instance is never started twice.
						if (Process.GetProcessesByName("outlook").Length == 0){
							var process = new System.Diagnostics.Process();
							process.StartInfo.FileName = "outlook.exe";
							process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
							process.Start();
						}
					} catch (Exception)
					{
						
					}
					
					this.oApp = new Outlook.Application();
				}
				return this.oApp;
			}
		}
		
		
		
		
		protected Outlook.MAPIFolder getTrashFolder()
    	{
			return Ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDeletedItems);
        }
		
		
		/// <summary>
		/// Walks the notes folder by 1-based index up to the count read before the loop. Each step
		/// reports progress and gives the caller's sync item a chance to abort. Entries that are
		/// not NoteItem objects are released and skipped. Each note becomes a Note with its entry
		/// ID, its modification ticks, its body, and its categories with commas turned into
		/// semicolons.
		/// </summary>
		public Note[] getNotes(ProtSyncItem psi)
        {
            string msg = Properties.Resources.reading_outldata + " - " + Properties.Resources.notes;
			lock(olock){
	            List<Note> notes = new List<Note>();
				
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderNotes);
	            Outlook.Items noteitems = folder.Items;
	
	            // Outlook Items collections are 1-based, so i runs from 1 to itemCount inclusive.
	            int i = 1;
	            int itemCount = noteitems.Count;
				try{
		            while (i <= itemCount)
		            {
		                Logger.progress(msg, i, itemCount);
		                // If checkabort throws, the exception leaves the loop, and the finally
		                // below still releases the items collection and the folder.
		                if (psi != null) psi.checkabort();
		
		                object it = noteitems[i];
		                if (!(it is Outlook.NoteItem))
		                {
		                    releaseComObject(it);
		                    i++;
		                    continue;
		                }
		                Outlook.NoteItem nt = (Outlook.NoteItem)it;
		
		                notes.Add(new Note(nt.EntryID, nt.LastModificationTime.Ticks, nt.Body, nt.Categories.commasToSemis()));
		                releaseComObject(nt);
		                i++;
		            }
				} finally {
					releaseComObject(noteitems);
    				releaseComObject(folder);
				}
				
	            return notes.ToArray();
			}
        }
		
		/// <summary>
		/// Turns null strings from unset Outlook properties into "", so model fields and string
		/// comparisons never meet a null.
		/// </summary>
		private string nz(string s){
			if (s == null) return "";
			return s;
		}
		
		/// <summary>
		/// Releases a COM object. Managed objects (the Outlook stand-in) are left alone, because
		/// Marshal.ReleaseComObject throws for anything that is not a COM object.
		/// </summary>
		private static void releaseComObject(object o){
			if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
		}
		
		/// <summary>
		/// The same for FinalReleaseComObject, where a call is not inside a catch.
		/// </summary>
		private static void finalReleaseComObject(object o){
			if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o);
		}
		
		/// <summary>
		/// Cuts the string at the first '+', for example "x+02:00" becomes "x". Strings without '+'
		/// are returned unchanged, and so are negative offsets or a trailing 'Z'. A null argument
		/// throws because IndexOf is called on it.
		/// </summary>
		public static string removeTimeZoneFromString(string s){
			int plusind = s.IndexOf('+');
			if (plusind < 0 ) return s;
			return s.Substring(0,plusind);
		}
		
		/// <summary>
		/// fills outlook item from CalEvent c
		/// newevent - is used to determine if this is result of new event from other side. In case organizer is added as attendee
		/// it will not be sent in invitation.
		/// </summary>
		private int fillCalEventItem(Outlook.AppointmentItem i,BelraTix.Net.SCalEvent c,int newevent)
    	{
			// This overload passes notrecurrentfields as false, so the whole item is written,
			// including its recurrence pattern.
			return fillCalEventItem(i,c,false,newevent);
		}
		
		/// <summary>
		/// fills outlook item from CalEvent c
		/// newevent - is used to determine if this is result of new event from other side. In case organizer is added as attendee
		/// it will not be sent in invitation.
		/// </summary>
		private int fillCalEventItem(Outlook.AppointmentItem i, BelraTix.Net.SCalEvent c, bool notrecurrentfields, int newevent)
    	{
			// createEvent and changeEvent send the item when the result is -100. changeEvent turns
			// a result from 0 to 2 into a meeting response.
			int needsSend = -1; //-1 - no action , 0-2 - response type needed, -100 - send invitation (to someone or add/remove someone)
			
			string outlookUserAddress = getOutlookUserAddress();
			// An item with no Organizer yet, such as a freshly added one, is treated as organized
			// by the current user.
			string organizerEmail = nz(i.Organizer).Length==0?outlookUserAddress: getOrganizerEmail(i);
			bool amOrganizer = false;
			bool syncAttendees = true;//if someone else organized this event, there's normally no point deal with attendees
			
			if (outlookUserAddress.Equals(organizerEmail,StringComparison.CurrentCultureIgnoreCase)){
				amOrganizer = true;
			}
			
			//we have to deal with case when the organizer changes and somebody is removed. in this case:
			//body is not synced, but somebody sees changes
			//we check this by looking at attendees. in case there are no attendees (should not be the case for invitations)
			//or there are not other organizer/owned by organizer. we must be invited
			if (!amOrganizer && newevent == 0){
				if (nz(i.RequiredAttendees).Length > 0 || nz(i.OptionalAttendees).Length > 0){
					//we are invited
					syncAttendees = false;
				}
			}
			
			if (syncAttendees){
				// For a recurring item, times live on the recurrence pattern, which is written
				// further down. So only single items, and single occurrences (notrecurrentfields
				// true), get Start, End and AllDayEvent set here.
				if (!i.IsRecurring || notrecurrentfields) {
		        	i.AllDayEvent = c.allday == 1;
		        	// All-day dates drop any '+' offset before parsing, while timed starts and
		        	// ends are parsed with their offset.
		        	if (c.allday == 1) {
		        		i.Start = DateUtils.StringToDate(removeTimeZoneFromString(c.dtstart));
		
		        		// An empty dtend means the length comes from duration in milliseconds:
		        		// 5400000 / 60000 gives 90 minutes. A negative duration leaves the item's
		        		// Duration as it is.
		        		if (c.dtend.Equals("")) {
		        			if (c.duration >= 0) i.Duration = (int)(c.duration / 60000);
		        		} else {
		        			i.End = DateUtils.StringToDate(removeTimeZoneFromString(c.dtend));
		        		}
		        	} else {
		        		i.Start = DateUtils.StringToDate(c.dtstart);
		        		if (c.dtend.Equals("")) {
		        			if (c.duration >= 0) i.Duration = (int)(c.duration / 60000);
		        		} else {
							
		        			i.End = DateUtils.StringToDate(c.dtend);
		        		}
		        	}
		        }
			}
			
			
			
    		// fillCalEvent writes -1 when the reminder is off, so -1 coming back forces hasalarm
    		// to 0.
    		if (c.remindermin == -1) {
				c.hasalarm = 0;
			}
       
    
    		// With the alarm off, the reminder minutes are still stored when they are not
    		// negative, so the value is kept for when the reminder is switched on again.
    		if (c.hasalarm == 0) {
				if (c.remindermin >= 0) i.ReminderMinutesBeforeStart = c.remindermin;
    			i.ReminderSet = false;
    		} else {
				// For a one-off event whose new reminder would fire in the past, the reminder
				// stays off so Outlook does not raise it at once; recurring events keep theirs.
				DateTime m = i.Start.AddMinutes(-c.remindermin);

                // Example: start 10:00 and remindermin 30 give m = 9:30. If the current time is
                // already later than that and recurrencetype is below 0, the reminder is stored
                // but left off.
                if (m < DateTime.Now && c.recurrencetype < 0)
                {

					if (c.remindermin >= 0) i.ReminderMinutesBeforeStart = c.remindermin;
                    i.ReminderSet = false;
				} else {
					i.ReminderSet = true;
					i.ReminderMinutesBeforeStart = c.remindermin;
				}
    		}
        	
        	
        	
        	if (!Ut.strEquivalent(i.Body,c.description)) i.Body = c.description;
       		i.Location = c.location;
			
			
			i.Subject = c.title;
			
			// Sensitivity and categories belong to the series, so they are skipped when only one
			// occurrence is written.
			if (!notrecurrentfields && c.visibility >=0) i.Sensitivity = (Outlook.OlSensitivity)CalEvent.andrToOutlVisibility(c.visibility);
			// Maps the two-state availability onto Outlook's busy statuses without losing finer
			// values. A value of 1 turns Busy or Out of Office into Free and leaves Tentative
			// alone. A value of 0 turns Free or Tentative into Busy and leaves Out of Office
			// alone. fillCalEvent reads Free and Tentative back as 1, so an unchanged value
			// round-trips.
			if (c.availability >= 0) {
				if (c.availability == 1){
					if (i.BusyStatus == Outlook.OlBusyStatus.olBusy ||
					    i.BusyStatus == Outlook.OlBusyStatus.olOutOfOffice){
						i.BusyStatus = Outlook.OlBusyStatus.olFree;
					}
				}
				if (c.availability == 0){
					if (i.BusyStatus == Outlook.OlBusyStatus.olFree ||
					    i.BusyStatus == Outlook.OlBusyStatus.olTentative
					){
						i.BusyStatus = Outlook.OlBusyStatus.olBusy;
					}
				}
				
			    
			}
			// Compares after Outlook's comma separators are turned into semicolons, and writes
			// only on a real difference.
			if (!notrecurrentfields && i.Categories.commasToSemis().nz() != c.categories.nz()) i.Categories = c.categories;
			
			// An organizer cannot be reassigned through this API, so a different organizer on an
			// existing item is only logged.
			if (newevent == 0){
			    string currorg = getOrganizerEmail(i);
			    if (!c.organizer.Equals(currorg,StringComparison.CurrentCultureIgnoreCase)){
			        //cannot set
			        log.Warn("it is not possible to change organizer for event " + c.title + " new organizer " + c.organizer + " old " + currorg);
			    }
			}
			
			// The meeting status comes from the source status, from whether any attendees exist,
			// and from whether the current user organizes the meeting.
			i.MeetingStatus = (Outlook.OlMeetingStatus)CalEvent.andrToOutlStatus(c.meetingstatus, c.attendees.Length > 0, amOrganizer);
			Outlook.Recipients rs = i.Recipients;
			// An empty attendee string removes every recipient. Remove(1) repeats until Count is
			// 0, because the remaining recipients move down one index after each removal.
			if (c.attendees.Length == 0 && rs.Count > 0) {
                while (rs.Count > 0) rs.Remove(1);
            } else if (c.attendees.Length > 0) {

                // oldattendees is a snapshot of the item's current recipients as Attendee objects.
                // Resources and recipients without an address are left out. newattendees is parsed
                // from the incoming string, and the two lists are compared by email address,
                // ignoring case.
                List<Attendee> oldattendees = new List<Attendee>();
                List<Attendee> newattendees = Attendee.parseString(c.attendees);
                // An organizer whose attendee list is being synced always ends with -100, unless
                // their own entry below overrides it with a response code.
                if (amOrganizer) needsSend = -100;//invitation to someone situations
                
                for (int j = 0; j < rs.Count; j++)
                {
                    Outlook.Recipient r = rs[j + 1];
                    string email = GetSenderSMTPAddress(r);

                    

                    if (r.Type != (int)Outlook.OlMeetingRecipientType.olResource &&
                        email != null)
                    {
                        // The organizer's entry gets relationship 2 and an accepted status. The
                        // current user's own entry takes the item's ResponseStatus instead of the
                        // recipient row's status.
                        bool isorg = c.organizer.Equals(email, StringComparison.CurrentCultureIgnoreCase);
                        Attendee a = new Attendee();
                        a.name = nz(r.Name); a.email = nz(email);
                        a.relationship = isorg ? 2 : 1;
                        a.atype = CalEvent.outlToAndrMeetingType(r.Type);
                        a.status = CalEvent.outlToAndrResponseStatus(isorg ? (int)Outlook.OlResponseStatus.olResponseAccepted : (int)r.MeetingResponseStatus);
                        if (outlookUserAddress.Equals(a.email,StringComparison.InvariantCultureIgnoreCase)){
	                        a.status = CalEvent.outlToAndrResponseStatus((int) i.ResponseStatus);
                        }
                        
                        releaseComObject(r);
                        oldattendees.Add(a);

                    }
                }

                foreach (Attendee a in oldattendees)
                {
                    // Deletion pass: an old attendee with no match in the new list is removed, but
                    // only when the user organizes the meeting. The inner loop removes the first
                    // recipient with that address and breaks at once, because removal shifts the
                    // indices it is iterating.
                    if (newattendees.Find(tfa => a.email != null && tfa.email != null && a.email.Equals(tfa.email, StringComparison.CurrentCultureIgnoreCase)) == null)
                    {
                    	//delete not found one
                    	if (amOrganizer){
                    		for (int j = 0; j < rs.Count; j++)
	                        {
	                            Outlook.Recipient r = rs[j + 1];
	                            string email = GetSenderSMTPAddress(r);


	                            if (email != null)
	                            {
	                            	if (nz(email).Equals(a.email, StringComparison.CurrentCultureIgnoreCase))
		                            {
	                            		releaseComObject(r);
		                                rs.Remove(j + 1); break;
		                            }
	                            	releaseComObject(r);
	                            }
	                        }
	                    }
                    }
                }

                // Addition pass: a new attendee with no match among the old ones is added and
                // resolved, and its meeting type is set. The organizer's own address is never
                // added as a recipient. It can only supply a response code while needsSend is
                // still -1.
                foreach (Attendee a in newattendees)
                {
                    Attendee found=null;
                    
                    
                    if ((found=oldattendees.Find(tfa => a.email != null && tfa.email != null && a.email.Equals(tfa.email, StringComparison.CurrentCultureIgnoreCase))) == null)
                    {
                    	if (a.email.Equals(organizerEmail,StringComparison.CurrentCultureIgnoreCase)){
                            if (needsSend < 0 && needsSend != -100){
                                needsSend = CalEvent.StatusToResponse(CalEvent.andrToOutlResponseStatus(a.status));
                            }
	                    	continue;
	                    }
                    	rs.Add(a.email);
                        Outlook.Recipient r = rs[rs.Count];
                         r.Resolve();
                        r.Type = CalEvent.andrToOutlMeetingType(a.atype);
                         
                         // Adding someone asks for an invitation only if nothing is pending yet,
                         // so a response code chosen earlier is not replaced.
                         if (needsSend == -1) needsSend = -100;
                         releaseComObject(r);
                        
                    }else if (outlookUserAddress.Equals(found.email,StringComparison.CurrentCultureIgnoreCase)){
                        if (found.status != a.status || newevent == 1){
                            needsSend = CalEvent.StatusToResponse(CalEvent.andrToOutlResponseStatus(a.status));                                    
                        }
                    }
                }
            }
			releaseComObject(rs);
			
    		
    		// The recurrence pattern is written only for whole-item updates where times are
    		// synced. Occurrence updates and received invitations keep Outlook's pattern.
    		if (syncAttendees && !notrecurrentfields) {
				
				// The source is no longer recurring, so the Outlook series is turned back into a
				// single item.
				if (c.recurrencetype < 0 && i.IsRecurring){
					i.ClearRecurrencePattern();
					
				}
				if(c.recurrencetype >= 0){
	    			
					//if new event and recurring has timezone init it to timezone if possible, because
					//after initialization only local timezone may be used
					string tzid = DateUtils.guessTimeZone(c.timezone);
					
					// The zone id comes from guessTimeZone and is looked up in OApp.TimeZones. If
					// that lookup returns null, the zone is only logged, and the pattern below is
					// still written in local time.
					if (newevent == 1 && tzid != null && c.allday == 0 && tzid != TimeZoneInfo.Local.Id){
						Outlook.TimeZone outltz = OApp.TimeZones[tzid];
						if (outltz != null){
							i.StartTimeZone = outltz;
							i.EndTimeZone = outltz;
							releaseComObject(outltz);
						} else {
							log.Error("could not find timezone " + tzid);
						}
					}
					
					// Each pattern field below is compared with its current value and written only
					// when it differs, so an unchanged series gets no property writes.
					Outlook.RecurrencePattern rp = i.GetRecurrencePattern();
	    			
	    			
	    			// All-day series compare the date part of dtstart with PatternStartDate, and
	    			// the hour and minute with StartTime, after any '+' offset has been removed.
	    			if (c.allday == 1){
	    				
	    				DateTime start = DateUtils.OnlyDateFromDT(DateUtils.StringToDate(removeTimeZoneFromString(c.dtstart)));
	    				
	    				if (!rp.PatternStartDate.Equals(start)){
	    					rp.PatternStartDate = start;
	    				}
	    				
                        start = DateUtils.StringToDate(removeTimeZoneFromString(c.dtstart));
                        if (start.Hour != rp.StartTime.Hour || start.Minute != rp.StartTime.Minute){
                            rp.StartTime = start;
                        }
                        
	    			} else {
	    				// With no zone, or the local zone, dtstart is used as parsed. In another
	    				// zone, the start is first converted with TimeZoneInfo.ConvertTime into
	    				// that zone, which matches the item zone set above for new events. For
	    				// example, a converted start of 09:30 against a pattern StartTime of 08:30
	    				// rewrites StartTime.
	    				if (tzid == null || tzid == TimeZoneInfo.Local.Id){
                            DateTime start = DateUtils.OnlyDateFromDT(DateUtils.StringToDate(c.dtstart));
                            if (!start.Equals(rp.PatternStartDate)){
                                rp.PatternStartDate = start;
                            }
                            
                            start = DateUtils.StringToDate(c.dtstart);
                            if (start.Hour != rp.StartTime.Hour || start.Minute != rp.StartTime.Minute){
                                rp.StartTime = start;
                            }
                            
	    				} else {
	    					DateTime start = DateUtils.StringToDate(c.dtstart);
                            TimeZoneInfo tzinfo = TimeZoneInfo.FindSystemTimeZoneById(tzid);
                            DateTime lstart = TimeZoneInfo.ConvertTime(start, tzinfo);
                            
                            DateTime onlydate = DateUtils.OnlyDateFromDT(lstart);
	    					if (!onlydate.Equals(rp.PatternStartDate)){
	    						rp.PatternStartDate = onlydate;
	    					}
	    					
	    					if (lstart.Hour != rp.StartTime.Hour || lstart.Minute != rp.StartTime.Minute){
	    						rp.StartTime = lstart;
	    					}
	    					
	    				}
	    			}
	    			
	    			
	    			
	    			// All-day series take their length from duration alone, for example 86400000
	    			// ms gives 1440 minutes. Timed series use duration only when dtend is empty;
	    			// otherwise they set EndTime from dtend's hour and minute.
	    			if (c.allday == 1){
	    				int newduration = (int)(c.duration / 60000);
	    				if (newduration != rp.Duration){
		    				rp.Duration = newduration;
		    			}
	    			} else {
						if (c.dtend.Equals("")){
							if (c.duration >= 0) {
							    int duration= (int)(c.duration / 60000);
	    				        if (rp.Duration != duration){
		    				        rp.Duration = duration;
		    			        }
		    			    }
		    			} else if (c.allday == 1){
							
							
								DateTime endtemp = DateUtils.StringToDate(removeTimeZoneFromString(c.dtend));
	    					
								if (endtemp.Hour != rp.EndTime.Hour || endtemp.Minute != rp.EndTime.Minute){
									rp.EndTime = endtemp;
								}
							
	    				} else {
							
							
	    					DateTime end = DateUtils.StringToDate(c.dtend);
	    					
	    					if (end.Hour != rp.EndTime.Hour || end.Minute != rp.EndTime.Minute){
	    						rp.EndTime = end;
	    					}
	    					
	    				}
	    			}

					// numtorecurtype throws ArgumentException for numbers other than 0, 1, 2, 3, 5
					// and 6, so an unknown type stops the write here.
					if (rp.RecurrenceType != numtorecurtype(c.recurrencetype)){
	    				rp.RecurrenceType = numtorecurtype(c.recurrencetype);	
	    			}
	    			
	    			// DayOfMonth is used only by types 2 and 5, which recurtypetonum maps to
	    			// monthly and yearly.
	    			switch(c.recurrencetype){
	    					case 2:
	    					case 5:
	    				 		if (rp.DayOfMonth != c.dayofmonth){
	    				 			rp.DayOfMonth = c.dayofmonth;
	    				 		}
	    				 		break;
			    			
		    			
	    			}

	    			
	    			
	    			// DayOfWeekMask is used only by types 1, 3 and 6, which are weekly,
	    			// monthly-nth and yearly-nth.
	    			switch(c.recurrencetype){
	    				case 1:
	    				case 3:
	    				case 6:
	    					if (rp.DayOfWeekMask != (Outlook.OlDaysOfWeek)c.dayofweekmask)
	    		    		{
		    		    		rp.DayOfWeekMask = (Outlook.OlDaysOfWeek)c.dayofweekmask;
		    		    	}
	    					break;
	    			}
	    			
	    			// For a weekly series with this mask and an interval of 1 or less on both
	    			// sides, a pattern interval of 0 or 1 is left alone. Otherwise a positive
	    			// source interval is copied, for example 3 stays 3, and anything else becomes
	    			// 1.
	    			if (c.interval <= 1 && c.dayofweekmask == 62 && c.recurrencetype == 1 && rp.Interval <= 1) {
	    				if (rp.Interval != 0 && rp.Interval != 1) rp.Interval = 1;	    				
	    			} else if (c.interval > 0) {
	    				if (rp.Interval != c.interval) {
	    					rp.Interval = c.interval;
	    				}
	    			} else {
	    				if (rp.Interval != 1) rp.Interval = 1;
	    			}
	    			
	    			
					     
        			// Instance, the week within the month, applies only to the nth patterns, types
        			// 3 and 6.
        			switch(c.recurrencetype){
	    					case 3:
	    					case 6:
	    				 		if (rp.Instance != c.instance)
	    				 		{
	    				 			rp.Instance = c.instance;
	    				 		}
	    				 		break;
			    			
		    			
	    			}
	    			
	    			// MonthOfYear applies only to the yearly patterns, types 5 and 6.
	    			switch(c.recurrencetype){
	    					case 5:
	    					case 6:
	    				 		if (rp.MonthOfYear != c.monthofyear)
	    				 		{
	    				 			rp.MonthOfYear = c.monthofyear;
	    				 		}
	    				 		break;
			    			
		    			
	    			}
	    			// Chooses the series end. With no occurrence count and a blank end date, the
	    			// series has no end. With a count of 0 and an end date, PatternEndDate is set.
	    			// With any other count, Occurrences is set. NoEndDate is cleared before either
	    			// value is written.
	    			if (c.occurences == 0 && c.enddate.Trim().Length == 0)
					{
	    				if (!rp.NoEndDate) rp.NoEndDate = true;
	    			} else {
						if (rp.NoEndDate) rp.NoEndDate = false;
	    				if (c.occurences == 0)
						{
							DateTime cendtime = DateUtils.StringToDate(c.enddate);
	    					if (!cendtime.Equals(rp.PatternEndDate))
	    					{
	    						if (cendtime < rp.PatternStartDate){
	    							//seems to be a bug in outlook. Unclear end setting
	    							cendtime = rp.PatternStartDate;
	    						}
	    						rp.PatternEndDate = cendtime;
	    					}
	    				} else {
	    					if (rp.Occurrences != c.occurences)
	    					{
	    						rp.Occurrences = c.occurences;
	    					}
	    				}
	    			}
	    			releaseComObject(rp);
					
				}
    			
    			
    		}
            return needsSend;
		}
		
		/// <summary>
		/// Resolves the organizer's SMTP address from two binary entry-ID properties of the item.
		/// The first property is tried inside its own try block, and a non-empty address wins. The
		/// second property's result is returned as is. If both fail or are absent, it falls back to
		/// the current user's address, or to the item's Organizer display text when that address is
		/// empty. Every COM object obtained here is released in the finally blocks.
		/// </summary>
		private string getOrganizerEmail( Outlook.AppointmentItem i){
			Outlook.PropertyAccessor pa = null;
			Outlook.NameSpace ns = null;
			Outlook.AddressEntry ae = null;
			try{
				pa = i.PropertyAccessor;
				ns = OApp.Session;
				string orbin = pa.BinaryToString(pa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x00410102"));
				if (orbin != null){
					try{
		
						ae = ns.GetAddressEntryFromID(orbin);
						if (ae != null){
							string orgemail = GetSenderSMTPAddress(ae);
							if (orgemail != null && orgemail.Length > 0){
								return orgemail;
							}
						}
						
					} catch (Exception) {
						
					} finally {
						if (ae != null){
							releaseComObject(ae);
							ae = null;
						}
					}
				}
				// This second lookup has no inner try, so a failure goes to the outer catch: it
				// logs a warning and uses the fallback below.
				orbin = pa.BinaryToString(pa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C190102"));
				if (orbin != null ){
					ae = ns.GetAddressEntryFromID(orbin);
					return GetSenderSMTPAddress(ae);
				}
			}catch (Exception e) {
				log.Warn("organizer property not available",e);
			} finally {
				if (pa != null){
					releaseComObject(pa);
				}
				if (ns != null){
					releaseComObject(ns);
				}
				if (ae != null){
					releaseComObject(ae);
				}
			}
			// Because the fallback is the user's own address, an organizer that cannot be resolved
			// compares equal to the current user in fillCalEventItem.
			string myaddress = getOutlookUserAddress();
			if (myaddress == null || myaddress.Length == 0){
				myaddress = i.Organizer;
			}
			return myaddress;
		}
		
		/// <summary>
		/// Copies an Outlook appointment into SCalEvent, the reverse of fillCalEventItem.
		/// remindermin is -1 when the reminder is off. duration is -1 for single items. timezone is
		/// "" when the zone cannot be read or mapped. Attendees are serialized into one string. A
		/// recurring item adds its pattern fields and may be reclassified as all-day.
		/// </summary>
		private void fillCalEvent(Outlook.AppointmentItem i, ref SCalEvent c)
    	{
			// A null item logs an error and returns with c left unchanged.
			if (i == null)
			{
				Logger.logMessage(Logger.Severity.ERROR, Resources.dberror);
				log.Error("fillCalEvent called with null input argument");
				return;
			}
			
			string outlookUserAddress = getOutlookUserAddress();
			c.allday = i.AllDayEvent ? 1 : 0;
        	c.description = nz(i.Body);
        	c.hasalarm = i.ReminderSet ? 1 : 0;
        	if (i.ReminderSet)
        	{
        		c.remindermin = i.ReminderMinutesBeforeStart;
        	}
        	else
        	{
        		c.remindermin = -1;
        	}
        	c.dtstart = DateUtils.DateToIsoString(i.Start, i.AllDayEvent);
        	c.dtend = DateUtils.DateToIsoStringWN(i.End, i.AllDayEvent);
        	c.duration = -1;
        	c.location = nz(i.Location);
        	c.title = nz(i.Subject);
        	c.visibility = CalEvent.outlToAndrVisibility((int)i.Sensitivity);
        	// Free and Tentative count as 1, and every other busy status as 0. fillCalEventItem
        	// maps these two values back.
        	c.availability = i.BusyStatus == Outlook.OlBusyStatus.olFree || i.BusyStatus == Outlook.OlBusyStatus.olTentative ? 1 : 0;
        	c.organizer = getOrganizerEmail(i);
        	
        	c.meetingstatus = CalEvent.outlToAndrStatus((int)i.MeetingStatus);
        	c.categories = i.Categories.nz().commasToSemis();
			Outlook.PropertyAccessor pa = i.PropertyAccessor;
			try{
				string timezonename = pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8234001E");
				
				
				string tzid = DateUtils.findTimeZoneByName(timezonename);
				if (tzid == null || tzid.Length == 0){
					log.Error("could not get id for timezone " + timezonename);
					c.timezone = "";
				} else {
					c.timezone = tzid;
				}
			} catch (Exception e)
			{
				c.timezone = "";
				log.Error("could not get timezone",e);
			} finally{
				releaseComObject(pa);
			}
        	
			
			if (i.Recipients.Count == 0) {
        		c.attendees = "";
        	}else {
        		c.attendees = "";
				Outlook.Recipients rs = i.Recipients;
        		for (int j = 0; j < rs.Count; j++)
        		{
					Outlook.Recipient r = rs[j+1];
					string email = GetSenderSMTPAddress(r);
					
					// Resource recipients and recipients without an address are left out. The
					// user's own row is accepted when the user organizes the meeting; otherwise it
					// takes the item's ResponseStatus.
					if (r.Type != (int)Outlook.OlMeetingRecipientType.olResource && email != null && email.Length > 0) {
						bool isorg = c.organizer.Equals(email,StringComparison.CurrentCultureIgnoreCase);
						int respstatus = (int) r.MeetingResponseStatus;

						if (email.Equals(outlookUserAddress,StringComparison.CurrentCultureIgnoreCase)){
							if (isorg){
								respstatus = (int)Outlook.OlResponseStatus.olResponseAccepted;
							} else {
								respstatus = (int)i.ResponseStatus; 
							}
						}
						
						// Fields are joined with "|~" in the order name, email, relationship (2
						// for the organizer, 1 otherwise), meeting type and response status.
						// Entries are joined with "|~~", for example
						// "n1|~e1|~2|~t|~s|~~n2|~e2|~1|~t|~s".
						string att = r.Name + "|~" +
							email  + "|~" +
								(isorg ? 2 : 1) + 
								"|~" + CalEvent.outlToAndrMeetingType(r.Type) +
									"|~" + CalEvent.outlToAndrResponseStatus(respstatus);
						
						if (c.attendees.Length == 0) {
							c.attendees = att;
						} else {
							c.attendees += "|~~" + att;
						}
						releaseComObject(r);
					}
        		}
				releaseComObject(rs);
        	}
        	// Recurring items report duration in milliseconds, for example 60 minutes gives
        	// 3600000. A positive duration that is a whole multiple of 1440 minutes and starts
        	// exactly at midnight marks the series as all-day. For example, 2880 minutes from
        	// 00:00 is read as a two-day all-day event, with dtstart and dtend rewritten as dates.
        	if (i.IsRecurring)
        	{
        		c.duration = i.Duration * 60 * 1000;
        		if (i.Duration > 0 && (i.Duration % 1440) == 0 && i.Start.Second == 0 && i.Start.Minute == 0 && i.Start.Hour == 0)
        		{
        			c.allday = 1;
        			c.dtstart = DateUtils.DateToIsoString(i.Start, true);
        			c.dtend = DateUtils.DateToIsoStringWN(i.End, true);
        			
        		}
				Outlook.RecurrencePattern rp = i.GetRecurrencePattern();
				c.dayofmonth = rp.DayOfMonth;
				c.dayofweekmask = (int)rp.DayOfWeekMask;
				c.interval = rp.Interval;
				c.instance =  rp.Instance;
				c.monthofyear = rp.MonthOfYear;
				// Occurrence count and end date are filled only when the series has an end;
				// otherwise they keep the values SCalEvent was built with. The end date is
				// converted to UTC before formatting.
				if (!rp.NoEndDate)
				{
					c.occurences = rp.Occurrences;
					c.enddate = DateUtils.DateToIsoStringWN(rp.PatternEndDate.ToUniversalTime());
				}
				
				c.recurrencetype = recurtypetonum(rp.RecurrenceType);
				releaseComObject(rp);
        	}
        	else
        	{
        		c.recurrencetype = -1;
        	}
			
	   }
		
		/// <summary>
		/// Copies every contact field into SContact, with null strings turned into "". The yomi
		/// fields and the photo are read in separate try blocks, so a failure in either keeps the
		/// rest of the contact. The photo is the by-value attachment named "contactpicture.jpg". It
		/// is saved to a temp file, read back in chunks and stored as Base64 text.
		/// </summary>
		private void fillContact(Outlook.ContactItem i, ref SContact c)
    	{
			c.anniversary = DateUtils.DateToString(i.Anniversary);
        	c.bcity = nz(i.BusinessAddressCity);
        	c.bcountry = nz(i.BusinessAddressCountry);
        	c.birthday = DateUtils.DateToString(i.Birthday);
        	c.body = nz(i.Body);
        	c.bstate = nz(i.BusinessAddressState);
        	c.bstreet = nz(i.BusinessAddressStreet);
        	c.businessphone = nz(i.BusinessTelephoneNumber);
        	c.bzip = nz(i.BusinessAddressPostalCode);
        	c.carphone = nz(i.CarTelephoneNumber);
        	c.categories = nz(i.Categories.commasToSemis());
        	c.companyname = nz(i.CompanyName);
        	c.email1 = nz(i.Email1Address);
        	c.email2 = nz(i.Email2Address);
        	c.email3 = nz(i.Email3Address);
        	c.firstname = nz(i.FirstName);
        	c.hcity = nz(i.HomeAddressCity);
        	c.hcountry = nz(i.HomeAddressCountry);
        	c.homephone = nz(i.HomeTelephoneNumber);
        	c.hstate = nz(i.HomeAddressState);
        	c.hstreet = nz(i.HomeAddressStreet);
        	c.hzip = nz(i.HomeAddressPostalCode);
        	c.jobtitle = nz(i.JobTitle);
        	c.lastname = nz(i.LastName);
        	c.middlename = nz(i.MiddleName);
        	c.mobilephone = nz(i.MobileTelephoneNumber);
        	c.suffix = nz(i.Suffix);
        	c.title = nz(i.Title);
        	c.faxwork = nz(i.BusinessFaxNumber);
        	c.ocity = nz(i.OtherAddressCity);
        	c.ostate = nz(i.OtherAddressState);
        	c.ocountry = nz(i.OtherAddressCountry);
        	c.ozip = nz(i.OtherAddressPostalCode);
        	c.ostreet = nz(i.OtherAddressStreet);
        	c.faxhome = nz(i.HomeFaxNumber);
        	c.pager = nz(i.PagerNumber);
        	c.otherphone = nz(i.OtherTelephoneNumber);
        	c.callbackphone = nz(i.CallbackTelephoneNumber);
        	c.companymainphone = nz(i.CompanyMainTelephoneNumber);
        	c.isdnnumber = nz(i.ISDNNumber);
        	c.otherfax = nz(i.OtherFaxNumber);
        	c.radionumber = nz(i.RadioTelephoneNumber);
        	c.telexnumber = nz(i.TelexNumber);
        	c.ttyttd = nz(i.TTYTDDTelephoneNumber);
        	c.assistantphone = nz(i.AssistantTelephoneNumber);
        	c.department = nz(i.Department);
        	c.officelocation = nz(i.OfficeLocation);
        	c.webpage = nz(i.WebPage);
			c.partner = nz(i.Spouse);
			
			try{
				//the exception is thrown if yomi fields are not backed by actual Entries.* in MAPI
				c.yomiFirstName = nz(i.YomiFirstName);
				c.yomiLastName = nz(i.YomiLastName);
				c.yomiCompany = nz(i.YomiCompanyName);
			} catch (Exception e)
			{
				log.Error("could not read yomi data",e);
			}
			// An empty photo is the default. fillContactItem treats a blank photo as "remove the
			// picture".
			c.photo="";
			
			try{
				if (i.HasPicture){
					// The loop stops at the first matching attachment. Every attachment it visits
					// is released, whether it matched or not.
					foreach(Outlook.Attachment a in i.Attachments){
						if (a.FileName.Equals( "contactpicture.jpg" , StringComparison.InvariantCultureIgnoreCase) && a.Type == Outlook.OlAttachmentType.olByValue){
							FileStream fs = null;
							string tempfile = null;
							try{
								tempfile = System.IO.Path.GetTempFileName();
								a.SaveAsFile(tempfile);
								StringBuilder sb = new StringBuilder();
								// Each read of up to 10000000 bytes is Base64-encoded and appended
								// to the result.
								byte[] buf = new byte[10000000];
								fs = System.IO.File.OpenRead(tempfile);
								int offset=0;
								do {
									offset = fs.Read(buf,0,10000000);
									if (offset >0 ) sb.Append(Convert.ToBase64String(buf,0,offset,Base64FormattingOptions.None));
								} while (offset > 0);
								c.photo = sb.ToString();
							} catch (Exception)
							{
								
							} finally {
								// The stream is closed and the temp file deleted whether the copy
								// succeeded or not. A failed delete is ignored.
								if (fs != null) fs.Close();
								if (tempfile != null && File.Exists(tempfile)){
									try{
										File.Delete(tempfile);
									} catch (Exception)
									{
										
									}
								}
							}
							releaseComObject(a);
							break;
						} else {
							releaseComObject(a);
						}
					}
				}
			} catch (Exception)
			{
				c.photo="";
			}
			
    			
    		
	   }
		
		
		
		
		
		/// <summary>
		/// Copies a TaskItem into STask. Start, due and completed dates are written as date-only
		/// strings, and the reminder time as a full timestamp. For recurring tasks it also copies
		/// the pattern fields and the regenerate flag, and the pattern end only when the series has
		/// one.
		/// </summary>
		protected void fillTask( Outlook.TaskItem ti,  ref STask task)
    	{
			task.body = nz(ti.Body);
			task.categories = nz(ti.Categories).commasToSemis();
		    task.datecompleted = DateUtils.DateToStringDateOnly(ti.DateCompleted);
			task.duedate = DateUtils.DateToStringDateOnly(ti.DueDate);
        	task.importance = (int) ti.Importance;
        	task.prccomplete = ti.PercentComplete;
        	task.remset = ti.ReminderSet ? 1 : 0;
        	task.remtime = DateUtils.DateToIsoStringWN(ti.ReminderTime, false);
        	task.sensitivity = (int) ti.Sensitivity;
        	task.startdate = DateUtils.DateToStringDateOnly(ti.StartDate);
        	task.status = (int) ti.Status;
        	task.subject = nz(ti.Subject);
			
			task.conversationIndex = nz(ti.ConversationIndex);
        	
        	if (ti.IsRecurring)
        	{
        		task.isrecurring = 1;
				Outlook.RecurrencePattern rp = ti.GetRecurrencePattern();
				
				
				task.rdayofmonth =  rp.DayOfMonth;
				task.rdayofweekmask = (int)rp.DayOfWeekMask;
				task.rinterval = rp.Interval;
				task.rinstance = rp.Instance;
				task.rmonthofyear = rp.MonthOfYear;
				task.rstartdate = DateUtils.DateToStringDateOnly(rp.PatternStartDate);
				if (!rp.NoEndDate)
				{
					task.roccurences = rp.Occurrences;
					task.renddate =  DateUtils.DateToStringDateOnly(rp.PatternEndDate);
				}
				
				task.rrecurrencetype = recurtypetonum(rp.RecurrenceType);
				// A regenerating daily pattern whose body carries WEEKLY_HELPER is reported as
				// type 1 (weekly), not 0.
				if (rp.Regenerate && rp.RecurrenceType == Outlook.OlRecurrenceType.olRecursDaily && task.body.Contains(WEEKLY_HELPER))
				{
					task.rrecurrencetype = recurtypetonum(Outlook.OlRecurrenceType.olRecursWeekly);
				}

				task.rregenerate = rp.Regenerate?1:0;

				//interval 0 is not allowed recurring tasks
				if (task.rrecurrencetype == 1 && task.rdayofweekmask == 62 && task.rinterval == 0)
				{
					task.rinterval = 1;
				}
				
				releaseComObject(rp);
				
        	}
        	else
        	{
        		task.isrecurring = 0;
        	}
    	}
		
		/// <summary>
		/// Same walk as getNotes over the tasks folder: it skips non-task entries and releases each
		/// item in the finally block. Besides the filled STask, each task reads one boolean named
		/// property into deadocur. If that read fails, deadocur is left as it was. A COMException
		/// while reading a task is wrapped in an exception whose message names the task's subject.
		/// </summary>
		public Task[] getTasks(ProtSyncItem psi)
        {
            string msg = Properties.Resources.reading_outldata + " - " + Properties.Resources.tasks;
			lock(olock){
				List<Task> tasks = new List<Task>();
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks);
	
	            Outlook.Items taskitems = folder.Items;
	
	            int i = 1;
	            int itemCount = taskitems.Count;
	
				try{
		            while (i <= itemCount)
		            {
		                Logger.progress(msg, i, itemCount);
		                if (psi != null) psi.checkabort();
		
		                object it = taskitems[i];
		                if (!(it is Outlook.TaskItem))
		                {
		                    releaseComObject(it);
		                    i++;
		                    continue;
		                }
		                Outlook.TaskItem ti = (Outlook.TaskItem)it;
				
		                try{
							STask ste = new STask(true);
	                        fillTask(ti, ref ste);
							Task st = new Task(ti.EntryID, ti.LastModificationTime.Ticks, ste);
							tasks.Add(st);
							
							Outlook.PropertyAccessor pa = null;
							try{
								pa = ti.PropertyAccessor;
								// A missing property, or a value that is not a boolean, throws
								// here and is ignored by the empty catch.
								st.deadocur = (bool)pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8109000B");
							} catch (Exception)
							{}
							finally{
								if (pa != null) releaseComObject(pa);
							}
		
		                    // i advances only after the task has been read. A COMException leaves
		                    // the loop by rethrowing, so the loop cannot repeat the same index.
		                    i++;
		                } catch (System.Runtime.InteropServices.COMException e)
		                {
		                    //might be that the task that seemed to be OK is a task delegation - attempt to access all data may throw in this case
		                    throw new Exception(String.Format(Resources.task_read_error, ti.Subject, e.Message), e);
		                }
						finally{
							releaseComObject(it);
						}
		            }
				} finally {
					releaseComObject(taskitems);
	            	releaseComObject(folder);
				}
                return tasks.ToArray();
			}
        }

        /// <summary>
        /// Reads contacts without attaching their birthday and anniversary events.
        /// </summary>
        public Contact[] getContacts(ProtSyncItem psi)
        {
            return this.getContacts(false, psi);
        }

        /// <summary>
        /// Walks the contacts folder like getTasks. The birthday and anniversary events are read
        /// for every contact, because their entry IDs always go into eventids. The event objects
        /// themselves, and the contact's full name, are attached only when attachspecialevents is
        /// true.
        /// </summary>
        public Contact[] getContacts(bool attachspecialevents, ProtSyncItem psi)
        {
            string msg = Properties.Resources.reading_outldata + " - " + Properties.Resources.contacts;
			lock(olock){
	            List<Contact> contacts = new List<Contact>();
	
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
	            Outlook.Items contactitems = folder.Items;
	
	            int i = 1;
	            int itemCount = contactitems.Count;
	
	            try
	            {
	                while (i <= itemCount)
	                {
	                    Logger.progress(msg, i, itemCount);
	                    if (psi != null) psi.checkabort();
	
	                    object it = contactitems[i];
	                    if (!(it is Outlook.ContactItem))
	                    {
	                        releaseComObject(it);
	                        i++;
	                        continue;
	                    }
	                    Outlook.ContactItem ci = (Outlook.ContactItem)it;
	
	                    try
	                    {
	                        //must do release
	                        SContact ctc = new SContact();
	                        fillContact(ci, ref ctc);
	                        Contact tc = new Contact(ci.EntryID, ci.LastModificationTime.Ticks, ctc);
	                        contacts.Add(tc);
	
	                        var birthDateAnnivEvents = this.getSpecialEventsForContact(ci);
	                        if (attachspecialevents)
	                        {
	                            tc.specialevents = birthDateAnnivEvents;
								tc.displayname = ci.FullName;
	                        }
	
	                        //change needed for older versions
	                        StringBuilder sb = new StringBuilder();
	                        // For two linked events with entry IDs A and B, eventids becomes
	                        // "A;B;", including a trailing semicolon.
	                        foreach (var csc in birthDateAnnivEvents)
	                        {
	                            sb.Append(csc.entryid); sb.Append(";");
	                        }
	                        tc.eventids = sb.ToString();
	                        i++;
	                    } catch (System.Runtime.InteropServices.COMException e)
		                {
		                    //might be that the contact that seemed to be OK is a shared attachment group
		                    throw new Exception(String.Format(Resources.contact_read_error, ci.FullName, e.Message), e);
		                }
	                    finally
	                    {
	
	                        releaseComObject(it);
	                    }
	
	                }
	            }
	            finally
	            {
	                releaseComObject(contactitems);
	                releaseComObject(folder);
	            }
	
	            return contacts.ToArray();
			}
        }

		/// <summary>
		/// Returns the appointment itself first. Unless parentonly is true or the item is not
		/// recurring, one entry follows for each recurrence exception. Each exception gets the
		/// composite id "parentid;ticks", using the UTC ticks of its original date; changeEvent and
		/// createEvent build and split ids in this same form. Every exception entry has
		/// recurrencetype -1 and points back to the parent through parentEvent.
		/// </summary>
		public CalEvent[] getEvent(Outlook.AppointmentItem i, bool parentonly)
    	{
			
			
			List<CalEvent> events = new List<CalEvent>();
			
			
			SCalEvent sce = new SCalEvent(true);
			this.fillCalEvent(i, ref sce);
    		CalEvent cc = new CalEvent(i.EntryID, i.LastModificationTime.Ticks, sce);
			events.Add(cc);
			if (i.IsRecurring && !parentonly){

				Outlook.RecurrencePattern recp = i.GetRecurrencePattern();
				Outlook.Exceptions es = recp.Exceptions;
                for (int j = 1; j <= es.Count; j++){
                    Outlook.Exception e = es[j];
					SCalEvent sce2 = new SCalEvent(true);
					
    				String entryid2 = cc.entryid + ";" + e.OriginalDate.ToUniversalTime().Ticks;
    				
                   	CalEvent cc2 = null;
                   	// A changed occurrence is read from its own appointment item. An exception
                   	// whose AppointmentItem is null is logged and skipped.
                   	if (!e.Deleted){
                   			Outlook.AppointmentItem ai = e.AppointmentItem;
                   			if (ai == null){
                   				log.Error("excp.AppointmentItem was null");
                   				releaseComObject(e);
                   				continue;
                   			}
                   			this.fillCalEvent(ai, ref sce2);
                  			cc2 = new CalEvent(entryid2, ai.LastModificationTime.Ticks, sce2);
		                    releaseComObject(ai);
		                    cc2.parentEvent = cc.entryid;
                    		cc2.scalevent.deleted = e.Deleted ?1 : 0;
		                    cc2.scalevent.originaldate = DateUtils.DateToIsoString(e.OriginalDate, cc.scalevent.allday == 1);
                   	}
                   	else
                    {
                       	// A deleted occurrence has no item to read, so it is rebuilt from the
                       	// parent, with lastModificationTime 1. The start is the original date plus
                       	// the parent's start hour and minute. For example, a parent starting at
                       	// 14:30 with duration 3600000 gives an occurrence from 14:30 to 15:30 on
                       	// the original day. The parent's duration is in milliseconds here because
                       	// the parent is recurring.
                       	cc2 = new CalEvent(entryid2, 1 /*force update*/, sce2);
                        cc2.parentEvent = cc.entryid;
                        cc2.scalevent.deleted = e.Deleted ?1 : 0;
                        DateTime start = e.OriginalDate;
                        start = start.AddHours(i.Start.Hour);
                        start = start.AddMinutes(i.Start.Minute);

                        cc2.scalevent.originaldate = DateUtils.DateToIsoString(start, cc.scalevent.allday == 1);
                        cc2.scalevent.title = cc.scalevent.title;
                        cc2.scalevent.dtstart = cc2.scalevent.originaldate;
                        cc2.scalevent.dtend = DateUtils.DateToIsoString(start.AddMilliseconds(cc.scalevent.duration), cc.scalevent.allday == 1);
                        cc2.scalevent.organizer = cc.scalevent.organizer;
                        cc2.scalevent.allday = cc.scalevent.allday;

                   }
                    cc2.scalevent.recurrencetype = -1;
                    
					
					
					events.Add(cc2);

					releaseComObject(e);
                }
				releaseComObject(es);
				releaseComObject(recp);
			}
			return events.ToArray();
		}
		
		/// <summary>
		/// Walks the calendar folder and expands each appointment into itself plus its exceptions
		/// through getEvent. When onlyspecial is true, only recurring appointments are included. A
		/// COMException is rethrown with the appointment's subject in the message.
		/// </summary>
		public CalEvent[] getEvents(bool onlyspecial, ProtSyncItem psi)
        {
            string msg= Properties.Resources.reading_outldata + " - " + Properties.Resources.events;
			lock(olock){
				List<CalEvent> events = new List<CalEvent>();
	
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
	            Outlook.Items calitems = folder.Items;
	
	            int i = 1;
	            int itemCount = calitems.Count;
	
	            try{
	                while (i <= itemCount)
	                {
	                	Logger.progress(msg, i, itemCount);
	                	if (psi != null) psi.checkabort();
	
	                    object it = calitems[i];
	                    if (!(it is Outlook.AppointmentItem))
	                    {
	                        releaseComObject(it);
	                        i++;
	                        continue;
	                    }
	                    Outlook.AppointmentItem ai = (Outlook.AppointmentItem)it;
	                    
	                    try{
							if (!onlyspecial || ai.IsRecurring){
								events.AddRange(this.getEvent(ai, false));
							}
	                    } catch (System.Runtime.InteropServices.COMException e)
		                {
		                    throw new Exception(String.Format(Resources.calendar_read_error, ai.Subject, e.Message), e);
		                }
	                    finally{
	                    	
		                    releaseComObject(ai);
	                    }
	                    i = i + 1;
	                }
	            } finally{
	                releaseComObject(calitems);
	                releaseComObject(folder);
	            }
	            return events.ToArray();
			}
        }
		
		/// <summary>
		/// Looks the task up by entry ID in the tasks folder's store. It returns null when the
		/// lookup throws, when the item is not a TaskItem, or when the returned EntryID differs
		/// from the requested one. The result carries the filled data, the modification ticks and
		/// deadocur, but no entry ID.
		/// </summary>
		public Task getTask(String entryid){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks);
	
	            Outlook.TaskItem ti = null;
	            object ob = null;
				try{
					ob = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return null;
				}
				if (ob is Outlook.TaskItem){
					Outlook.TaskItem fti = (Outlook.TaskItem) ob;
					// Only an exact EntryID match is accepted; any other item found by
					// GetItemFromID is treated as missing.
					if (fti.EntryID.Equals(entryid)){
						ti = fti;
					}
				}
					if (ti == null){
						releaseComObject(folder);
						releaseComObject(ob);
						return null; 
					}
				   
				   STask ste = new STask(true);
				   fillTask(ti, ref ste);
				   Task st = new Task(ste);
				   st.lastModificationTime = ti.LastModificationTime.Ticks;
							
							Outlook.PropertyAccessor pa = null;
							try{
								pa = ti.PropertyAccessor;
								st.deadocur = (bool)pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8109000B");
							} catch (Exception)
							{}
							finally{
								if (pa != null) releaseComObject(pa);
							}
							
				   releaseComObject(folder);
				   releaseComObject(ob);
		           return st;
			}
		}
		
		/// <summary>
		/// Same lookup as getTask, but for the contacts folder. Birthday and anniversary events are
		/// not read here.
		/// </summary>
		public BelraTix.Model.Contact getContact(String entryid){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
	
	            Outlook.ContactItem ci=null;
	            
	            object ob = null;
				try{
					ob = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return null;
				}
				
				if (ob is Outlook.ContactItem){
					Outlook.ContactItem fci = (Outlook.ContactItem) ob;
					if (fci.EntryID.Equals(entryid)){
						ci = fci;
					}
				}
					if (ci == null){
						releaseComObject(ob);
						releaseComObject(folder);
						return null; 
					}
	                    //must do release
	            SContact ctc = new SContact(true);
	            fillContact(ci, ref ctc);

				BelraTix.Model.Contact tc = new BelraTix.Model.Contact(ctc);
				tc.lastModificationTime = ci.LastModificationTime.Ticks;
				releaseComObject(ob);
				releaseComObject(folder);
				return tc;
			}
		}
		
		/// <summary>
		/// Categories are identified by name alone. The second constructor argument combines the
		/// absolute hash code of the name with the colour number, the same formula createCategory
		/// and changeCategory store as lastModificationTime. A new name or colour therefore usually
		/// changes the value.
		/// </summary>
		public Category[] getCategories()
        {
			lock(olock){
	            Outlook.Categories cats = Ns.Categories;
	            List<Category> res = new List<Category>();
	            for (int i = 0; i < cats.Count; i++)
	            {
	                Outlook.Category cat = cats[i + 1];
	                res.Add(new Category(cat.Name, Math.Abs(cat.Name.GetHashCode()) + (int)cat.Color, cat.Name, (int)cat.Color));
	                releaseComObject(cat);
	            }
	            releaseComObject(cats);
	
	            return res.ToArray();

			}
        }
		
		/// <summary>
		/// Adds a note, writes its text and categories, and saves it. The returned Note is built
		/// from what the saved item reports, with commas in categories turned into semicolons, plus
		/// the entry ID and modification ticks the save produced.
		/// </summary>
		public Note createNote(SNote note){
			lock(olock){
	
	            Outlook.MAPIFolder folder = null;
	            folder= GetDefaultFolder(Outlook.OlDefaultFolders.olFolderNotes);
	            Outlook.NoteItem nit = folder.Items.Add(Outlook.OlItemType.olNoteItem) as Outlook.NoteItem;
				nit.Body = note.text;
				nit.Categories = note.categories;
				nit.Save();
				Note n = new Note(nit.Body, nit.Categories.commasToSemis());
				n.lastModificationTime = nit.LastModificationTime.Ticks;
				n.entryid = nit.EntryID;
				releaseComObject(nit);
	            releaseComObject(folder);
				return n;
			}
		}
		
		/// <summary>
		/// A negative colorid becomes "no colour". The category's name serves as its entryid, which
		/// is why rename and delete look categories up by name.
		/// </summary>
		public Category createCategory(SCateg categ){
			lock(olock){
	
	            Outlook.Categories cs = Ns.Categories;
				Outlook.Category c = cs.Add(categ.text, (categ.colorid <0 ? Outlook.OlCategoryColor.olCategoryColorNone : (Outlook.OlCategoryColor) categ.colorid));
				Category cat = new Category(c.Name, (int) c.Color);
				cat.lastModificationTime = Math.Abs(c.Name.GetHashCode()) + (int) c.Color;
				cat.entryid = c.Name;
				releaseComObject(c);
				releaseComObject(cs);
				return cat;
			}
		}
		
		/// <summary>
		/// Maps Outlook recurrence types to the model's numbers. Number 4 is not used. Any other
		/// enum value throws ArgumentException, which fillCalEvent and fillTask pass on to their
		/// callers.
		/// </summary>
		public int recurtypetonum(Outlook.OlRecurrenceType type){
			switch(type) {
				case Outlook.OlRecurrenceType.olRecursDaily: return 0;
				case Outlook.OlRecurrenceType.olRecursWeekly: return 1;
				case Outlook.OlRecurrenceType.olRecursMonthly: return 2;
				case Outlook.OlRecurrenceType.olRecursMonthNth: return 3;
				case Outlook.OlRecurrenceType.olRecursYearly: return 5;
				case Outlook.OlRecurrenceType.olRecursYearNth: return 6;
				default: throw new ArgumentException();
			}
			
		}
		
		/// <summary>
		/// The inverse of recurtypetonum; for example 3 maps to olRecursMonthNth and back to 3.
		/// </summary>
		public Outlook.OlRecurrenceType numtorecurtype(int num){
			switch(num) {
				case 0: return Outlook.OlRecurrenceType.olRecursDaily;
				case 1: return Outlook.OlRecurrenceType.olRecursWeekly;
				case 2: return Outlook.OlRecurrenceType.olRecursMonthly;
				case 3: return Outlook.OlRecurrenceType.olRecursMonthNth;
				case 5: return Outlook.OlRecurrenceType.olRecursYearly;
				case 6: return Outlook.OlRecurrenceType.olRecursYearNth;
				default: throw new ArgumentException("invalid recurrence type");
			}
				
		}

		/// <summary>
		/// Writes every SContact field onto the ContactItem. Body and the yomi fields are written
		/// only when they differ from the item's current values. A blank photo removes an existing
		/// picture. Any other photo value is decoded from Base64 into a temp file and added as the
		/// picture; errors on that path are ignored, and the temp file is deleted either way.
		/// </summary>
		protected void fillContactItem(Outlook.ContactItem i, SContact c)
        {
            i.Anniversary = DateUtils.StringToDate(c.anniversary);
            i.BusinessAddressCity = c.bcity;
            i.BusinessAddressCountry = c.bcountry;
            i.Birthday = DateUtils.StringToDate(c.birthday);
			if (!Ut.strEquivalent(i.Body,c.body)) i.Body = c.body;
            
            i.BusinessAddressState = c.bstate;
            i.BusinessAddressStreet = c.bstreet;
            i.BusinessTelephoneNumber = c.businessphone;
            i.BusinessAddressPostalCode = c.bzip;
            i.CarTelephoneNumber = c.carphone;
			i.Categories = c.categories;

            i.CompanyName = c.companyname;
            i.Email1Address = c.email1;
            i.Email2Address = c.email2;
            i.Email3Address = c.email3;
            i.FirstName = c.firstname;
            i.HomeAddressCity = c.hcity;
            i.HomeAddressCountry = c.hcountry;
            i.HomeTelephoneNumber = c.homephone;
            i.HomeAddressState = c.hstate;
            i.HomeAddressStreet = c.hstreet;
            i.HomeAddressPostalCode = c.hzip;
            i.JobTitle = c.jobtitle;
            i.LastName = c.lastname;
            i.MiddleName = c.middlename;
            i.MobileTelephoneNumber = c.mobilephone;
            i.Suffix = c.suffix;
            i.Title = c.title;
            i.BusinessFaxNumber = c.faxwork;
            i.OtherAddressCity = c.ocity;
            i.OtherAddressState = c.ostate;
            i.OtherAddressCountry = c.ocountry;
            i.OtherAddressPostalCode = c.ozip;
            i.OtherAddressStreet = c.ostreet;
            i.HomeFaxNumber = c.faxhome;
            i.PagerNumber = c.pager;
            i.OtherTelephoneNumber = c.otherphone;
            i.CallbackTelephoneNumber = c.callbackphone;
            i.CompanyMainTelephoneNumber = c.companymainphone;
            i.ISDNNumber = c.isdnnumber;
            i.OtherFaxNumber = c.otherfax;
            i.RadioTelephoneNumber = c.radionumber;
            i.TelexNumber = c.telexnumber;
            i.TTYTDDTelephoneNumber = c.ttyttd;
            i.AssistantTelephoneNumber = c.assistantphone;
            i.Department = c.department;
            i.OfficeLocation = c.officelocation;
            i.WebPage = c.webpage;
			i.Spouse = c.partner;
			
			// Each yomi value is compared after nzt on both sides and written only when it
			// differs.
			if (!c.yomiFirstName.nzt().Equals(i.YomiFirstName.nzt())) i.YomiFirstName = c.yomiFirstName;
            if (!c.yomiLastName.nzt().Equals(i.YomiLastName.nzt())) i.YomiLastName = c.yomiLastName;
            if (!c.yomiCompany.nzt().Equals(i.YomiCompanyName.nzt())) i.YomiCompanyName = c.yomiCompany;
			
    		if (c.photo.Trim().Equals("")){
				if (i.HasPicture){
					i.RemovePicture();
				}
			} else {
				
				FileStream fs =null;
				string tempfile = null;
				try{
					tempfile = System.IO.Path.GetTempFileName();
					// A photo that is not valid Base64 throws here and is ignored, so the item
					// keeps its current picture.
					byte[] buffer = Convert.FromBase64String(c.photo);
					fs = System.IO.File.Create(tempfile);
					int buflen = buffer.Length;
					fs.Write(buffer,0,buffer.Length);
					fs.Flush();
					fs.Close();
					fs = null;
					i.AddPicture(tempfile);
				} catch (Exception){
					
				} finally {
					if (fs != null) fs.Close();
					if (tempfile != null && File.Exists(tempfile)){
						try{
							File.Delete(tempfile);
						} catch (Exception)
						{
							
						}
					}
					}
				}
		}

		/// <summary>
		/// Fills an existing task item, with newitem set to false.
		/// </summary>
		protected void fillTaskItem(Outlook.TaskItem ti, STask task)
		{
			fillTaskItem(ti,task,false);
		}
		
		/// <summary>
		/// Writes STask onto a TaskItem. Three flags steer the recurrence handling. newritemclosed
		/// marks a new recurring task that arrives completed. recuritemclosed marks an existing,
		/// still open, recurring item that the source now marks complete. newitemnothead marks a
		/// new, open, recurring task whose order is not 0. Errors are logged together with the
		/// recurrence fields and then rethrown.
		/// </summary>
		protected void fillTaskItem(Outlook.TaskItem ti, STask task, bool newitem)
        {
            try
            {
				
				bool newritemclosed = newitem && task.status == (int)Outlook.OlTaskStatus.olTaskComplete && task.isrecurring == 1; 
				bool recuritemclosed = !newitem && ti.Status != Outlook.OlTaskStatus.olTaskComplete && task.status == (int)Outlook.OlTaskStatus.olTaskComplete && ti.IsRecurring;
				
				bool newitemnothead = newitem && task.status != (int)Outlook.OlTaskStatus.olTaskComplete && task.isrecurring == 1 && task.order != 0;
				
                // Turns the existing series into a single item and saves it. This happens when an
                // open recurring item is being completed, or when the incoming task has a non-zero
                // order while both sides recur.
                if (recuritemclosed
                		||
                	(task.order != 0 && task.isrecurring == 1 && ti.IsRecurring))
                {
				
                    log.Debug("clearing recurrence for " + task.subject + " " + task.duedate + " order = " + task.order);
                    ti.ClearRecurrencePattern();
		    		ti.Save();
                }
				
                // The pattern is rebuilt only when none of the three flags is set, and only for a
                // recurring task with order 0. Other tasks in this branch lose any pattern. For
                // example, a new completed recurring task sets newritemclosed, so the block is
                // skipped and the item is saved without recurrence.
                if ( !newritemclosed
                		&&
                	!recuritemclosed
                		&&
                	!newitemnothead
                		){
	                if (task.isrecurring == 1 && task.order == 0)
	                {
		    			// Clearing first means the new pattern starts empty; nothing left from the
		    			// old pattern's type is carried over.
		    			ti.ClearRecurrencePattern();
	                    Outlook.RecurrencePattern rp = ti.GetRecurrencePattern();
	                    rp.PatternStartDate = DateUtils.StringToDate(task.rstartdate);
	                    
	                    rp.Regenerate = task.rregenerate == 0 ? false : true;
	                    
	                    rp.RecurrenceType = numtorecurtype(task.rrecurrencetype);
						switch(task.rrecurrencetype){
							case 2:
							case 5:
						        rp.DayOfMonth = task.rdayofmonth;
						        break;
						}
						
						
                        // DayOfWeekMask is set only for non-regenerating patterns of types 1, 3
                        // and 6.
                        if (!rp.Regenerate)
                        {
							switch(task.rrecurrencetype){
								case 1:
								case 3:
								case 6:
							        rp.DayOfWeekMask = (Outlook.OlDaysOfWeek)task.rdayofweekmask;
							        break;
							        
							 }
                        }
                        // An interval of 0 or less is written as 1.
                        if (task.rinterval <= 0)
                        {
                            rp.Interval = 1;
                        }
                        else
                        {
                            rp.Interval = task.rinterval;
                        }
						
						switch(task.rrecurrencetype){
							case 3:
							case 6:
						        if (rp.Instance != task.rinstance)
						        {
						            rp.Instance = task.rinstance;
						        }
						        break;
						}
						
						switch(task.rrecurrencetype){
							case 5:
							case 6:
						        rp.MonthOfYear = task.rmonthofyear;
						        break;
						}
						
                        // The end rule matches the one in fillCalEventItem: no count and a blank
                        // end date mean no end, a count of 0 uses the end date, and any other
                        // count sets Occurrences.
                        if (task.roccurences == 0 && task.renddate.Trim().Length == 0)
                        {
                            rp.NoEndDate = true;
                        }
                        else
                        {
                            rp.NoEndDate = false;
                            if (task.roccurences == 0)
                            {
                                rp.PatternEndDate = DateUtils.StringToDate(task.renddate);
                            }
                            else
                            {
                                rp.Occurrences = task.roccurences;
                            }
                        }
						releaseComObject(rp);
						
	                
            		}
	                else
	                {
	                    log.Debug("clearing recurrence pattern for " + task.subject + " " + task.duedate + " newritemclosed = " + newritemclosed + " recuritemclosed = " + recuritemclosed + " newritemnothead = " + newitemnothead );
	                	ti.ClearRecurrencePattern();
	                }
                }
                
                
                if (!Ut.strEquivalent(ti.Body,task.body)) ti.Body = task.body;
                ti.Subject = task.subject;
                ti.Categories = task.categories;
                ti.Importance = (Outlook.OlImportance)task.importance;
                ti.ReminderSet = task.remset == 0 ? false : true;
                ti.Sensitivity = (Outlook.OlSensitivity)task.sensitivity;


                // Start and due dates are written unless an existing open series is being closed,
                // or the incoming task is a recurring task with a non-zero order. The first pair
                // of assignments writes a start parsed from null, then the due date, before the
                // real start and due date are written.
                if (!recuritemclosed
                	|| (task.order != 0 && task.isrecurring == 1)){
				
	                ti.StartDate = DateUtils.StringToDate(null);
	                ti.DueDate = DateUtils.StringToDate(task.duedate);
					
	                ti.StartDate = DateUtils.StringToDate(task.startdate);
	                ti.DueDate = DateUtils.StringToDate(task.duedate);
                }
                
                // Status is set before the completion date, so the check below sees the incoming
                // status.
                ti.Status = (Microsoft.Office.Interop.Outlook.OlTaskStatus)task.status;

                if (!recuritemclosed
                		||
                	(task.order != 0 && task.isrecurring == 1)){
					
	                // A completed task with an empty datecompleted keeps Outlook's value and only
	                // logs a warning. A task that is not completed gets datecompleted written as
	                // given.
	                if (ti.Status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete)
	                {
	                    if (task.datecompleted == null || task.datecompleted.Length == 0) {
	                    	log.Warn("will not set task datecompleted, because it is empty on completed task");
	                    }  else {
	                    	ti.DateCompleted = DateUtils.StringToDate(task.datecompleted);
	                    }
	                }
	                else
	                {
	                    ti.DateCompleted = DateUtils.StringToDate(task.datecompleted);
	                }
                }
                
                // PercentComplete is copied only for tasks that are not complete.
                if (task.status != (int)Outlook.OlTaskStatus.olTaskComplete)
                {
                    ti.PercentComplete = task.prccomplete;
                }
                ti.ReminderTime = DateUtils.StringToDate(task.remtime);

            }catch (Exception e)
            {
                log.Error("filling task item error",e);
                log.Error("data, " + task.rdayofmonth +
                		"," + task.rdayofweekmask +
                		"," + task.rduration +
                		"," + task.renddate + 
                		"," + task.rinstance + 
                		"," + task.rinterval +
                		"," + task.rmonthofyear +
                		"," + task.roccurences + 
                		"," + task.rrecurrencetype +
                		"," + task.rregenerate +
                		"," + task.rstartdate);
                
                throw e;
            }
		}
		
		
		/// <summary>
		/// Adds a task, fills it as a new item and saves it. For an open recurring task with order
		/// 0 and parid above 0, it then brings the first due date back to the one the fill
		/// produced. A regenerating pattern sets DueDate directly. Any other pattern skips
		/// occurrences while the due date is still earlier, up to 5000 skips. For example, if after
		/// saving the due date lies one weekly step before the wanted date, one SkipRecurrence call
		/// moves it there.
		/// </summary>
		public Task createTask(STask task)
    	{
			lock(olock){
	
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks);
	            Outlook.Items items = folder.Items;
	            Outlook.TaskItem i = items.Add(Outlook.OlItemType.olTaskItem) as Outlook.TaskItem;
			
	            fillTaskItem(i, task, true);
	            releaseComObject(items);
				
				
	            // The due date is captured before Save, so any change the saved pattern makes to
	            // it can be detected below.
	            DateTime dueDate = i.DueDate;
	            i.Save();
	            bool regenerate = false;
	            if (i.IsRecurring) {
	            	Outlook.RecurrencePattern trp = i.GetRecurrencePattern();
	            	regenerate = trp.Regenerate;
	            	releaseComObject(trp);
	            }
	            
	            //open task items, regenerate tasks skip today
	            if (i.IsRecurring && i.Status != Outlook.OlTaskStatus.olTaskComplete) {
		            if (task.order == 0 && task.parid > 0 &&  i.DueDate != dueDate){
		            	int skips = 0;
		            	if (regenerate){
		            		i.DueDate = dueDate;
		            		i.Save();
		            	} else
		            	{
			            	while (i.DueDate < dueDate) {
			            		skips++;
			            		i.SkipRecurrence();
			            		if (skips > 5000) {
			            			log.Error("recurrence cycle is looping, loop aborted");
			            			break;
			            		}
			            	}
		            	}
		            	
		            }
		                    
	            }
				
				Task t = new Task(task);
				t.lastModificationTime = i.LastModificationTime.Ticks;
				t.entryid= i.EntryID;
				
				releaseComObject(folder);
				releaseComObject(i);
				return t;
			}
    	}
		
	

		/// <summary>
		/// Two binary properties on the contact hold the entry IDs of its birthday and anniversary
		/// appointments. Each ID is resolved through getEvent(string) and read as a single parent
		/// event. It is tagged BIRTHDAY or ANNIVERSARY and added to the list. A failed or missing
		/// link is skipped silently, and each lookup is independent of the other. The method takes
		/// no lock; its callers in this class hold it.
		/// </summary>
		public List<CalEvent> getSpecialEventsForContact(Outlook.ContactItem ci)
        {
            List<CalEvent> specialevents = new List<CalEvent>();
            
			Outlook.PropertyAccessor pa = ci.PropertyAccessor;
            releaseComObject(this.Ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar));
            
            try
            {
            	string id = pa.BinaryToString(pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/804D0102"));
                Outlook.AppointmentItem ai = getEvent(id);
                if (ai != null)
                {
                    CalEvent[] bday = this.getEvent(ai, true);
                    // Since parentonly is true, getEvent returns exactly one entry. Any other
                    // count is only logged.
                    if (bday.Length != 1){
                    	log.Debug("unexpected number of birthday events " + bday.Length);
                    } else {
                    	bday[0].action = ContactSpecialEventAction.BIRTHDAY;
                        specialevents.Add(bday[0]);
                    }
                    
                }
                releaseComObject(ai);
            }
            catch (Exception)
            { }

            try
            {
            	string id = pa.BinaryToString(pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/804E0102"));
            	Outlook.AppointmentItem ai = getEvent(id);
                if (ai != null)
                {
                    CalEvent[] anniv = this.getEvent(ai, true);
                    if (anniv.Length != 1){
                    	log.Debug("unexpected number of anniversary events " + anniv.Length);
                    } else {
                    	anniv[0].action = ContactSpecialEventAction.ANNIVERSARY;
                        specialevents.Add(anniv[0]);
                    }
                }
                releaseComObject(ai);
            }
            catch (Exception)
            { }
			releaseComObject(pa);
            return specialevents;
        }
		
		/// <summary>
		/// Adds and saves a contact, then checks the birthday and anniversary events linked to it.
		/// A linked yearly event with interval 12 that equalsTc matches one of the incoming
		/// calevents, whose entry ID is not yet in bdentryids, is replaced. The contact's link
		/// property is pointed at the incoming event, and the linked appointment is deleted with a
		/// warning. eventids returns the entry IDs that were relinked.
		/// </summary>
		public Contact createContact(SContact contact, List<CalEvent> calevents, string bdentryids)
        {
			lock(olock){
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
	            Outlook.ContactItem i = folder.Items.Add(Outlook.OlItemType.olContactItem) as Outlook.ContactItem;
	
	            fillContactItem(i, contact);
	            i.Save();
	            releaseComObject(folder);
				
				CalEvent[] specialevents = this.getSpecialEventsForContact(i).ToArray();
				StringBuilder sb = new StringBuilder();
				List<CalEvent> todelete = new List<CalEvent>();
				foreach (CalEvent ccev in specialevents){
					if (ccev.scalevent.recurrencetype == (int) Outlook.OlRecurrenceType.olRecursYearly && ccev.scalevent.interval == 12){
						foreach(CalEvent cc in calevents){
							// bdentryids is searched as plain text, so a match anywhere in the
							// string counts as already linked.
							if (cc.equalsTc(ccev) && !bdentryids.Contains(cc.entryid)){
								todelete.Add(ccev);
								Outlook.PropertyAccessor pa = i.PropertyAccessor;
								try{
									string tag = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/804D0102";
									if (ccev.action == ContactSpecialEventAction.ANNIVERSARY) {
										tag = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/804E0102";
									}
									// The property tag follows the event's action: anniversaries
									// use the second tag, and anything else uses the birthday tag.
									pa.SetProperty(tag,pa.StringToBinary(cc.entryid));
									sb.Append(cc.entryid);sb.Append(";");
									i.Save();
								} catch (Exception e2){
									log.Error("could not relink event to contact",e2);
								}
								releaseComObject(pa);
								break;
							}
						}
					}
				}
				
				// Deletion waits until after the link loop, so the list of special events is not
				// changed while it is being read.
				if (todelete.Count > 0){
					Outlook.MAPIFolder efolder = this.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
					
					foreach(CalEvent cc in todelete){
						
						object ob = Ns.GetItemFromID(cc.entryid, efolder.StoreID);
						if (ob != null){
							if (ob is Outlook.AppointmentItem){
								((Outlook.AppointmentItem) ob).Delete();
								Logger.logMessage(Logger.Severity.WARNING, String.Format(Resources.deleted_duplicate_bian,contact.firstname,contact.lastname));
							}
							releaseComObject(ob);
						}
					}
					
					releaseComObject(efolder);
				}
				
				Contact c = new Contact(contact);
				c.entryid = i.EntryID;
				c.lastModificationTime = i.LastModificationTime.Ticks;
				c.eventids = sb.ToString();
				
				releaseComObject(i);
				
				return c;
			}
        }

        /// <summary>
        /// creates outlook calendar appointment from local calevent
        /// </summary>
        /// <param name="parentEvent">parent of the occurrence to change, null for a new appointment</param>
        /// <param name="calevent">defines new calevent to be synced</param>
        internal CalEvent createEvent(CalEvent parentEvent, SCalEvent calevent)
        {
			lock(olock){
				
				CalEvent newCalEvent = null;
				
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
				string outlookUserAddress = getOutlookUserAddress();
				// A null parentEvent creates a new appointment. Otherwise the call changes one
				// occurrence of an existing series: the composite id is built from the parent's
				// entry ID and the UTC ticks of calevent.originaldate, and the work is handed to
				// changeEvent.
				if (parentEvent == null){
					Outlook.AppointmentItem i = folder.Items.Add(Outlook.OlItemType.olAppointmentItem) as Outlook.AppointmentItem;
	            	
					//status -1 denotes item to organize meeting, -100 send mail to someone
					int status = fillCalEventItem(i, calevent,1);
					
					//workaround for exchange2007 and smtp mail where attendees are on bcc
					//creating ics file changes organizer inside it
					//exchange then treats it as non-meta ics file and adds bccs to cc
					string tempfile = null;
					// The item is saved as iCal to a fresh path: the temp file is deleted and
					// ".ics" appended. changeOrganizer then rewrites the file, which is opened as
					// a shared meeting item, and its appointment is filled again and used in place
					// of the first item. This path is taken only when the organizer is not the
					// current user and more than one attendee is listed. On any error it logs and
					// keeps the original item.
					try{
						if (!outlookUserAddress.Equals(calevent.organizer,StringComparison.InvariantCultureIgnoreCase) && 
						    Attendee.parseString(calevent.attendees).Count > 1){
						    
							tempfile = Path.GetTempFileName();
							File.Delete(tempfile);
							tempfile += ".ics";
							i.SaveAs(tempfile, Outlook.OlSaveAsType.olICal);
							Futil.FileUtils.changeOrganizer(tempfile,calevent.organizer);
							Outlook.MeetingItem mi = (Outlook.MeetingItem) Ns.OpenSharedItem(tempfile);
							
							Outlook.AppointmentItem aio =  mi.GetAssociatedAppointment(true);
							releaseComObject(mi);
							if (aio == null){
								Logger.logMessage(Logger.Severity.ERROR, Resources.proterror);
								log.Error("could not reconstruct event from workaround ics file");
							} else {
								releaseComObject(i);
								i = aio;
								status = fillCalEventItem(i, calevent,1);
							}
						}
					} catch (Exception e){
						Logger.logMessage(Logger.Severity.ERROR, Resources.proterror + ": " + e.Message);
						log.Error("",e);
					}
					
					if (tempfile != null && File.Exists(tempfile)){
						try{
							File.Delete(tempfile);
						} catch (Exception e){
							log.Error("tmp file deletion",e);
						}
					}
					
					// Status -100 means invitations must go out, so the item is sent. Otherwise it
					// is only saved.
					if (status == -100 && SendAppointments) {
						i.Send();
					} else {
	            		i.Save();
	            	}
					newCalEvent = new CalEvent(calevent);
	            		
	            		//something has changed the event, get most recent version
						newCalEvent.lastModificationTime = i.LastModificationTime.Ticks;
						newCalEvent.entryid = i.EntryID;
						releaseComObject(i);
				} else {
					
					string entryid=null;
					if (parentEvent.scalevent.allday == 1) {
						// For all-day parents, any '+' offset is removed from originaldate before
						// its UTC ticks form the occurrence id.
						entryid = parentEvent.entryid + ";" + DateUtils.StringToDate(removeTimeZoneFromString(calevent.originaldate)).ToUniversalTime().Ticks;
					} else {
						entryid = parentEvent.entryid + ";" + DateUtils.StringToDate( calevent.originaldate).ToUniversalTime().Ticks;
					}
					newCalEvent = changeEvent(entryid,calevent);
				}
	            releaseComObject(folder);
	            return newCalEvent;
			}
        }
		
		/// <summary>
		/// Deletes the note with the given entry ID. A lookup that throws, a non-note item or a
		/// different EntryID makes the call do nothing.
		/// </summary>
		public void deleteNote(String entryid){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderNotes);
	
	            Outlook.NoteItem nt = null;
	            object ob=null;
				try{
					ob = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return;
				}
				if (ob == null) return;
				if (ob is Outlook.NoteItem){
					Outlook.NoteItem fnt = (Outlook.NoteItem) ob;
					if (fnt.EntryID.Equals(entryid)){
						nt = fnt;
					}
				}
				if (nt != null){
					Logger.logMessage(Logger.Severity.MESSAGE,String.Format(Resources.deleting_note,nt.Subject.nz()));
					nt.Delete();
				}
				releaseComObject(folder);
				releaseComObject(ob);
			}
		}
		
		/// <summary>
		/// Categories are matched by name. The 1-based index is remembered, and the category is
		/// removed only after the loop, so the collection is not changed while it is being read. A
		/// name that is not found does nothing.
		/// </summary>
		public void deleteCategory(String entryid){
			lock(olock){
	            Outlook.Categories cats = Ns.Categories;
	            int catindex=-1;
	            for (int i = 1; i <= cats.Count; i++)
	            {
	                Outlook.Category ca = cats[i];
	                if (ca.Name.Equals(entryid)){
	                	catindex = i;
	                	releaseComObject(ca);
	                	break;
	                }
	                releaseComObject(ca);
	                
	            }
	            if (catindex > -1){
	            	Logger.logMessage(Logger.Severity.MESSAGE, Resources.deleting_category);
	            	cats.Remove(catindex);
	            }
	            releaseComObject(cats);
			}
		}

		/// <summary>
		/// Deletes a task by entry ID, with the same rules for missing items as deleteNote. An open
		/// recurring task has its pattern cleared before Delete.
		/// </summary>
		public void deleteTask(String entryid){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks);
	
	            Outlook.TaskItem ti = null;
	            object oit=null;
				try{
					oit = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return;
				}
				if (oit == null){
					return;
				}
				if (oit is Outlook.TaskItem){
					Outlook.TaskItem fti = (Outlook.TaskItem) oit;
					if (fti.EntryID.Equals(entryid)){
						ti = fti;
					}
				}
					if (ti != null){
						if (ti.IsRecurring && ti.Status != Outlook.OlTaskStatus.olTaskComplete) {
					    	ti.ClearRecurrencePattern();
					    }
				    	Logger.logMessage(Logger.Severity.MESSAGE,String.Format(Resources.deleting_task,ti.Subject.nz()));
				        ti.Delete();
				    }
				
				releaseComObject(folder);
				releaseComObject(oit);
			}
		}
		
		
		/// <summary>
		/// Overwrites the text and categories of an existing note and saves it. The returned Note
		/// holds the incoming values, not a copy read back from the item, plus the entry ID and
		/// modification ticks. It returns null when the note cannot be found.
		/// </summary>
		public Note changeNote(String entryid, SNote note){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderNotes);
	
	            Outlook.NoteItem nt = null;
	            object oti=null;
				try{
					oti = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return null;
				}
				if (oti is Outlook.NoteItem){
					Outlook.NoteItem fnt = (Outlook.NoteItem) oti;
					if (fnt.EntryID.Equals(entryid)){
						nt = fnt;
					}
				}
				if (nt == null){
					releaseComObject(folder);
					releaseComObject(oti);
					return null; 
				}
				nt.Body = note.text;
				nt.Categories = note.categories;
		        nt.Save();
		        Note n = new Note(note.text, note.categories);
		        n.entryid = nt.EntryID;
				n.lastModificationTime = nt.LastModificationTime.Ticks;
		        releaseComObject(folder);
		        releaseComObject(oti);
				return n;
			}
		}
		
		/// <summary>
		/// Finds the category by name; the loop keeps the matching object and releases every other
		/// one. A colour change deletes the category and creates it again from categ. Otherwise
		/// only the name is updated. The returned Category uses the new name as its entryid. It
		/// returns null when no category has that name.
		/// </summary>
		public Category changeCategory(String entryid, SCateg categ){
			lock(olock){
				Outlook.Category cat= null;		
	            Outlook.Categories cs = Ns.Categories;
				for (int i = 0; i < cs.Count; i++)
	            {
	                cat = cs[i + 1];
	                if (cat.Name.Equals(entryid)){
	                	break;
	                }
	                
	                releaseComObject(cat);
	                cat = null;
	            }
	            releaseComObject(cs); 
		        if (cat == null) return null;
		        Outlook.OlCategoryColor color = (Outlook.OlCategoryColor) categ.colorid;
		        if (cat.Color != color) {
		        	//recreate cat
		        	releaseComObject(cat);
		        	deleteCategory(entryid);
		        	return createCategory(categ);
		        }
		        if (!cat.Name.Equals(categ.text)) cat.Name = categ.text;
				Category n = new Category(cat.Name,(int) cat.Color);
		        n.lastModificationTime = Math.Abs(cat.Name.GetHashCode()) + (int) cat.Color;
		        n.entryid = cat.Name;
		        releaseComObject(cat);
				return n;
			}
		} 
				
		/// <summary>
		/// Applies STask to an existing task and saves it. After the save, if the due date Outlook
		/// reports differs from the incoming one and the task is an open series, the cycle is
		/// realigned: a regenerating pattern sets DueDate directly, and any other pattern skips
		/// occurrences, capped at 5000 skips as in createTask. It returns null when the task cannot
		/// be found.
		/// </summary>
		public Task changeTask(String entryid, STask task){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks);
	
	            Outlook.TaskItem ti = null;
	            object oit=null;
				try{
					oit = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return null;
				}
				if (oit is Outlook.TaskItem){
					Outlook.TaskItem fti = (Outlook.TaskItem) oit;
					if (fti.EntryID.Equals(entryid)){
						ti = fti;
					}
				}
				if (ti == null){
					releaseComObject(folder);
					releaseComObject(oit);
					return null; 
				}
				
				//this item was recalled on the other side. Outlook may open tasks that no longer are in the root path. Disregard those
				if (ti.Status == Outlook.OlTaskStatus.olTaskComplete && task.status == (int)Outlook.OlTaskStatus.olTaskComplete && task.isrecurring == 1) {
					Task t = new Task(task);
					t.entryid= ti.EntryID;
					t.lastModificationTime = ti.LastModificationTime.Ticks;
					releaseComObject(folder);
					releaseComObject(oit);
					return t;
				}
				
				
				//if dates change we must recompute task cycle
				bool redotask = ti.IsRecurring && task.isrecurring == 1;
				// Both dates are parsed before fillTaskItem runs, so the check after saving
				// compares the incoming due date with the one the saved item reports.
				DateTime duedate = DateUtils.StringToDate(task.duedate);
				DateTime startdate = DateUtils.StringToDate(task.startdate);
				redotask = redotask && ( !duedate.Equals(ti.DueDate) || !startdate.Equals(ti.StartDate) );
				
				fillTaskItem(ti, task);
				ti.Save();
		        Task t1 = new Task(task);
		        t1.entryid = ti.EntryID;
				
				if (!duedate.Equals(ti.DueDate) && ti.IsRecurring && ti.Status != Outlook.OlTaskStatus.olTaskComplete) {
					log.Debug("Modify event " + task.subject + " new due date = " + duedate + " existing = " + ti.DueDate);
	            	int skips = 0;
	            	if (task.rregenerate == 1){
	            		ti.DueDate = duedate;
	            		ti.Save();
	            	} else {
		            	while (ti.DueDate < duedate) {
		            		skips++;
		            		ti.SkipRecurrence();
		            		if (skips > 5000) {
		            			log.Error("recurrence cycle is looping, loop aborted");
		            			break;
		            		}
		            	}
	            	}
				}
		        t1.lastModificationTime = ti.LastModificationTime.Ticks;
		        releaseComObject(folder);
		        releaseComObject(oit);
				return t1;
			}
		}
		
		/// <summary>
		/// Overwrites an existing contact with SContact and saves it. Linked birthday and
		/// anniversary events are not touched. It returns null when the contact cannot be found.
		/// </summary>
		public BelraTix.Model.Contact changeContact(String entryid, SContact contact){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
	
	            Outlook.ContactItem ci = null;
	            object oi=null;
				try{
					oi = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return null;
				}
				if (oi is Outlook.ContactItem){
					Outlook.ContactItem fci = (Outlook.ContactItem) oi;
					if (fci.EntryID.Equals(entryid)){
						ci = fci;
					}
				}
					if (ci == null){
						releaseComObject(oi);
						releaseComObject(folder);
						return null; 
					}
				fillContactItem(ci, contact);
				ci.Save();
				BelraTix.Model.Contact c = new BelraTix.Model.Contact(contact);
				c.entryid= ci.EntryID;
				c.lastModificationTime = ci.LastModificationTime.Ticks;
		        releaseComObject(oi);
		        releaseComObject(folder);
				return c;
			}
		}
		
		
		/// <summary>
		/// Resolves an appointment by entry ID in the calendar store, or returns null. The returned
		/// item is not released here, so the caller owns it and must release it, as
		/// getSpecialEventsForContact does. It takes no lock itself.
		/// </summary>
		internal Outlook.AppointmentItem getEvent(string entryid)
        {
        	Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);

            Outlook.AppointmentItem ai = null;
            object oi=null;
			try{
				oi = Ns.GetItemFromID(entryid, folder.StoreID);
			} catch (Exception) {
				releaseComObject(folder);
				return null;
			}
			if (oi is Outlook.AppointmentItem){
				Outlook.AppointmentItem fai = (Outlook.AppointmentItem) oi;
				if (fai.EntryID.Equals(entryid)){
					ai = fai;
				}
			}
			if (ai == null){
				releaseComObject(oi);
				releaseComObject(folder);
				return null; 
			}
            releaseComObject(folder);
            return ai;
        }

        /// <summary>
        /// changes outlook calendar appointment with local calevent
        /// </summary>
        /// <param name="entryid">defines the event to change</param>
        /// <param name="calevent">defines new calevent to be synced</param>
        internal CalEvent changeEvent(String entryid, SCalEvent calevent)
        {
			
			lock(olock){
			
				// A plain entry ID addresses the whole appointment. "id;ticks" addresses one
				// occurrence, where ticks are the UTC ticks of the occurrence's original start.
				String[] parts =  entryid.Split(';');
				String origentryid = parts[0];
				String date = parts.Length > 1 ? parts[1] : null;
				
	            Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
	
				
				Outlook.AppointmentItem ai = null;
				object oi=null;
				try{
					oi = Ns.GetItemFromID(origentryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return null;
				}
				if (oi is Outlook.AppointmentItem){
					Outlook.AppointmentItem fai = (Outlook.AppointmentItem) oi;
					if (fai.EntryID.Equals(origentryid)){
						ai = fai;
					}
				}
				if (ai == null){
					releaseComObject(oi);
					releaseComObject(folder);
					return null; 
				}
				// Whole-item update. fillCalEventItem decides between sending and saving, and
				// between a meeting response (0 to 2) and no action.
				if (date == null)
	            {
					
					bool hasExisingRecipients = ai.RequiredAttendees.nz().Length > 0 || 
	            		ai.OptionalAttendees.nz().Length > 0 || calevent.attendees.Length > 0;
	            	int status = fillCalEventItem(ai, calevent,0);
	            	
	            	if (status == -100 && SendAppointments) {
	            		ai.Send();
	            	} else {
	            		ai.Save();
	            	}
            		
	            	bool fillevent = false;
	            	Outlook.MeetingItem mi = null;
	            	try{
	            		// A result of 0 or more is a meeting response code. The reloaded item
	            		// answers with it without showing UI, and the response is sent only when
	            		// sending is enabled.
	            		if (status >= 0) {
		            		//DO NOT send the action repeatedly, it seems to confuse outlook
                            //update ai so that mi doesn't hook to do shenanigans
                            try
                            {
		            		finalReleaseComObject(ai);
		            		ai = (Outlook.AppointmentItem) Ns.GetItemFromID(origentryid, folder.StoreID);
                            }
                            catch (Exception e )
                            {
                                log.Error("could not reload ai", e);
                            }
		            		mi = ai.Respond((Outlook.OlMeetingResponse) status , true);
	            			
	            		}
	            		
    					
	            		if ( hasExisingRecipients || status >= 0) {
	            			if (mi != null && SendAppointments) {
	            				mi.Send();
	            			}
	            		}
	            	} catch (Exception e){
						log.Error("Could not send reponse",e);
					}

                    if (mi != null)
                    {
                        releaseComObject(mi);
                    }
	            	
	           
	            	// Declining can make Outlook remove the appointment, and reading Subject then
	            	// throws. For a declined response this leads to the ";del;" marker with
	            	// modification ticks 0 instead of the item's data.
	            	try{
						string dummy = ai.Subject;
	            	} catch (Exception)
					{
						//deleted by responding to the meeting.
						if (status == (int)Outlook.OlResponseStatus.olResponseDeclined){
							fillevent=true;
						}
					}
					
					
					CalEvent t = null;
	            	if (fillevent){
	            		t = new CalEvent(";del;", 0 , new SCalEvent(true));
	            	} else {
						t = new CalEvent(calevent);
						t.entryid= ai.EntryID;
						t.lastModificationTime = ai.LastModificationTime.Ticks;
	            	}
	            	
		            releaseComObject(oi);
		            releaseComObject(folder);
					return t;
	            }
				
	            //not tested all cases
	            // Ticks were stored in UTC; GetOccurrence expects the local original start time.
	            DateTime d = new DateTime(Convert.ToInt64(date), DateTimeKind.Utc).ToLocalTime();

	            // An occurrence id that points at a non-recurring item is logged and answered with
	            // the ";del;" marker.
	            if (!ai.IsRecurring)
	            {
	            	Logger.logMessage(Logger.Severity.ERROR, String.Format(Resources.unknown_event_delete,ai.Subject,d));
	            	CalEvent t =  new CalEvent(";del;", 0 , new SCalEvent(true));
		            releaseComObject(ai);
		            releaseComObject(folder);
	            	return t;
	            }

	            Outlook.RecurrencePattern rp = ai.GetRecurrencePattern();
				Outlook.Exceptions es = rp.Exceptions;
	            // When the occurrence has been moved, its exception is found by original date. d
	            // then becomes its current start, because GetOccurrence looks occurrences up by
	            // start time.
	            for (int j = 1; j <= es.Count; j++)
	            {
	                Outlook.Exception ex = es[j];
	                if (ex.OriginalDate.Equals(d))
	                {
	                	//something is wrong with in exchange, sometimes the appointmentitem returned by exception
	                	//is NOT the same as returned by GetOccurence
	                	//haven't thus far found the culprit
	
	                    try
	                    {
	                        Outlook.AppointmentItem aiex = ex.AppointmentItem;
	                        d = aiex.Start;
	                        releaseComObject(aiex);

	                    }
	                    catch (Exception e)
	                    {
	                        log.Error("could not get appointmentitem from exception "+e.Message);
	                        

	                    }
	                }
	                releaseComObject(ex);
	            }
				releaseComObject(es);
				
				Outlook.AppointmentItem oc = null;
                try{
	                // If no occurrence starts at d, the error is logged, or only a warning when
	                // the source deleted it, and oc stays null. The result then gets
	                // lastModificationTime 1.
	                oc = rp.GetOccurrence(d);
	            } catch (Exception e)
	            {
                    if (calevent.deleted == 0)
                    {
                        log.Error("Could not find occurence at :" + d + " for event: " + ai.Subject, e);
                        Logger.logMessage(Logger.Severity.ERROR, String.Format(Resources.unknown_event, ai.Subject, d));
                    }
                    else
                    {
                        //this may be because the recurring event is removed also on other side
                        //till we support removing recurring events all in one, this is a normal condition
                        Logger.logMessage(Logger.Severity.WARNING, String.Format(Resources.unknown_event, ai.Subject, d));
                    }
	            }
				
	            CalEvent result = new CalEvent(calevent);
	            result.entryid = entryid;
	            
	            if (oc == null)
	            {
	                result.lastModificationTime = 1;
	            }
	            else
	            {
	            	bool hasExisingRecipients = ai.RequiredAttendees.nz().Length > 0 || 
	            		ai.OptionalAttendees.nz().Length > 0 || calevent.attendees.Length > 0;
	            	bool myOrg = false;
	            	int deliver = -1;
	            	// An occurrence deleted at the source is handled as a decline. It also records
	            	// whether the current user organizes the meeting, which decides between
	            	// cancelling and declining below.
	            	if (calevent.deleted == 1){
	            		deliver = (int) Outlook.OlMeetingResponse.olMeetingDeclined;
	            		result.lastModificationTime = oc.LastModificationTime.Ticks;
	            		string outlookUserAddress = getOutlookUserAddress();
						string organizerEmail = oc.Organizer.nz().Length==0?outlookUserAddress: getOrganizerEmail(oc);
						if (outlookUserAddress.Equals(organizerEmail,StringComparison.CurrentCultureIgnoreCase)){
							myOrg = true;
						}
	            	}
	            	
	            	Outlook.MeetingItem rep = null;
	            	// Any other change is written to the occurrence alone (notrecurrentfields
	            	// true), then sent or saved. d takes the occurrence's new start, so the final
	            	// GetOccurrence finds it after a move. With recipients present, the code waits
	            	// two seconds and fetches the occurrence again at its start time.
	            	if (deliver == -1){
	            		deliver = fillCalEventItem(oc, calevent,true,0);
	            		if (deliver == -100 && SendAppointments) {
		            		oc.Send();
		            		d = oc.Start;
		            	} else {
		            		oc.Save();
		            		d = oc.Start;
		            		
		            		if (hasExisingRecipients) {
		            			//it is actually possible to get correct again
		            			try{
		            				System.Threading.Thread.Sleep(2000);
                                    
		            				d = oc.Start;
		            				finalReleaseComObject (oc);
		            				oc = rp.GetOccurrence(d);
		            			} catch (Exception e){
                                    if (calevent.deleted == 0)
                                    {
                                        log.Error("Could not find occurence at :" + d + " for event: " + ai.Subject, e);
                                        Logger.logMessage(Logger.Severity.ERROR, String.Format(Resources.unknown_event, ai.Subject, d));
                                    }
                                    else
                                    {
                                        //this may be because the recurring event is removed also on other side
                                        //till we support removing recurring events all in one, this is a normal condition
                                        Logger.logMessage(Logger.Severity.WARNING, String.Format(Resources.unknown_event, ai.Subject, d));
                                    }
		            			}
								
		            		}
		            	}
	            	}
	            	
	        		//responses are done in strange ways, if i am organizer, organizer's response is accepted
	        		try{
	        		// A decline with recipients and sending enabled: an organizer cancels the
	        		// occurrence and sends the cancellation. Any other user sends a decline, or
	        		// deletes the occurrence when Respond returns no message. Without recipients,
	        		// or with sending off, the occurrence is simply deleted.
	        		if (deliver == (int) Outlook.OlMeetingResponse.olMeetingDeclined){
	        			if (hasExisingRecipients && SendAppointments) {
	        				if (myOrg){
	        					oc.MeetingStatus = Outlook.OlMeetingStatus.olMeetingCanceled;
	        					oc.Send();
	        				} else {
                                rep = oc.Respond((Outlook.OlMeetingResponse)deliver, true, false);
	            				if (rep == null){
	            					oc.Delete();
	            				} else {
                                    rep.Send();
	            				}
	        				}
	        			} else {
	        				oc.Delete();
	        			}
	        		} else if (hasExisingRecipients && deliver >= 0 && SendAppointments) {
	        			rep = oc.Respond((Outlook.OlMeetingResponse) deliver, true, false);
        				rep.Send();
	        		}} catch (Exception e){
						log.Error("Could not send reponse",e);
					}
	        		
                    if (rep != null)
                    {
                        releaseComObject(rep);
                    }
                    if (oc != null)
                    {
                        finalReleaseComObject(oc);
                    }
					oc = null;
					// Fetches the occurrence once more to record its modification ticks. If that
					// fails, for example because the occurrence was deleted above, the result
					// keeps the lastModificationTime it already had.
					try{
						oc = rp.GetOccurrence(d);
						result.lastModificationTime = oc.LastModificationTime.Ticks;

					} catch (Exception e)
					{
						//this may be because the recurring event is removed also on other side
						log.Debug("could not get occurence due to error", e);
					}

					// The result is linked to its parent, and id holds the parent's modification
					// ticks.
					result.parentEvent = ai.EntryID;
					result.id = ai.LastModificationTime.Ticks;
					if (oc != null) releaseComObject(oc);
	            }
	            
				releaseComObject(rp);
	            releaseComObject(ai);
	            releaseComObject(folder);
				return result;
	
			}
        }
		
		/// <summary>
		/// Deletes a contact by entry ID, with the same lookup rules as deleteNote.
		/// </summary>
		internal void deleteContact(String entryid){
			lock(olock){
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
	
	            Outlook.ContactItem ci = null;
	            object oit=null;
				try{
					oit = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return;
				}
				if (oit == null) return;
				
				if (oit is Outlook.ContactItem){
					Outlook.ContactItem fci = (Outlook.ContactItem) oit;
					if (fci.EntryID.Equals(entryid)){
						ci = fci;
					}
				}
					if (ci != null){
						Logger.logMessage(Logger.Severity.MESSAGE,String.Format(Resources.deleting_contact,ci.FirstName.nz(),ci.LastName.nz()));
				        ci.Delete();
				    }
				releaseComObject(folder);
				releaseComObject(oit);
			}
		}
		
		/// <summary>
		/// This overload allows a cancellation to be sent when the other conditions hold.
		/// </summary>
		internal void deleteEvent(String entryidorg){
			deleteEvent(entryidorg, true);
		}
		
		/// <summary>
		/// A whole appointment is deleted. First, a cancellation is sent if it has recipients,
		/// sendifapplicable and sending are enabled, and it has not ended yet. A failure to send is
		/// logged, and the item is still deleted. Occurrence ids ("id;ticks") are not deleted; they
		/// only produce a warning.
		/// </summary>
		internal void deleteEvent(String entryidorg, bool sendifapplicable)
        {
			lock(olock){
				String[] parts = entryidorg.Split(';');
				string entryid = parts[0];
				string datestr = parts.Length > 1 ? parts[1] : null;
				
				Outlook.MAPIFolder folder = GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
	            
	            Outlook.AppointmentItem ai = null;
	            object oi=null;
				try{
					oi = Ns.GetItemFromID(entryid, folder.StoreID);
				} catch (Exception) {
					releaseComObject(folder);
					return;
				}
				if (oi == null) return;
				if (oi is Outlook.AppointmentItem){
					Outlook.AppointmentItem fai = (Outlook.AppointmentItem) oi;
					if (fai.EntryID.Equals(entryid)){
						ai = fai;
					}
				}
				if (ai != null) {
					if (datestr == null)
		            {
		                Logger.logMessage(Logger.Severity.MESSAGE,String.Format(Resources.deleting_calevent,ai.Subject.nz()));
		                Outlook.Recipients recs= ai.Recipients;
		                int reccount = recs.Count;
		                releaseComObject(recs);
		                try{
			                if (reccount > 0 ){
			                	if (sendifapplicable && SendAppointments && ai.End > DateTime.Now) {
			                		ai.MeetingStatus = Outlook.OlMeetingStatus.olMeetingCanceled;
			                		ai.Send();
			                	}
			                }
			            } catch (Exception e){
			            	log.Error("could not send deletion",e);
			            }
		                ai.Delete();
		            }
		            else
		            {
		                Logger.logMessage(Logger.Severity.WARNING,String.Format(Resources.occurence_not_deleted,ai.Subject.nz()));
		            }
				}
				releaseComObject(folder);
				releaseComObject(oi);
			}
        }



        /// <summary>
        /// Returns the current user's SMTP address. If that is empty it uses the address entry's
        /// name. If reading it throws, it logs and uses the recipient's Address. Many comparisons
        /// in this class call it, and it takes the re-entrant lock itself.
        /// </summary>
        internal string getOutlookUserAddress()
        {
			lock(olock){
				Outlook.Recipient r = Ns.CurrentUser;
				Outlook.AddressEntry ae = null;
				string us=null;
				try {
		            ae = r.AddressEntry;
		            us = GetSenderSMTPAddress(ae);
		            if (us == null || us.Length == 0)
		            {
		                if (ae != null) us = ae.Name.nz();
		            }
		        } catch (Exception e){
		        	log.Error("could not get sender smtp address from currentuser, using: " + r.Address, e);
		        	us = r.Address;
		        } finally {
		        	if (ae != null){
		        		releaseComObject(ae);
		        	}
		        }
		        releaseComObject(r);
		        return us;
			}
        }

        /// <summary>
        /// Resolves a recipient through its address entry. An empty result falls back to the
        /// display name, and an exception falls back to Address, or to Name when Address is null. A
        /// null recipient gives "".
        /// </summary>
        private string GetSenderSMTPAddress(Outlook.Recipient r)
        {
            if (r == null) return "";

            Outlook.AddressEntry ae=null;
            String retVal = null;


            
            try
            {
                ae = r.AddressEntry;
                retVal = GetSenderSMTPAddress(ae);
                if (retVal == null || retVal.Length == 0)
                {
                    retVal = r.Name.nz();
                }
            }
            catch (Exception e)
            {
                log.Error("could not get smtp address", e);
                retVal = r.Address == null ? r.Name : r.Address;
            } finally{
            	if (ae != null) {
            		releaseComObject(ae);
            	}
            }
            return retVal;

        }
		
		/// <summary>
		/// Exchange entries ("EX") of user or remote-user type return the Exchange user's primary
		/// SMTP address, or the entry name when no Exchange user can be obtained. Other Exchange
		/// entries read the SMTP property through the PropertyAccessor. Non-Exchange entries, and
		/// any failure, return ae.Address. A null entry gives "".
		/// </summary>
		private string GetSenderSMTPAddress(Outlook.AddressEntry ae){
			string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
			if (ae == null) {
				log.Warn("GetSenderSMTPAddress - input address entry is null");
				return "";
			}
		    if (ae.Type == "EX") //exchange user
		    {

		        try
		        {
		        	//user may be remote also even if sync is onsite, outlook doesn't care if we are connected
		        	if (ae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry ||
		        	    ae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry){
			            Outlook.ExchangeUser exuser = ae.GetExchangeUser();
			            if (exuser !=null){
				            string exchangeUserAddress = exuser.PrimarySmtpAddress;
				            releaseComObject(exuser);
				            return exchangeUserAddress.nz();
			            } else {
							log.Warn("could not resolve exchange user " + ae.Name.nz());
							return ae.Name.nz();
						}
		        	} else {
						Outlook.PropertyAccessor pa = ae.PropertyAccessor;
						string us = pa.GetProperty(PR_SMTP_ADDRESS) as string;
						releaseComObject(pa);
						return us.nz();
		        	}
		        }
		        catch (Exception e)
		        {
		        	log.Error("error getting exchange smtp address property",e);
		        	return ae.Address;
		        }
		
		    }
		    else
		        return ae.Address;
		}

		
	}
}
