using System;
using System.Collections.Generic;

namespace BelraTix.Model
{
    /// <summary>
    /// One meeting attendee as exchanged in delimited text form; relationship, atype and status are
    /// stored as the raw integers found in the text.
    /// </summary>
    class Attendee
    {
        public string name;
        public string email;
        public int relationship;
        public int atype;
        public int status;

        public bool deleted;
        public bool dirty;

        public Attendee()
        {
            deleted = false;
            dirty = false;
        }

        public static List<Attendee> parseString(string s)
        {
            List<Attendee> rs = new List<Attendee>();
            if (s == null || s.Length == 0) return rs;
            string[] sa = s.Split(new string[] { "|~~" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s1 in sa)
            {
                // Each record must have exactly five "|~"-separated fields, in the order name,
                // email, relationship, atype, status. Records with any other count are skipped,
                // and so is any whose numeric fields fail to parse. An empty or null input gives
                // an empty list.
                string[] sb = s1.Split(new string[] { "|~" }, StringSplitOptions.None);
                if (sb.Length == 5)
                {
                    try
                    {
                        Attendee at = new Attendee();
                        at.name = sb[0];
                        at.email = sb[1];
                        at.relationship = int.Parse(sb[2]);
                        at.atype = int.Parse(sb[3]);
                        at.status = int.Parse(sb[4]);
                        rs.Add(at);
                    }
                    catch (Exception) { }               
                }
            }
            return rs;
        }
    }
    

   
}
