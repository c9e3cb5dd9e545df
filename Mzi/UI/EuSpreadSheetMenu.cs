/*
 * Describes menu entries as a tree of data: each entry holds plain string properties plus a list
 * of child entries. Two subclasses add either a Call string or source code text. Clone is virtual,
 * so cloning through LanralinMenuInfoList keeps each entry's runtime type, while the child lists
 * stay shared. LanralinAttribsList is a list of string-to-object dictionaries with no members of
 * its own.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using Solvelin.Ace.Util;



using Lanralin;

namespace Solvelin.Ace.UI
{
    public class LanralinMenuInfo: ICloneable
    {
        /// <summary>
        /// Text and Image start as null, while the other strings below start empty.
        /// </summary>
        string m_Text;
        string m_Image;

        string m_Name = "";
        string m_Enabled = "";
        string m_Available= "";
        string m_Checked = "";
        /// <summary>
        /// Left null on purpose so that Command can tell "never set" from an explicit value.
        /// </summary>
        string m_Command;
        string m_Copy = "";
        /// <summary>
        /// Each instance gets its own empty list, so Items is non-null unless the setter assigns
        /// null.
        /// </summary>
        LanralinMenuInfoList m_Items = new LanralinMenuInfoList();

        public LanralinMenuInfo()
        {
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }



        public string Text
        {
            get { return m_Text; }
            set {
                m_Text = value;
            }
        }
        public string Image
        {
            get { return m_Image; }
            set { m_Image = value; }
        }


        public string Enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }
        public string Available
        {
            get { return m_Available; }
            set { m_Available = value; }
        }
        public string Checked
        {
            get { return m_Checked; }
            set { m_Checked = value; }
        }
        /// <summary>
        /// If no command is set, the menu name is used.
        /// </summary>
        public string Command
        {
            get {
                // Only null falls back to Name, and an empty string is returned as is. For
                // example, with Name "Save" and no Command the result is "Save", but after Command
                // = "" it is "".
                if (m_Command == null)
                    return this.Name;
                else
                    return m_Command;
            }
            set { m_Command = value; }
        }
        public string Copy
        {
            get { return m_Copy; }
            set { m_Copy = value; }
        }

        public LanralinMenuInfoList Items
        {
            get { return m_Items; }
            set { m_Items = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// The clone is shallow, so Items is shared with the original.
        /// </summary>
        virtual public LanralinMenuInfo Clone()
        {
            return (LanralinMenuInfo)MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion
    }

    public class LanralinAutoMenuInfo : LanralinMenuInfo, ICloneable
    {
        string m_Call = "";

        public LanralinAutoMenuInfo()
        {}
        public string Call
        {
            get { return m_Call; }
            set { m_Call = value; }
        }

        #region ICloneable Members

        override public LanralinMenuInfo Clone()
        {
            // MemberwiseClone keeps the runtime type, so Call is copied along with the base
            // fields.
            return (LanralinAutoMenuInfo)MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion
    }

    public class LanralinCodeMenuInfo : LanralinMenuInfo, ICloneable
    {
        string m_SourceCode;

        public LanralinCodeMenuInfo() 
        {
            // Set through the property so SourceCode starts empty rather than null.
            SourceCode = "";
        }

        public string SourceCode
        {
            get { return m_SourceCode;}
            set { m_SourceCode = value; }
        }


        #region ICloneable Members

        override public LanralinMenuInfo Clone()
        {
            return (LanralinCodeMenuInfo)MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion
    }



    public class LanralinMenuInfoList: List<LanralinMenuInfo>, ICloneable 
    {
        #region ICloneable Members

        /// <summary>
        /// Each entry is cloned shallowly, so nested Items lists are still shared.
        /// </summary>
        public LanralinMenuInfoList Clone()
        {
            LanralinMenuInfoList res = new LanralinMenuInfoList();
            // Entries stay in order, and each virtual Clone call returns the same subclass as the
            // entry. A null entry throws here.
            for (int i = 0; i < this.Count; i++)
            {
                res.Add(this[i].Clone());
            }
            return res;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion
    }
    public class LanralinAttribsList : List<Dictionary<string, object>>
    { 
    }
}
