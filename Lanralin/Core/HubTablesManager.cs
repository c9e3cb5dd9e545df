/*
 * Keeps the hub tables of one ExternalProvider under names fixed at construction, applies raw
 * updates or whole replacement tables to them, and wakes clients waiting for a table to change. A
 * slot starts null and is filled by SetupTables, ResetTable or OnHubDataTable. AddUpdate applies a
 * buffer and then sets the per-client AutoResetEvents in m_UpdateEvents, which RegisterEvent
 * creates, WaitEvent blocks on and SetEvent signals, all under a lock on that dictionary. The
 * static members form a compact binary value encoding: WriteObject emits a tag byte or a packed
 * two-byte number plus payload, and ReadObject reverses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lanralin.Core
{
    public class HubTablesManager
    {
        /// <summary>
        /// Supplies the name used in log lines, the CoreServer that gets signalled, and the
        /// SetFromMemory target for loaded tables.
        /// </summary>
        ExternalProvider m_Provider;

        public HubTablesManager(ExternalProvider p) : this(p, DataTableName, TradesTableName)
        {
        }

        /// <summary>
        /// Each name gets an empty slot; a repeated name makes Dictionary.Add throw, so names must
        /// be distinct.
        /// </summary>
        public HubTablesManager(ExternalProvider p, params string[] tables)
        {
            m_Provider = p;
            foreach(var name in tables)
            {
                m_HubTables.Add(name, null);
            }
        }

        public const string DataTableName = "data";
        public const string TradesTableName = "trades";
        /// <summary>
        /// The key set is fixed after construction; values stay null until a table is set up or
        /// received.
        /// </summary>
        private Dictionary<string, HubDataTable> m_HubTables = new Dictionary<string, HubDataTable>();
        
        /// <summary>
        /// Table name to client name to event, locked on itself by every method that touches it.
        /// </summary>
        private Dictionary<string, Dictionary<string, AutoResetEvent>> m_UpdateEvents = new Dictionary<string, Dictionary<string, AutoResetEvent>>();
        public void SetupTables()
        {
            // Keys are copied first so the loop never enumerates the dictionary it writes to.
            foreach(var name in m_HubTables.Keys.ToList())
            {
                var ht = m_HubTables[name];
                // Only empty slots get a new table, so a second call keeps the existing tables.
                if(ht == null)
                {
                    m_HubTables[name] = new HubDataTable(name, m_Provider);
                }
            }
        }

        /// <summary>
        /// Yields every configured name, including names whose slot is still null.
        /// </summary>
        public IEnumerable<string> Tables
        {
            get
            {
                foreach(var key in m_HubTables.Keys)
                {
                    yield return key;
                }
            }
        }

        /// <summary>
        /// Replaces the slot with a fresh table built from the provider; an unknown name is logged
        /// and nothing is added.
        /// </summary>
        public void ResetTable(string name)
        {
            Lanralin.Logger.WriteInfo("HubTablesManager.{0}: RESET {1}", m_Provider.GetName(), name);
            HubDataTable table;
            if (!m_HubTables.TryGetValue(name, out table))
            {
                AceLogger.WriteError("HubTablesManager.ResetTable() - table {0} not found for provider {1}", name, m_Provider.GetName());
                return;
            }
            m_HubTables[name] = new HubDataTable(name, m_Provider);
        }

        public void ResetAllTables()
        {
            foreach(var name in m_HubTables.Keys.ToList())
            {
                ResetTable(name);
            }
        }

        /// <summary>
        /// Returns null both for an unknown name and for a known name whose slot is not set up yet;
        /// only the first case is logged.
        /// </summary>
        public HubDataTable GetHubTable(string name)
        {
            HubDataTable table;
            if (!m_HubTables.TryGetValue(name, out table))
            {
                AceLogger.WriteError("HubTablesManager.GetHubTable() - table {0} not found for provider {1}", name, m_Provider.GetName());
                return null;
            }

            return table;
        }

        /// <summary>
        /// The table is updated before any event is set, so a woken waiter already sees the new
        /// data; a null buffer or a missing table leaves everything untouched.
        /// </summary>
        public void AddUpdate(byte[] upd, string table_name)
        {
            if(String.IsNullOrEmpty(table_name))
            {
                table_name = DataTableName;
            }
            var t = GetHubTable(table_name);
            if (t != null && upd != null)
            {
                t.AddUpdate(upd);
                SetEvent(table_name);
                
                // signal server that at least one of the tables has been updated, 
                // so wake up sleeping servers/providers
                m_Provider.CoreServer.SetHubUpdateEvent(null);
            }
        }
        
        /// <summary>
        /// Returns false for a null table, an unknown name or a load failure. The slot is assigned
        /// only after loading succeeds, so a failed load keeps the previous table.
        /// </summary>
        public bool OnHubDataTable(HubDataTable table, bool load = true) // load==false -> table image is not loaded into the provider
        {
            // 1. check that it is a known table!
            if (table == null)
            {
                return false;
            }
            if (!m_HubTables.ContainsKey(table.Name))
            {
                AceLogger.WriteError("HubTablesManager.OnHubDataTable() - unknown table name {0} for provider {1}", table.Name, m_Provider.GetName());
                return false;
            }

            // 2. make HubDataTable readable at our endpoint.
            try
            {
                if(load)
                {
                    // transfer to memory and load
                    byte[] buffer = table.GetTableImage(true);
                    // The stream is rewound after the copy so SetFromMemory reads from the first
                    // byte.
                    var ms = new MemoryStream();
                    ms.Write(buffer, 0, buffer.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    m_Provider.SetFromMemory(table.Name, ms);
                }
                
                // 3. label ready for export.
                m_HubTables[table.Name] = table;
                return true;
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("HubTablesManager: Failed to load HubDataTable {0}.{1} - {2}", m_Provider.GetName(), table.Name, ex.Message);
                return false;
            }
        }

        public void StartSlaveMode()
        {
            this.SetupTables();
            // nothing more to do
        }

        /// <summary>
        /// Builds a new snapshot on each get, with -1 for any slot that is still null.
        /// </summary>
        public Dictionary<string, int> LastUpdates
        {
            get
            {
                Dictionary<string, int> dict = new Dictionary<string, int>();
                foreach(var kvp in m_HubTables)
                {
                    int last = -1;
                    if(kvp.Value != null)
                    {
                        last = kvp.Value.LastUpdate;
                    }
                    dict.Add(kvp.Key, last);
                }
                return dict;
            }
        }

        /// <summary>
        /// Events start unsignalled. A second registration for the same client returns false and
        /// keeps the existing event, so a pending signal is not lost. The table name is not checked
        /// against the configured tables.
        /// </summary>
        public bool RegisterEvent(string table, string client)
        {
            Logger.WriteVerbose("HubTablesManager.{0}.RegisterEvent({1},{2})", m_Provider.GetName(), table, client);
            lock (m_UpdateEvents)
            {
                if (!m_UpdateEvents.TryGetValue(table, out Dictionary<string, AutoResetEvent> __dict))
                {
                    Logger.WriteVerbose("HubTablesManager.{0}.RegisterEvent({1},{2}) - first update event", m_Provider.GetName(), table, client);
                    __dict = new Dictionary<string, AutoResetEvent>();
                    m_UpdateEvents.Add(table, __dict);
                }

                if (__dict.ContainsKey(client))
                {
                    Logger.WriteVerbose("HubTablesManager.{0}.RegisterEvent({1},{2}) - already has event for this client", m_Provider.GetName(), table, client);
                    return false;
                }

                __dict.Add(client, new AutoResetEvent(false));
                Logger.WriteVerbose("HubTablesManager.{0}.RegisterEvent({1},{2}) - done", m_Provider.GetName(), table, client);
            }

            return true;
        }

        /// <summary>
        /// Returns false when no event exists for that table and client.
        /// </summary>
        public bool UnRegisterEvent(string table, string client)
        {
            Logger.WriteVerbose("HubTablesManager.{0}.UnRegisterEvent({1},{2})", m_Provider.GetName(), table, client);
            lock (m_UpdateEvents)
            {
                if (!m_UpdateEvents.TryGetValue(table, out Dictionary<string, AutoResetEvent> __dict))
                {
                    Logger.WriteVerbose("HubTablesManager.{0}.UnRegisterEvent({1},{2}) - no events for this talbe", m_Provider.GetName(), table, client);
                    return false;
                }

                if (!__dict.ContainsKey(client))
                {
                    Logger.WriteVerbose("HubTablesManager.{0}.UnRegisterEvent({1},{2}) - no event for this client", m_Provider.GetName(), table, client);
                    return false;
                }

                __dict.Remove(client);
                Logger.WriteVerbose("HubTablesManager.{0}.UnRegisterEvent({1},{2}) - done", m_Provider.GetName(), table, client);
            }

            return true;
        }

        /// <summary>
        /// The event is looked up under the lock but waited on outside it, so a waiting client does
        /// not block registration or signalling. The method returns true if signalled within ms
        /// milliseconds, where Timeout.Infinite (-1) waits forever and 0 only tests. Because the
        /// event auto-resets, each Set releases one WaitOne.
        /// </summary>
        public bool WaitEvent(string table, string client, int ms)
        {
            AutoResetEvent resetEvent = null;
            lock (m_UpdateEvents)
            {
                if (!m_UpdateEvents.TryGetValue(table, out Dictionary<string, AutoResetEvent> __dict))
                {
                    Logger.WriteVerbose("HubTablesManager.{0}.WaitEvent({1},{2},{3}) - no events for this table", m_Provider.GetName(), table, client, ms);
                    // we were requested to wait on an event that doesn't exists (no RegisterEvent before)
                    return false;
                }

                if (!__dict.TryGetValue(client, out resetEvent))
                {
                    Logger.WriteVerbose("HubTablesManager.{0}.WaitEvent({1},{2},{3}) - no event for this client", m_Provider.GetName(), table, client, ms);
                    // we were requested to wait on an event that doesn't exists (no RegisterEvent before)
                    return false;
                }
            }

            return resetEvent.WaitOne(ms);
        }

        /// <summary>
        /// Signals only when the server's HubMode has the Server flag. A null client selects every
        /// client on the table. Events are gathered under the lock and set outside it, and the
        /// method returns false when the table, the client or any registered client is missing.
        /// </summary>
        public bool SetEvent(string table, string client = null)
        {
            var chub = m_Provider.CoreServer;
            if ((chub.HubMode & CoreHubMode.Server) == 0)
            {
                return false;
            }

            List<AutoResetEvent> events = new List<AutoResetEvent>();
            lock (m_UpdateEvents)
            {
                if (!m_UpdateEvents.TryGetValue(table, out Dictionary<string, AutoResetEvent> __dict))
                {
                    return false;
                }

                if (client == null)
                {
                    events = __dict.Values.ToList();
                }
                else
                {
                    if (!__dict.TryGetValue(client, out AutoResetEvent __resetEvent))
                    {
                        Logger.WriteVerbose("HubTablesManager.{0}.SetEvent({1},{2}) - no events for this table & client", m_Provider.GetName(), table, client);
                        return false;
                    }

                    events.Add(__resetEvent);
                }
            }

            if (events.Count == 0)
            {
                // no clients are attached
                return false;
            }

            bool set = true;
            foreach (var resetEvent in events)
            {
                // && short-circuits, so once one Set returns false the remaining events are not
                // set.
                set = set && resetEvent.Set();
            }
            return set;
        }


        /// <summary>
        /// Pairs an exact runtime type with the writer for it.
        /// </summary>
        private class WriteObjectdata
        {
            public Type Type;
            public Action<BinaryWriter, object> Write;
        };

        /// <summary>
        /// A tagged value's first byte has all three top bits set, and its low five bits (0-31)
        /// select the type. A first byte below 0xE0 is instead the high byte of a packed number.
        /// Packed codes reach at most 57000 (0xDEA8, high byte 0xDE), so they never collide with a
        /// tag.
        /// </summary>
        private const byte type_mask = 0xE0; //1110_0000 - bits for type
        // a first byte below type_mask starts a special number packed in 2 bytes
        private const byte type_double1 = 1;   // whole number 0-255 - 1 byte
        private const byte type_double2 = 2;   // whole number 2 bytes
        private const byte type_double4 = 3;   // whole number 4 bytes
        /// <summary>
        /// Full eight-byte double.
        /// </summary>
        private const byte type_double8 = 4;   
        private const byte type_byte = 5;   // unpacked byte
        private const byte type_int16 = 6;   // unpacked short
        private const byte type_uint16 = 7;   // unpacked ushort
        private const byte type_int32 = 8;   // unpacked int
        private const byte type_uint32 = 9;   // unpacked uint
        private const byte type_int64 = 10;   // unpacked long
        private const byte type_uint64 = 11;  
        private const byte type_decimal = 12; 
        private const byte type_str = 13;
        private const byte type_false = 14;
        private const byte type_true = 15;
        private const byte type_date_short = 16; // DateTime.Date of after 1.1.1970 in whole days as 2 bytes
        private const byte type_date_long = 17; // long ticks of DateTime
        private const byte type_str_arr = 18; // string array

        private const byte type_hub_obj = 19; // IHubObject - GetType().AssemblyQualifiedName + data

        private const byte type_dt_2000 = 20; // 2000+ seconds

        private const byte type_core_err = 21; // CoreError.ErrorNum

        private const byte type_unknown = 30; // Unknown obj - Type.AssemblyQualifiedName and ToString(), read back with Convert.ChangeType(ToString(), type).

        /// <summary>
        /// ReadObject has no case for this value and throws on it.
        /// </summary>
        private const byte type_reserved = 31;

        /// <summary>
        /// Matched by exact GetType equality, so subclasses and enums fall through; an enum value,
        /// for example, goes to the unknown-type path. A double reaches this table only when the
        /// packed form declined it.
        /// </summary>
        private static HubTablesManager.WriteObjectdata[] m_ObjectsWriteData = new WriteObjectdata[]
{
            new WriteObjectdata() { Type = typeof(Double), Write = WriteDoubleGeneral },
            new WriteObjectdata() { Type = typeof(byte), Write = WriteByte },
            new WriteObjectdata() { Type = typeof(Int16), Write = WriteInt16 },
            new WriteObjectdata() { Type = typeof(UInt16), Write = WriteUInt16 },
            new WriteObjectdata() { Type = typeof(Int32), Write = WriteInt32 },
            new WriteObjectdata() { Type = typeof(UInt32), Write = WriteUInt32 },
            new WriteObjectdata() { Type = typeof(Int64), Write = WriteInt64 },
            new WriteObjectdata() { Type = typeof(UInt64), Write = WriteUInt64 },
            new WriteObjectdata() { Type = typeof(Decimal), Write = WriteDecimal },
            new WriteObjectdata() { Type = typeof(String), Write = WriteString },
            new WriteObjectdata() { Type = typeof(Boolean), Write = WriteBoolean },
            new WriteObjectdata() { Type = typeof(DateTime), Write = WriteDate },
            new WriteObjectdata() { Type = typeof(String[]), Write = WriteStringArray }
            // CoreError, IHubObject and unknown types are handled in WriteObject
};

        /// <summary>
        /// The order matters: doubles try the packed form first. Null is written as a bare 0xE0,
        /// which reads back as tag 0 and returns null. Then come the table, CoreError, IHubObject,
        /// and finally the unknown-type path.
        /// </summary>
        public static void WriteObject(BinaryWriter bw, object o)
        {
            if (o is double && TryWriteSpecialNumber(bw, (double)o))
            {
                return;
            }

            if (o == null)
            {
                bw.Write(type_mask);
                return;
            }

            foreach (var data in m_ObjectsWriteData)
            {
                if (data.Type == o.GetType())
                {
                    data.Write(bw, o);
                    return;
                }
            }

            if (o is CoreError)
            {
                bw.Write((byte)(type_mask | type_core_err));
                bw.Write((o as CoreError).ErrorNum);
                return;
            }

            // Reading back needs the assembly-qualified type name to resolve and a public
            // parameterless constructor, then the object's own Read must consume exactly what
            // Write produced.
            if (o is IHubObject)
            {
                bw.Write((byte)(type_mask | type_hub_obj));
                bw.Write(o.GetType().AssemblyQualifiedName);
                (o as IHubObject).Write(bw);
                return;
            }

            // The reader converts the ToString text with Convert.ChangeType, or returns the raw
            // string if the type cannot be resolved.
            bw.Write((byte)(type_mask | type_unknown));
            bw.Write(o.GetType().AssemblyQualifiedName);
            bw.Write(o.ToString());
        }

        /// <summary>
        /// Picks the first packed range that fits. A whole number from 0 to 9999 is stored as
        /// itself. A whole multiple of 10 from 10000 to 160000 is stored as d/10+9000, so 12340
        /// becomes 10234. One decimal from 0 to 1600 is stored as d*10+41000, so 12.5 becomes
        /// 41125. Two decimals from 0 to 160 are stored as d*100+25000, so 1.25 becomes 25125. Any
        /// other value, including negatives, returns false.
        /// </summary>
        private static bool TryWriteSpecialNumber(BinaryWriter bw, double d)
        {
            if (IsWhole(d))
            {
                if(d >= 0 && d < 10000)
                {
                    WriteWhole(bw, d);
                }
                else if (d <= 160000 && d >= 10000 && IsWhole(d / 10))
                {
                    WriteMult10(bw, d);
                }
                else
                {
                    return false;
                }
                return true;
            }

            var x10 = d * 10;

            if (IsWhole(x10) && d >= 0 && d <= 1600)
            {
                Write1DigitNum(bw, d);
                return true;
            }
            else
            {
                x10 = d * 100;
                if (IsWhole(x10) && d >= 0 && d <= 160)
                {
                    Write2DigitNum(bw, d);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Written high byte first, unlike BinaryWriter's little-endian integers, so that the first
        /// byte read is the one ReadObject compares with 0xE0.
        /// </summary>
        private static void WritePackedDouble(BinaryWriter bw, ushort i)
        {
            var a = (byte)(i >> 8);
            var b = (byte)(i & 255);
            bw.Write(a);
            bw.Write(b);
        }

        /// <summary>
        /// Absolute tolerance of 1e-10, applied both to the value and to its scaled forms.
        /// </summary>
        private static bool IsWhole(double d)
        {
            return Math.Abs(d - Math.Round(d)) < 0.0000000001;
        }
        
        private static void WriteWhole(BinaryWriter bw, double d)
        {
            ushort i = (ushort)d; // 0 - 9999
            WritePackedDouble(bw, i);
        }

        private static void WriteMult10(BinaryWriter bw, double d)
        {
            ushort i = (ushort)(d / 10 + 10000 - 1000); // -> 10,000 - 25,000
            WritePackedDouble(bw, i);
        }

        private static void Write1DigitNum(BinaryWriter bw, double d)
        {
            ushort i = (ushort) (Math.Round(d * 10) + 41000); // -> 41,000 - 57,000
            WritePackedDouble(bw, i);
        }

        private static void Write2DigitNum(BinaryWriter bw, double d)
        {
            ushort i = (ushort) (Math.Round(d * 100) + 25000); // -> 25,000 - 41,000
            WritePackedDouble(bw, i);
        }

        /// <summary>
        /// Chooses the narrowest width: a whole 0-255 takes 1 byte, a whole number within Int16
        /// takes 2, within Int32 takes 4, and anything else a full double. For example, -3 is
        /// written as tag 2 plus an Int16, and 1e6 as tag 3 plus an Int32. All four widths read
        /// back as double.
        /// </summary>
        private static void WriteDoubleGeneral(BinaryWriter bw, object o)
        {
            double d = (double)o;
            int iSize = 8;
            if (IsWhole(d))
            {
                if (d >= 0 && d <= 255)
                {
                    iSize = 1;
                }
                else if (d >= Int16.MinValue && d <= Int16.MaxValue)
                {
                    iSize = 2;
                }
                else if (d >= Int32.MinValue && d <= Int32.MaxValue)
                {
                    iSize = 4;
                }
            }
            switch (iSize)
            {
                case 1:
                    bw.Write((byte)(type_mask | type_double1));
                    bw.Write((byte)d);
                    break;
                case 2:
                    bw.Write((byte)(type_mask | type_double2));
                    bw.Write((Int16)d);
                    break;
                case 4:
                    bw.Write((byte)(type_mask | type_double4));
                    bw.Write((Int32)d);
                    break;
                case 8:
                    bw.Write((byte)(type_mask | type_double8));
                    bw.Write(d);
                    break;
                default:
                    throw new AceException("WriteNumGeneral - {0} bytes num not supported", iSize);
            }
        }

        private static void WriteByte(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_byte));
            bw.Write((byte)o);                                
        }

        private static void WriteInt16(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_int16));
            bw.Write((Int16)o);
        }

        private static void WriteUInt16(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_uint16));
            bw.Write((UInt16)o);
        }
        private static void WriteInt32(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_int32));
            bw.Write((Int32)o);
        }

        private static void WriteUInt32(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_uint32));
            bw.Write((UInt32)o);
        }

        private static void WriteInt64(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_int64));
            bw.Write((Int64)o);
        }

        private static void WriteUInt64(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_uint64));
            bw.Write((UInt64)o);
        }

        private static void WriteDecimal(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_decimal));
            bw.Write((Decimal)o);
        }
        private static void WriteString(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_str));
            bw.Write((string)o);
        }

        private static void WriteBoolean(BinaryWriter bw, object o)
        {
            // Relies on type_true being type_false + 1.
            byte b = type_mask | type_false;
            if ((bool)o)
                b++;
            bw.Write(b);
        }

        /// <summary>
        /// A midnight date from 1970 on is stored as a ushort day count since 1970-01-01. A
        /// whole-second time in 2000-2099 that fits an int, which reaches only about 68 years past
        /// 2000, is stored as seconds. Anything else is stored as raw ticks. Kind is never written,
        /// so every form reads back with DateTimeKind.Unspecified.
        /// </summary>
        private static void WriteDate(BinaryWriter bw, object o)
        {
            DateTime dt = (DateTime)o;
            if (dt.Date == dt && dt.Year >= 1970)
            {
                bw.Write((byte)(type_mask | type_date_short));
                ushort days = (ushort)(dt.Date - new DateTime(1970, 1, 1)).TotalDays;
                bw.Write(days);
            }
            else if(dt.Year >= 2000 && dt.Year < 2100 && dt.Ticks % 10000000 == 0 && (dt - new DateTime(2000, 1, 1, 0, 0, 0, dt.Kind)).TotalSeconds <= Int32.MaxValue) // seconds
            {
                int seconds = (int)(dt - new DateTime(2000, 1, 1, 0, 0, 0, dt.Kind)).TotalSeconds;
                bw.Write((byte)(type_mask | type_dt_2000));
                bw.Write(seconds);
            }
            else
            {
                bw.Write((byte)(type_mask | type_date_long));
                bw.Write(dt.Ticks);
            }
        }

        /// <summary>
        /// The count is a ushort, which limits the array to 65535 strings; null elements are
        /// written as empty strings and read back as "".
        /// </summary>
        private static void WriteStringArray(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_str_arr));

            var arr = o as string[];

            if (arr.Length > UInt16.MaxValue)
            {
                throw new AceException("Hub.WriteObject() - string array contains too many strings! {0}", arr.Length);
            }
            bw.Write((ushort)arr.Length);
            foreach (var s in arr)
            {
                if (s == null)
                    bw.Write(String.Empty);
                else
                    bw.Write(s);
            }
        }

        /// <summary>
        /// Writes the same tag, type name and payload as the IHubObject branch of WriteObject.
        /// </summary>
        private static void WriteHubObject(BinaryWriter bw, object o)
        {
            bw.Write((byte)(type_mask | type_hub_obj));
            bw.Write(o.GetType().AssemblyQualifiedName);
            (o as IHubObject).Write(bw);
        }

        /// <summary>
        /// A first byte below 0xE0 joins the next byte as a big-endian code; for example, bytes
        /// 0xA0 0x65 give 41061, which ReadSpecialNumber turns into 6.1. Otherwise the low five
        /// bits pick the case.
        /// </summary>
        public static object ReadObject(BinaryReader br)
        {
            var t = br.ReadByte();
            if (t < type_mask)
            {
                var b = br.ReadByte();
                ushort i = (ushort)(t << 8 | b);
                return ReadSpecialNumber(i);
            }

            t = (byte)(t & ~type_mask); // bits 0-4
            switch (t)
            {
                case 0:
                    return null;
                case type_double1:
                    return (double)br.ReadByte();
                case type_double2:
                    return (double)br.ReadInt16();
                case type_double4:
                    return (double)br.ReadInt32();
                case type_double8:
                    return br.ReadDouble();
                case type_byte:
                    return br.ReadByte();
                case type_int16:
                    return br.ReadInt16();
                case type_uint16:
                    return br.ReadUInt16();
                case type_int32:
                    return br.ReadInt32();
                case type_uint32:
                    return br.ReadUInt32();
                case type_int64:
                    return br.ReadInt64();
                case type_uint64:
                    return br.ReadUInt64();
                case type_decimal:
                    return br.ReadDecimal();
                case type_str:
                    return br.ReadString();
                case type_false:
                    return false;
                case type_true:
                    return true;
                case type_date_short:
                    return new DateTime(1970, 01, 01).AddDays(br.ReadUInt16());
                case type_dt_2000:
                    return new DateTime(2000, 1, 1).AddSeconds(br.ReadInt32());
                case type_date_long:
                    return new DateTime(br.ReadInt64());
                case type_str_arr:
                    int len = br.ReadUInt16();
                    var result = new string[len];
                    for (int i = 0; i < len; i++)
                    {
                        result[i] = br.ReadString();
                    }
                    return result;
                case type_core_err:
                    // Reads a single byte as the error number and maps it through
                    // CoreError.GetCoreError.
                    byte errorNum = br.ReadByte();
                    return CoreError.GetCoreError(errorNum);
                case type_hub_obj:
                    {
                        // Each failed step (type not found, not an IHubObject, no parameterless
                        // constructor, null instance) throws AceException before any payload is
                        // read.
                        var strt = br.ReadString();
                        var hubObjType = Type.GetType(strt);
                        if (hubObjType == null)
                        {
                            throw new AceException("Unknown Hub object type: " + strt);
                        }

                        if (!typeof(IHubObject).IsAssignableFrom(hubObjType))
                        {
                            throw new AceException("Hub object is not IHubObject: " + strt);
                        }

                        var ci = hubObjType.GetConstructor(Type.EmptyTypes);
                        if (ci == null)
                        {
                            throw new AceException("Hub object must have default constructor: " + strt);
                        }

                        var obj = ci.Invoke(Type.EmptyTypes);
                        if (obj == null)
                        {
                            throw new AceException("Hub object creation failed: " + strt);
                        }

                        var hubObj = obj as IHubObject;
                        if(hubObj == null)
                        {
                            throw new AceException("Hub object is not IHubObject: " + strt );
                        }
                        hubObj.Read(br);
                        return hubObj;
                    }
                case type_unknown:
                    var typeStr = br.ReadString();
                    var type = Type.GetType(typeStr);
                    var value = br.ReadString();
                    Logger.WriteVerbose("ReadObject unknown type {0} value = {1}", typeStr, value);
                    if (type == null)
                        return value;  // still unknown type, last resort return string.

                    return Convert.ChangeType(value, type);
                // Tags 22-29 and 31 have no case and throw.
                default:
                    throw new AceException("ReadObject: Type bits not defined: {0}", t);
            }
        }

        /// <summary>
        /// Each boundary value belongs to the lower range, so 25000 decodes as 160000 and 41000 as
        /// 160.00, matching the top values the writers produce for those ranges.
        /// </summary>
        private static double ReadSpecialNumber(ushort i)
        {
            if (i <= 9999)
            {
                // whole numbers 0 - 9999
                return i;
            }
            else if (i <= 25000)
            {
                // 10,000 - 25,000 -> multiples of 10 from 10,000 to 160,000
                return (i - 9000) * 10d;
            }
            else if (i <= 41000)
            {
                // 25,000 - 41,000 -> 0.00 - 160.00 in .01 steps
                return (i - 25000) * 0.01;
            }
            else
            {
                // above 41,000 -> 0.0 - 1600.0 in .1 steps
                return (i - 41000) * 0.1;
            }
        }
    }
}
