/*
 * Message groups: each MsgGroupItem pairs text with a link and a time and compares by all three. A
 * MsgGroup holds an id and a list of items, which ToInfoPage flattens to plain lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class MsgGroupItem
    {
        public MsgGroupItem(string msg, string link, DateTime time)
        {
            Msg = msg;
            Link = link;
            Time = time;
        }

        /// <summary>
        /// A message given alone gets an empty link and DateTime.MinValue as its time.
        /// </summary>
        public MsgGroupItem(string msg)
            : this(msg, "", DateTime.MinValue) { }

        public MsgGroupItem()
            : this("") { }

        [DataMember]
        public string Msg { get; set; }

        [DataMember]
        public string Link { get; set; }

        [DataMember]
        public DateTime Time { get; set; }

        public bool IsEmptyMsg { get { return string.IsNullOrEmpty(Msg); } }


        /// <summary>
        /// XOR of the parts' hashes. A MinValue time is left out, which keeps equal items equal in
        /// hash because Equals requires matching times. Equal Msg and Link strings cancel, so Msg
        /// "x" and Link "x" with a MinValue time hash to 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hc = 0;
            if (Msg != null)
                hc ^= Msg.GetHashCode();
            if (Link != null)
                hc ^= Link.GetHashCode();
            if (Time != DateTime.MinValue)
                hc ^= Time.GetHashCode();
            return hc;
        }

        public override bool Equals(object obj)
        {
            var msgObj = obj as MsgGroupItem;
            if (msgObj == null)
                return false;
            return this.Msg == msgObj.Msg && this.Link == msgObj.Link && this.Time == msgObj.Time;
        }
    }

    [DataContract(Namespace = "")]
    public class MsgGroup
    {
        public MsgGroup()
        {
            Msgs = new List<MsgGroupItem>();
        }

        public MsgGroup(string id, MsgGroupItem[] infoPageRows)
        {
            // The array is copied into a new list, so later changes to the array do not reach
            // Msgs.
            this.Msgs = new List<MsgGroupItem>(infoPageRows);
            this.Id = id;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public virtual List<MsgGroupItem> Msgs { get; set; }

        public override string ToString()
        {
            if (Msgs == null)
                return base.ToString();
            return string.Join(Environment.NewLine, Msgs);
        }

        /// <summary>
        /// Only Msg is carried over, in list order; Link and Time are dropped, and Id passes
        /// through unchanged.
        /// </summary>
        public InfoPage ToInfoPage()
        {
            var msgs = new List<string>();
            for (var i = 0; i < Msgs.Count; i++)
            {
                msgs.Add(Msgs[i].Msg);
            }

            return new InfoPage(Id, msgs.ToArray());
        }
    }

}
