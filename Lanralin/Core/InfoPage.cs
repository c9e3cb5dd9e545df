/*
 * Serializable page of text lines with an id; ToString joins the lines with Environment.NewLine,
 * or falls back to the type name when Lines is null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace="")]
    public class InfoPage
    {
        private List<string> m_Lines;

        public InfoPage(string id, string[] infoPageRows)
        {
            // The constructor copies the row array into a new list, while the Lines setter keeps
            // the caller's list itself.
            this.m_Lines = new List<string>(infoPageRows);
            this.Id = id;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public List<string> Lines
        {
            get { return m_Lines; }
            set { m_Lines = value; }
        }

        public override string ToString()
        {
            if (m_Lines == null)
                return base.ToString();
            return string.Join(Environment.NewLine, m_Lines);
        }
    }



}
