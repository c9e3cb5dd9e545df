using System.IO;

namespace Lanralin.Core
{
    /// <summary>
    /// What every feed provider defines itself, and the hub-table and delayed-record hooks that a
    /// provider overrides for the tables and delays it has.
    /// </summary>
    public abstract partial class ExternalProvider
    {
        public abstract string GetName();

        public abstract object GetData(string userId, Item item, Field f, Context context = null);

        public abstract object GetFieldInfo(string userId, Field f);

        /// <summary>
        /// The image of a hub table as a stream; this provider has no table of that name.
        /// </summary>
        public virtual MemoryStream GetDataMemory(string name)
        {
            AceLogger.WriteError("{0}.GetDataMemory - unknown hub table {1}", GetName(), name);
            return null;
        }

        /// <summary>
        /// Loads a hub table from its image; this provider has no table of that name.
        /// </summary>
        public virtual void SetFromMemory(string name, MemoryStream dataTableStream)
        {
            AceLogger.WriteError("{0}.SetFromMemory - unknown hub table {1}", GetName(), name);
        }

        /// <summary>
        /// Applies one update of a hub table; this provider has no table of that name.
        /// </summary>
        public virtual void UpdateFromMemory(string tabname, byte[] bytes)
        {
            AceLogger.WriteError("{0}.UpdateFromMemory - unknown hub table {1}", GetName(), tabname);
        }

        /// <summary>
        /// Called once a delayed record is due; a provider that delays records applies its values
        /// here.
        /// </summary>
        protected virtual void UpdateDelayRecord(DelayRecord dr)
        {
            AceLogger.WriteError("{0}.UpdateDelayRecord - delayed record for {1} is not handled", GetName(), dr.Symbol);
        }
    }
}
