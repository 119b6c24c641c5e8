/*
 * Wraps an SContact with sync bookkeeping: database id, iid, entryid, last modification time,
 * action and linked event data. equalsTc decides whether two contacts hold the same details by
 * comparing a fixed set of SContact fields and returning false at the first mismatch. Plain text
 * goes through nz, which turns null into "" and trims. Phone and fax numbers go through nzr, which
 * also strips spaces and hyphens. Categories use Category.listIsEqual, the body ignores "\r", and
 * the yomi fields use Ut.nzt.
 */
using System;
using System.Collections.Generic;
using BelraTix.Net;
using BelraTix.Utils;

namespace BelraTix.Model
{
    class Contact
    {
        public const int ACTION_NOTHING = 0;
        public const int ACTION_MODIFIED = 1;
        public const int ACTION_DELETED = 2;

        public SContact scontact;

        public long lastModificationTime;

        //Id in the DB
        public long id;

        //The id in the SD card
        public long iid;


        public String entryid;

        public int action;

        public string eventids;

        /// <summary>
        /// Stays null until assigned; nothing here fills it.
        /// </summary>
        public List<CalEvent> specialevents = null;

        /// <summary>
        /// displayname is not part of equalsTc, so contacts differing only here still compare
        /// equal.
        /// </summary>
        public string displayname;

        #region Constructors
        public Contact() { }

        public Contact(SContact contact)
        {
            this.scontact = contact;
        }

        public Contact(string entryid, long lastmt, SContact contact)
        {
            this.entryid = entryid;
            this.lastModificationTime = lastmt;
            this.scontact = contact;
        }
        #endregion


        private string nz(string s)
        {
            if (s == null) return "";
            return s.Trim();
        }

        /// <summary>
        /// Strips only spaces and hyphens after nz, so " +1 555-0100 " becomes "+15550100".
        /// Parentheses and dots are kept, so "(555)0100" and "5550100" still differ.
        /// </summary>
        private string nzr(string s)
        {
            // Just remove " " and "-"
            return nz(s).Replace(" ", "").Replace("-", "");
        }

        #region Compares
        /// <summary>
        /// Both contacts and their scontact must be non-null. Fields that are not listed, along
        /// with ids, entryid, action and eventids, do not affect the result.
        /// </summary>
        internal bool equalsTc(Contact c)
        {
            if (!nz(scontact.anniversary).Equals(nz(c.scontact.anniversary))) return false;
            // Categories compare as sets, so "Work,Home" equals "Home; Work".
            if (!Category.listIsEqual(scontact.categories, c.scontact.categories)) return false;
            if (!nz(scontact.bcity).Equals(nz(c.scontact.bcity))) return false;
            if (!nz(scontact.bcountry).Equals(nz(c.scontact.bcountry))) return false;
            if (!nz(scontact.birthday).Equals(nz(c.scontact.birthday))) return false;
            // The body is trimmed and then has every "\r" removed, so Windows and Unix line
            // endings compare equal.
            if (!nz(scontact.body).Replace("\r", "").Equals(nz(c.scontact.body).Replace("\r", ""))) return false;
            if (!nz(scontact.bstate).Equals(nz(c.scontact.bstate))) return false;
            if (!nz(scontact.bstreet).Equals(nz(c.scontact.bstreet))) return false;
            // Every phone, fax and pager style field below uses nzr, so "555 0100" equals
            // "555-0100".
            if (!nzr(scontact.businessphone).Equals(nzr(c.scontact.businessphone))) return false;
            if (!nz(scontact.bzip).Equals(nz(c.scontact.bzip))) return false;
            if (!nzr(scontact.carphone).Equals(nzr(c.scontact.carphone))) return false;
            if (!nz(scontact.companyname).Equals(nz(c.scontact.companyname))) return false;
            if (!nz(scontact.email1).Equals(nz(c.scontact.email1))) return false;
            if (!nz(scontact.email2).Equals(nz(c.scontact.email2))) return false;
            if (!nz(scontact.email3).Equals(nz(c.scontact.email3))) return false;
            if (!nz(scontact.firstname).Equals(nz(c.scontact.firstname))) return false;
            if (!nz(scontact.hcity).Equals(nz(c.scontact.hcity))) return false;
            if (!nz(scontact.hcountry).Equals(nz(c.scontact.hcountry))) return false;
            if (!nzr(scontact.homephone).Equals(nzr(c.scontact.homephone))) return false;
            if (!nz(scontact.hstate).Equals(nz(c.scontact.hstate))) return false;
            if (!nz(scontact.hstreet).Equals(nz(c.scontact.hstreet))) return false;
            if (!nz(scontact.hzip).Equals(nz(c.scontact.hzip))) return false;
            if (!nz(scontact.jobtitle).Equals(nz(c.scontact.jobtitle))) return false;
            if (!nz(scontact.lastname).Equals(nz(c.scontact.lastname))) return false;
            if (!nz(scontact.middlename).Equals(nz(c.scontact.middlename))) return false;
            if (!nzr(scontact.mobilephone).Equals(nzr(c.scontact.mobilephone))) return false;
            if (!nz(scontact.suffix).Equals(nz(c.scontact.suffix))) return false;
            if (!nzr(scontact.faxwork).Equals(nzr(c.scontact.faxwork))) return false;
            if (!nz(scontact.title).Equals(nz(c.scontact.title))) return false;
            if (!nz(scontact.ocity).Equals(nz(c.scontact.ocity))) return false;
            if (!nz(scontact.ostate).Equals(nz(c.scontact.ostate))) return false;
            if (!nz(scontact.ocountry).Equals(nz(c.scontact.ocountry))) return false;
            if (!nz(scontact.ozip).Equals(nz(c.scontact.ozip))) return false;
            if (!nz(scontact.ostreet).Equals(nz(c.scontact.ostreet))) return false;
            if (!nzr(scontact.faxhome).Equals(nzr(c.scontact.faxhome))) return false;
            if (!nzr(scontact.pager).Equals(nzr(c.scontact.pager))) return false;
            if (!nzr(scontact.otherphone).Equals(nzr(c.scontact.otherphone))) return false;
            if (!nzr(scontact.callbackphone).Equals(nzr(c.scontact.callbackphone))) return false;
            if (!nzr(scontact.companymainphone).Equals(nzr(c.scontact.companymainphone))) return false;
            if (!nzr(scontact.isdnnumber).Equals(nzr(c.scontact.isdnnumber))) return false;
            if (!nzr(scontact.otherfax).Equals(nzr(c.scontact.otherfax))) return false;
            if (!nzr(scontact.radionumber).Equals(nzr(c.scontact.radionumber))) return false;
            if (!nzr(scontact.telexnumber).Equals(nzr(c.scontact.telexnumber))) return false;
            if (!nzr(scontact.ttyttd).Equals(nzr(c.scontact.ttyttd))) return false;
            if (!nzr(scontact.assistantphone).Equals(nzr(c.scontact.assistantphone))) return false;
            if (!nz(scontact.department).Equals(nz(c.scontact.department))) return false;
            if (!nz(scontact.officelocation).Equals(nz(c.scontact.officelocation))) return false;
            if (!nz(scontact.webpage).Equals(nz(c.scontact.webpage))) return false;
            if (!nz(scontact.partner).Equals(nz(c.scontact.partner))) return false;
            // The yomi fields use Ut.nzt instead of nz, so their normalisation follows that
            // helper.
            if (!Ut.nzt(scontact.yomiFirstName).Equals(Ut.nzt(c.scontact.yomiFirstName))) return false;
            if (!Ut.nzt(scontact.yomiLastName).Equals(Ut.nzt(c.scontact.yomiLastName))) return false;
            if (!Ut.nzt(scontact.yomiCompany).Equals(Ut.nzt(c.scontact.yomiCompany))) return false;
            
            // Reached only when every compared field matched after its normalisation.
            return true;
        }


        #endregion

    }
}
