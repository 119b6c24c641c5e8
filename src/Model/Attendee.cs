/*
 * Turns a delimited text into a list of Attendee objects. Records are separated by "|~~" and
 * fields by "|~". Each record needs exactly five fields, and the last three must parse as
 * integers. A record that is malformed or fails to parse is left out, so the result can be shorter
 * than the record count, and it is empty for null or empty input.
 */
using System;
using System.Collections.Generic;

namespace BelraTix.Model
{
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
            List<Attendee> attendees = new List<Attendee>();
            if (s == null || s.Length == 0) return attendees;
            // The record split runs first on the longer "|~~" marker because the field marker "|~"
            // is a prefix of it. RemoveEmptyEntries drops the empty pieces that adjacent or
            // trailing markers produce.
            string[] records = s.Split(new string[] { "|~~" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                string[] fields = record.Split(new string[] { "|~" }, StringSplitOptions.None);
                // A record with any other field count is skipped silently. If int.Parse throws on
                // field 2, 3 or 4, the catch drops the whole record, so "Ann|~a@x|~1|~2|~x" adds
                // nothing.
                if (fields.Length == 5)
                {
                    try
                    {
                        Attendee attendee = new Attendee();
                        attendee.name = fields[0];
                        attendee.email = fields[1];
                        attendee.relationship = int.Parse(fields[2]);
                        attendee.atype = int.Parse(fields[3]);
                        attendee.status = int.Parse(fields[4]);
                        attendees.Add(attendee);
                    }
                    catch (Exception) { }               
                }
            }
            return attendees;
        }
    }
    

   
}
