/*
 * Describes one curve group from the info file: its code, caption, cluster string, minimum expiry
 * days, volume kind and item list. ExpireDays and VolumeKind can only be set inside the assembly,
 * which CurveDataManager does after construction.
 */
using System.Collections.Generic;
using Lanralin.CoreClient;

namespace Lanralin.Core.Curve
{
    [System.Diagnostics.DebuggerDisplay("Group = {Code}: {Caption}")]
    public class CurveGroupCluster
    {
        public string Caption;
        public long Code;
        private ItemInfoList m_Items = new ItemInfoList();

        public CurveGroupCluster(long gcode, string clusterStr, ItemInfoList items)
        {
            Code = gcode;
            ClusterString = clusterStr;
            Items = items;
        }

        /// <summary>
        /// The getter returns a new list each time, so changes to it do not affect the stored
        /// items; setting null stores an empty list instead.
        /// </summary>
        public ItemInfoList Items
        {
            get
            {
                ItemInfoList il = new ItemInfoList();
                il.AddRange(m_Items.ToArray());
                return il;
            }
            set
            {
                m_Items = value;
                if (m_Items == null)
                    m_Items = new ItemInfoList();
            }
        }

        private int m_ExpireDays;
        public int ExpireDays
        {
            get { return m_ExpireDays; }
            internal set { m_ExpireDays = value; }
        }

        private CurveVolumeKind m_VolumeKind;
        public CurveVolumeKind VolumeKind
        {
            get { return m_VolumeKind; }
            internal set { m_VolumeKind = value; }
        }

        public string ClusterString { get; private set; }
    }
}
