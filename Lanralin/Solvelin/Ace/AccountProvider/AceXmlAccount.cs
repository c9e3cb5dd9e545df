/*
 * Represents one account whose Id is fixed at construction and whose Name can be reassigned; both
 * override members of the base class. Per-item values are held in DSi collections, and
 * AceXmlAccItemValues groups three of them by element type: double, DateTime and string.
 */
using System;

using Lanralin.Core;
using Lanralin;
using Lanralin.Collections;

namespace Solvelin.Ace.AccountProvider
{
    public class AceXmlAccount : AceAccountBase
    {
        String m_Id;
        String m_Name;

        internal DSi<AceXmlAccItemValues> ItemValues = new DSi<AceXmlAccItemValues>();

        public AceXmlAccount(String id)
        {
            m_Id = id;
        }
        public override string Id
        {
            get { return (m_Id); }
        }
        public override string Name
        {
            get { return (m_Name); }
            set { m_Name = value; }
        }
    }

    class AceXmlAccItemValues
    {
        internal DSi<double> Vals = new DSi<double>();
        internal DSi<DateTime> DateVals = new DSi<DateTime>();
        internal DSi<String> StringVals = new DSi<String>();
    }
}
