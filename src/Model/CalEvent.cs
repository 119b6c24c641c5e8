/*
 * Wraps an SCalEvent together with its sync bookkeeping: database id, iid, entryid, last
 * modification time and action. equalsTc decides whether two events match after normalising text
 * and parsing dates through DateUtils.StringToDate. Static table and switch methods translate
 * visibility, busy status, meeting type and response codes between the ol* numbering listed in the
 * comments and a second integer scheme; they take no instance state.
 */
using System;
using BelraTix.Net;

namespace BelraTix.Model
{
    class CalEvent
    {

        /// <summary>
        /// This is the wrapped event data; equalsTc dereferences it on both events, so it must be
        /// set before comparing.
        /// </summary>
        public SCalEvent scalevent;

        public long lastModificationTime;

        //Id in the DB
        public long id;

        //The id in the SD card
        public long iid;


        public String entryid;

        public int action;

        public string parentEvent;

        #region Constructors
        public CalEvent() { }

        public CalEvent(SCalEvent scalevent)
        {
            this.scalevent = scalevent;
        }

        public CalEvent(string entryid, long lastmt, SCalEvent scalevent)
        {
            this.entryid = entryid;
            this.lastModificationTime = lastmt;
            this.scalevent = scalevent;
        }
        #endregion

        /// <summary>
        /// Maps null to "" and trims, so null, "" and whitespace-only values compare as equal.
        /// </summary>
        private string nz(string s)
        {
            if (s == null) return "";
            return s.Trim();
        }

        /// <summary>
        /// Returns false at the first field that differs; both events and their scalevent must be
        /// non-null. The title is compared trimmed. The description also has "\r" removed, so
        /// "a\r\nb" equals "a\nb".
        /// </summary>
        internal bool equalsTc(CalEvent cev)
        {
            if (!nz(scalevent.title).Equals(nz(cev.scalevent.title))) return false;
            if (!nz(scalevent.description).Replace("\r","").Trim().Equals(nz(cev.scalevent.description).Replace("\r","").Trim())) return false;

            // Start times are compared as the DateTime values that DateUtils.StringToDate returns,
            // not as raw strings.
            if (!DateUtils.StringToDate(scalevent.dtstart).Equals(DateUtils.StringToDate(cev.scalevent.dtstart))) { return false; }
            if (scalevent.allday != cev.scalevent.allday) return false;
            // Only this event's recurrencetype decides the branch. A negative value compares end
            // times, and any other value compares duration only.
            if (scalevent.recurrencetype < 0)
            {
                if (!DateUtils.StringToDate(scalevent.dtend).Equals(DateUtils.StringToDate(cev.scalevent.dtend))) return false;
            }
            else
            {
                if (scalevent.duration != cev.scalevent.duration) return false;
            }

            // The reminder moment is the start minus remindermin, or the start itself when
            // remindermin is 0 or less. For example, a 10:00 start with 15 gives 09:45. If it is
            // already 09:50, hasalarm and remindermin differences are ignored, and they are also
            // ignored for every recurring event.
            DateTime nextreminder = DateUtils.StringToDate(scalevent.dtstart);
            if (scalevent.remindermin > 0)
            {
                nextreminder = nextreminder.AddMinutes(-scalevent.remindermin);
            }
            if (nextreminder > DateTime.Now && scalevent.recurrencetype < 0) //ignore reminders in past
            {
                if (scalevent.hasalarm != cev.scalevent.hasalarm) return false;
                if (scalevent.remindermin != cev.scalevent.remindermin) return false;
            }

            // If either side has a negative recurrencetype, this check is skipped.
            if (scalevent.recurrencetype >= 0 && cev.scalevent.recurrencetype >= 0)
            {
                if (scalevent.recurrencetype != cev.scalevent.recurrencetype) return false;
            }

            if (scalevent.recurrencetype >= 0)
            {
                // The interval is compared only for recurrencetype above 1 or when either interval
                // exceeds 1. Type 0 or 1 with intervals 0 and 1 therefore still matches.
                if (scalevent.recurrencetype > 1 || scalevent.interval > 1 || cev.scalevent.interval > 1)
                {
                    if (scalevent.interval != cev.scalevent.interval) return false;
                }
            }

            return true;
        }
 
        /// <summary>
        /// Indexes a four-entry table by the ol* sensitivity code, so 1 gives 2, 2 gives 2 and 3
        /// gives 1. Values outside 0..3 fall back to entry 0.
        /// </summary>
        public static int outlToAndrVisibility(int sensitivity)
        {
//                    0 = olNormal
//                    3 = olConfidential
//                    2 = olPrivate
//                    1 = olPersonal
        
            int[] andrVisibility= new int[] {0, 2, 2, 1};
            if (sensitivity<0 || sensitivity>3)
            {
                return andrVisibility[0];
            }
            return andrVisibility[sensitivity];
        }

        /// <summary>
        /// Table lookup in the other direction: 1 gives 3, 2 gives 2, and 3 gives 0; out-of-range
        /// input returns 0. Sensitivity 1 maps to 2 and back to 2, not 1.
        /// </summary>
        public static int andrToOutlVisibility(int visibility)
        {
//                    0 = olNormal
//                    3 = olConfidential
//                    2 = olPrivate
//                    1 = olPersonal
        
            int[] outlSensitivity = new int[] { 0, 3, 2, 0 };
            if (visibility < 0 || visibility > 3)
            {
                return outlSensitivity[0];
            }
            return outlSensitivity[visibility];
        }
 

        /// <summary>
        /// Codes 0 and 1 give 1, 3 gives 0, and 5 and 7 give 2. Code 2 has no case and, like any
        /// other value, takes the default of 1.
        /// </summary>
        public static int outlToAndrStatus(int status)
        { 
//                  0 =  olFree
//                 	1 =  olTentative
//                	2 =  olBusy
//                	3 =  olOutOfOffice
//                	5 =  olWorkingElsewhere
//            "0 free, 1 Tentative, 2 Busy, 3 out of office"

            switch (status)
            {
                case 0: return 1;
                case 1: return 1;
                case 3: return 0;
                case 5: return 2;
                case 7: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Without attendees, only status 2 becomes 5 and everything else becomes 0. With
        /// attendees, status 0 gives 1 for the organizer and 3 otherwise.
        /// </summary>
        public static int andrToOutlStatus(int status, bool hasattendees, bool iamorganizer)
        {
//                  olFree = 0
//                  olTentative = 1
//                  olBusy = 2
//                  olOutOfOffice = 3
//                  olWorkingElsewhere = 5
//            "0 free, 1 Tentative, 2 Busy, 3 out of office"

            if (!hasattendees)
            {
                if (status == 2) return 5;
                else return 0; //Free
            }

            switch (status)
            {
                case 0: if (iamorganizer) return 1; else return 3;
                case 1: return 1;
                case 2: return 5;
                default: return 1;
            }
        }

        /// <summary>
        /// Only 2 maps to 2; every other value, negatives included, gives 1.
        /// </summary>
        public static int outlToAndrMeetingType(int mtype)
        {
            switch (mtype)
            {
//                    olMeeting = 0
//                    olMeetingRequest = 1
//                    olMeetingResponse = 2 
//                    olMeetingCanceled = 3
                case 0: return 1;
                case 1: return 1;
                case 2: return 2;
                case 3: return 1;
                default: return 1;
            }
        }

        /// <summary>
        /// Like outlToAndrMeetingType, only 2 survives unchanged and every other value gives 1.
        /// </summary>
        public static int andrToOutlMeetingType(int mtype)
        {
            switch (mtype)
            {
//                    olMeeting = 0
//                    olMeetingRequest = 1
//                    olMeetingResponse = 2 
//                    olMeetingCanceled = 3
                case 0: return 1;
                case 1: return 1;
                case 2: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Swaps the pairs 1↔3 and 2↔4, and 0, 5 and unknown values give 0. Feeding the result to
        /// andrToOutlResponseStatus restores 0..4, while 5 comes back as 0.
        /// </summary>
        public static int outlToAndrResponseStatus(int status)
        {
            switch (status)
            {
//                olResponseNone = 0
//                olResponseOrganized = 1
//                olResponseTentative = 2
//                olResponseAccepted = 3
//                olResponseDeclined = 4
//                olResponseNotResponded = 5
                case 0: return 0; //none
                case 1: return 3; //creator for now (organized?)
                case 2: return 4; //tentative
                case 3: return 1; //accepted
                case 4: return 2; //declined
                case 5: return 0; //notresponded
                default: return 0;
            }
        }

        /// <summary>
        /// This is the inverse of outlToAndrResponseStatus over 0..4, and anything else gives 0.
        /// </summary>
        public static int andrToOutlResponseStatus(int status)
        {
            switch (status)
            {
//                olResponseNone = 0
//                olResponseOrganized = 1
//                olResponseTentative = 2
//                olResponseAccepted = 3
//                olResponseDeclined = 4
//                olResponseNotResponded = 5
                case 0: return 0;
                case 1: return 3;
                case 2: return 4;
                case 3: return 1;
                case 4: return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Only 2, 3 and 4 pass through unchanged; every other input returns -1.
        /// </summary>
        public static int StatusToResponse(int status)
        {
            switch (status)
            {
                case 0: return -1; //none
                case 1: return -1; //accepted
                case 2: return 2;  //declined
                case 3: return 3;  //tentative
                case 4: return 4;  //notresponded
                case 5: return -1; //none
                default: return -1;
            }
        }
    }
}
