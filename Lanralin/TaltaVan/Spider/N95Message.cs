/*
 * Carries a short timed record with two one-character fields, a date and a time of day, and turns
 * it into a fixed 24-byte ASCII record through Serialize. The text constructor parses the date and
 * time strictly, and the other constructors take values as given. The parameterless constructor
 * sets nothing, so all four properties must be assigned before Serialize runs.
 */
using System;
using System.Text;
using TaltaVan.Types;

namespace TaltaVan.Spider
{
    public class N95Message : SpiderMessageBase
    {
        //f1 is right justified
        public string f1
        {
            get { return (string)Get("f1"); }
            set { Set("f1", value, typeof(string)); }
        }

        public DateTime Date
        {
            get { return (DateTime)Get("Date"); }
            set { Set("Date", value, typeof(DateTime)); }
        }
        public string f2
        {
            get { return (string)Get("f2"); }
            set { Set("f2", value, typeof(string)); }
        }
        public DateTime Time
        {
            get { return (DateTime)Get("Time"); }
            set { Set("Time", value, typeof(DateTime)); }
        }

        public N95Message()
        {
        }

        /// <summary>
        /// Builds the message from text fields. ParseExact with the invariant culture reads '/' and
        /// ':' as they are, and a bad or differently shaped field throws FormatException.
        /// </summary>
        internal N95Message(string f1,
                            string Date,
                            string f2,
                            string Time
                             )
        {
            this.f1 = f1;
            this.Date = DateTime.ParseExact(Date, "dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
            this.f2 = f2;
            // The format has no date part, so ParseExact fills in the current day and Time also
            // carries that date; Serialize writes only its clock part.
            this.Time = DateTime.ParseExact(Time, "HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }


        public N95Message(string f1, DateTime Date, string f2, DateTime Time)
        {
            this.f1 = f1;
            this.Date = Date;
            this.f2 = f2;
            this.Time = Time;
        }

        /// <summary>
        /// Layout: bytes 0-1 hold "95", 2 holds f1, 3-10 the date as dd/MM/yy, 11 holds f2, and
        /// 12-23 the time as HH:mm:ss.fff. For example, 14:05:09.007 is written as 12 characters,
        /// which this format always produces.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] serializedMessage = new byte[24];
            System.Text.Encoding.ASCII.GetBytes("95", 0, 2, serializedMessage, 0);
            if (f1.Length > 1)
            {
                throw new Exception("f1 too long: f1.Length ");
            }
            // PadLeft(1) writes an empty f1 as one space; the check above has already rejected
            // longer values.
            System.Text.Encoding.ASCII.GetBytes(f1.PadLeft(1), 0, 1, serializedMessage, 2);
            System.Text.Encoding.ASCII.GetBytes(Date.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture), 0, 8, serializedMessage, 3);
            if (f2.Length > 1)
            {
                throw new Exception("f2 too long: f2.Length ");
            }
            System.Text.Encoding.ASCII.GetBytes(f2.PadLeft(1), 0, 1, serializedMessage, 11);
            System.Text.Encoding.ASCII.GetBytes(Time.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture), 0, 12, serializedMessage, 12);
            return serializedMessage;
        }
    }
}
