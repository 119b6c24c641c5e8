using System;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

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

        public Task(BelraTix.Net.STask stask)
        {
            taskdata = stask;
        }

        /// <summary>
        /// Maps null to empty so body and subject compare equal whether the field is missing or
        /// blank.
        /// </summary>
        private string nz(string s)
        {
            return s == null ? "" : s;
        }

        public Task(String entryid, long lastmt, BelraTix.Net.STask stask)
        {
            this.entryid = entryid;
            this.lastModificationTime = lastmt;
            this.taskdata = stask;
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
        public bool equalsTc(Task other)
        {
            if (!nz(taskdata.body).Replace("\r", "").Trim().Equals(nz(other.taskdata.body).Replace("\r", "").Trim()))
            {
                return false;
            }

            if (!nz(taskdata.subject).Replace("\r", "").Trim().Equals(nz(other.taskdata.subject).Replace("\r", "").Trim()))
            {
                return false;
            }

            if (!Model.Category.listIsEqual(taskdata.categories, other.taskdata.categories)) return false;

            // Dates are compared as parsed values, not as strings, so two spellings of the same
            // date still match.
            if (!DateUtils.StringToDate(taskdata.duedate).Equals(DateUtils.StringToDate(other.taskdata.duedate))) return false;

            if (!DateUtils.StringToDate(taskdata.startdate).Equals(DateUtils.StringToDate(other.taskdata.startdate))) return false;

            if (taskdata.status != other.taskdata.status) return false;

            // When either side is complete, the recurrence fields are skipped; status itself was
            // already required to match above.
            if ((taskdata.status != (int)Outlook.OlTaskStatus.olTaskComplete) && (other.taskdata.status != (int)Outlook.OlTaskStatus.olTaskComplete))
            {

                // Recurrence is checked only when both sides are heads; other occurrences match on
                // the common fields alone.
                if (isHead() && other.isHead())
                {
                    if (taskdata.isrecurring != other.taskdata.isrecurring) return false;
                    if (taskdata.isrecurring == 1)
                    {
                        if (taskdata.rrecurrencetype != other.taskdata.rrecurrencetype) return false;
                        if (taskdata.rregenerate != other.taskdata.rregenerate) return false;
                        if (taskdata.rinterval != other.taskdata.rinterval) return false;
                        if (!DateUtils.StringToDate(taskdata.rstartdate).Equals(DateUtils.StringToDate(other.taskdata.rstartdate))) return false;
                    }
                }
            }

            return true;
        }

        static readonly log4net.ILog log = log4net.LogManager.GetLogger("Task");
    }
}
