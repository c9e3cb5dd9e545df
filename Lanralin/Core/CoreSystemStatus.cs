/*
 * CoreSystemStatus is a serializable snapshot of the core's state: status, times, byte and error
 * counters, and nested per-user, per-table, service and API-user records. Collection fields start
 * as empty arrays and ApiUsers as an empty object, so a freshly built status serializes with empty
 * collections rather than nulls.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class CoreSystemStatus
    {
        [DataMember]
        public LanralinCoreStatus CoreStatus;
        [DataMember]
        public DateTime StatusTime;
        [DataMember]
        public DateTime StartedTime;
        [DataMember]
        public int Age;
        [DataMember]
        public String Version;
        [DataMember]
        public long TotalBytes;
        [DataMember]
        public int TotalErrors;
        [DataMember]
        public int DBErrors;
        [DataMember]
        public int CoreUsersCount;
        /// <summary>
        /// CoreUsersCount is a separate field from this array, and nothing here keeps the two in
        /// step.
        /// </summary>
        [DataMember]
        public HubUserStatus[] CoreUsers = new HubUserStatus[0];
        [DataMember]
        public LanralinServiceStatus[] Services = new LanralinServiceStatus[0];
        [DataMember]
        public ApiUsersData ApiUsers = new ApiUsersData();
    }

    /// <summary>
    /// Per-user counterpart of HubTableStatus with the same speed, send and alive counters, plus
    /// that user's tables; its update counts are int, while the table's are double.
    /// </summary>
    [DataContract(Namespace = "")]
    public class HubUserStatus
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Address;
        [DataMember]
        public string Version;
        [DataMember]
        public ulong TotalBytes;
        [DataMember]
        public double Speed;
        [DataMember]
        public double PrevSpeed;
        [DataMember]
        public int SendUpdatesLeft;
        [DataMember]
        public int SendMaxUpdatesLeft;
        [DataMember]
        public double SendDelay;
        [DataMember]
        public double SendMaxDelay;
        [DataMember]
        public int AliveUpdatesLeft;
        [DataMember]
        public int AliveMaxUpdatesLeft;
        [DataMember]
        public double AliveDelay;
        [DataMember]
        public double AliveMaxDelay;
        [DataMember]
        public HubTableStatus[] Tables = new HubTableStatus[0];
    }

    [DataContract(Namespace = "")]
    public class HubTableStatus
    {
        [DataMember]
        public String Name;
        [DataMember]
        public String Version;
        [DataMember]
        public ulong TotalBytes;
        [DataMember]
        public double Speed;
        [DataMember]
        public double PrevSpeed;
        [DataMember]
        public double SendUpdatesLeft;
        [DataMember]
        public double SendMaxUpdatesLeft;
        [DataMember]
        public double SendDelay;
        [DataMember]
        public double SendMaxDelay;
        [DataMember]
        public double AliveUpdatesLeft;
        [DataMember]
        public double AliveMaxUpdatesLeft;
        [DataMember]
        public double AliveDelay;
        [DataMember]
        public double AliveMaxDelay;
    }

    /// <summary>
    /// Totals for API users: how many there are and their combined byte count.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ApiUsersData
    {
        [DataMember]
        public int Count;
        [DataMember]
        public long TotalBytes;
    }
}
