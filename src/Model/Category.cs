/*
 * Holds a category name and colour id with the same sync bookkeeping fields and ACTION_* codes
 * used by Contact. equalsTc matches two categories by name alone, ignoring case under the current
 * culture. listIsEqual compares two delimited category lists with either ',' or ';' as separator,
 * ignoring order, surrounding spaces and empty entries; Contact.equalsTc uses it for contact
 * categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraTix.Model
{
    class Category
    {
        public const int ACTION_NOTHING = 0;
        public const int ACTION_MODIFIED = 1;
        public const int ACTION_DELETED = 2;

        public string text;   
        public int colorid;

        public long lastModificationTime;

        //Id in the DB
        public long id;

        //The id in the SD card
        public long iid;

        public String entryid;

        public int action;


        public Category(string text, int colorid)
        {
            this.text = text;
            this.colorid = colorid;
        }

        public Category(string entryid, long lastModificationTime, string text, int colorid)
        {
            this.text = text;
            this.colorid = colorid;
            this.entryid = entryid;
            this.lastModificationTime = lastModificationTime;
        }

        /// <summary>
        /// colorid is ignored. A null text never matches, and c itself must be non-null.
        /// </summary>
        public bool equalsTc(Category c)
        {
            if (text != null && text.Equals(c.text, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Trims each item and drops those left empty, so "a; ;b" yields ["a","b"].
        /// </summary>
        static string[] removeEmptyItems(string[] items)
        {
            List<string> nonEmpty = new List<string>();
            foreach (string s in items)
            {
                string trimmed = s.Trim();
                if (trimmed.Length > 0)
                {
                    nonEmpty.Add(trimmed);
                }
            }
            return nonEmpty.ToArray();
        }

        public static bool listIsEqual(string category1, string category2)
        {
            if (category1 == null) category1 = "";
            if (category2 == null) category2 = "";

            // Outlook uses ',' and Android uses ';' as separator
            category1 = category1.Replace(',', ';');
            category2 = category2.Replace(',', ';');

            string[] l1 = removeEmptyItems(category1.Split(';'));
            string[] l2 = removeEmptyItems(category2.Split(';'));
            // The count check plus the two containment passes make "a, b" equal to "b;a". Item
            // comparison is case-sensitive, and because only counts and membership are checked,
            // "a;a;b" also equals "a;b;b".
            if (l1.Length != l2.Length)
            {
                return false;
            }

            foreach (string s1 in l1)
            {
                if (!l2.Contains(s1))
                {
                    return false;
                }
            }

            foreach (string s2 in l2)
            {
                if (!l1.Contains(s2))
                {
                    return false;
                }
            }
            return true;
        }

    }
}
