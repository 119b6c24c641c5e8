using System;
using System.Linq;

namespace BelraTix.Model
{
    /// <summary>
    /// A task record wrapping the wire-level STask, compared field by field against the peer's copy
    /// to decide whether it needs syncing.
    /// </summary>
    class Task
    {
        public BelraTix.Net.STask taskdata;
        public long lastModificationTime;//if taskdate is null, lastModTiome has no meaning
        public long id;//Id of the entry
        public long iid;//unique non-repeatable id (for association of entries in the other thunderbird)
        public String entryid;
        public int action;
        public bool deadocur;//set to 'true' if record is already handled and ignored from this moment on

        public bool changed;

        public Task(BelraTix.Net.STask t)
        {
            taskdata = t;
        }

        /// <summary>
        /// Maps null to empty so body and subject compare equal whether the field is missing or
        /// blank.
        /// </summary>
        private string nz(string s)
        {
            return s == null ? "" : s;
        }

        public Task(String entryid, long lastmt, BelraTix.Net.STask t)
        {
            this.entryid = entryid;
            this.lastModificationTime = lastmt;
            this.taskdata = t;
        }

        public void debugPrint()
        {
        }

        /**
     * return true if entry is head of entire recurring span.
     */
        public bool isHead()
        {
            // Order 0 of a recurring series with a parent id; only such heads carry the recurrence
            // rule compared in equalsTc.
            return (taskdata.order == 0 && taskdata.isrecurring == 1 && taskdata.parid > 0);
        }


        /// <summary>
        /// Compares content only, never ids or modification times. Line breaks are normalised by
        /// dropping '\r', so "a\r\nb" equals "a\nb"; surrounding whitespace is ignored.
        /// </summary>
        public bool equalsTc(Task tfn)
        {
            if (!nz(taskdata.body).Replace("\r", "").Trim().Equals(nz(tfn.taskdata.body).Replace("\r", "").Trim()))
            {
                return false;
            }

            if (!nz(taskdata.subject).Replace("\r", "").Trim().Equals(nz(tfn.taskdata.subject).Replace("\r", "").Trim()))
            {
                return false;
            }

            if (!Model.Category.listIsEqual(taskdata.categories, tfn.taskdata.categories)) return false;

            // Dates are compared as parsed values, not as strings, so two spellings of the same
            // date still match.
            DateTime ddu = DateUtils.StringToDate(taskdata.duedate);
            if (!ddu.Equals(DateUtils.StringToDate(tfn.taskdata.duedate))) return false;

            DateTime ddud = DateUtils.StringToDate(taskdata.startdate);
            if (!ddud.Equals(DateUtils.StringToDate(tfn.taskdata.startdate))) return false;

            if (taskdata.status != tfn.taskdata.status) return false;

            // When either side has status 2, the recurrence fields are skipped; status itself was
            // already required to match above.
            if ((taskdata.status != 2) && (tfn.taskdata.status != 2))
            {

                // Recurrence is checked only when both sides are heads; other occurrences match on
                // the common fields alone.
                if (isHead() && tfn.isHead())
                {
                    if (taskdata.isrecurring != tfn.taskdata.isrecurring) return false;
                    if (taskdata.isrecurring == 1)
                    {
                        if (taskdata.rrecurrencetype != tfn.taskdata.rrecurrencetype) return false;
                        if (taskdata.rregenerate != tfn.taskdata.rregenerate) return false;
                        if (taskdata.rinterval != tfn.taskdata.rinterval) return false;
                        if (!DateUtils.StringToDate(taskdata.rstartdate).Equals(DateUtils.StringToDate(tfn.taskdata.rstartdate))) return false;
                    }
                }
            }

            return true;
        }

        static readonly log4net.ILog log = log4net.LogManager.GetLogger("Task");
    }
}
