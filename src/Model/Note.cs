using System;
using BelraTix.Utils;

namespace BelraTix.Model
{
    class Note
    {
        public const int ACTION_NONE = 0;
        public const int ACTION_UPDATE = 1;
        public const int ACTION_DELETE = 2;

        public string text;
        public string categories;

        public long lastModificationTime;

        //Id in the DB
        public long id;

        //The id in the SD card
        public long iid;

        public String entryid;

        public int action;

        public Note(string text, string categories)
        {
            this.text = text;
            this.categories = categories;
        }

        public Note(string entryid, long lastmt, string text, string categories)
        {
            this.entryid = entryid;
            this.lastModificationTime = lastmt;
            this.text = text;
            this.categories = categories;
        }

        /// <summary>
        /// The first line of the first 40 characters, as for the wire note.
        /// </summary>
        public string getTitle()
        {
            string res = (text == null ? "" : text).Trim();
            res = res.Substring(0, Math.Min(40, res.Length));
            return res.Split('\n')[0].Trim();
        }

        /// <summary>
        /// Same content: equal text apart from CR/LF and case, and the same category set.
        /// </summary>
        public bool equalsTc(Note n)
        {
            return Ut.strEquivalent(text, n.text) && Category.listIsEqual(categories, n.categories);
        }
    }
}
