/*
 * Defines a serializable request for querying messages, plus the enums that classify message
 * kinds, text formats and priority levels. The constructors normalize their input: the day range
 * is capped, and one constructor splits a comma-separated source list. ToString renders every
 * active filter as one readable condition joined by "and". A non-positive number, or a null or
 * empty string, means that filter is skipped.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;
using System.Web;

namespace Lanralin.Message
{
    [DataContract(Namespace = "")]
    public class LanralinMessageRequest
    {
        public LanralinMessageRequest(int userId, string[] sourcesIds, int daysBack, int topN, LanralinReadState readFilter,
            string itemsSymbols, string matchString, int bodyLength=-1,  int lastMessageId=-1, int  maxItems=0)
        {
            UserId = userId;
            SourcesIds = sourcesIds;
            SecSymbols = itemsSymbols;
            TopN = topN;
            ReadFilter = readFilter;
            // This is the whole number of days since DateTime.MinValue, minus one. Capping
            // DaysBack to it keeps AddDays(-(DaysBack - 1)) in ToString from going below
            // DateTime.MinValue.
            var currTime = (DateTime.Now - DateTime.MinValue).Days -1;
            DaysBack = Math.Min(currTime,  daysBack);
            FilterByString = matchString;
            BodyLength = bodyLength;
            LastMessageId = lastMessageId;
            MaxItems = maxItems;
            CallsCounter = 0;

        }

        /// <summary>
        /// Chains with a null array, then splits the string on commas without trimming, so "a,b"
        /// gives ["a","b"]. A null sourceIds leaves SourcesIds null, which ToString treats as no
        /// feed filter.
        /// </summary>
        public LanralinMessageRequest(int userId, string sourceIds, int daysBack, int topN, LanralinReadState readFilter, string itemsSymbols, string matchString, int bodySize = -1, int lastMessageId = -1, int maxItems = 0)
            :this(userId, (string[])null, daysBack, topN, readFilter, itemsSymbols, matchString, bodySize, lastMessageId, maxItems)
        {
            if (sourceIds != null) 
                SourcesIds = sourceIds.Split(',');

            CallsCounter = 0;


        }

        [DataMember]
        public int   UserId { get; protected set; }
        [DataMember]
        public string [] SourcesIds { get; protected set; }
        [DataMember]
        public string SecSymbols { get; protected set; }
        [DataMember]
        public int TopN { get; protected set; }
        [DataMember]
        public LanralinReadState ReadFilter { get; protected set; }
        
        [DataMember]
        public int DaysBack { get; protected set; }
        
        [DataMember]
        public string FilterByString { get; protected set; }
        [DataMember]
        public int BodyLength { get; set; }
        [DataMember]
        public int LastMessageId { get; set; }
        [DataMember]
        public int MaxItems { get; set; }
        
        /// <summary>
        /// This has no DataMember attribute, so it is not serialized, and both constructors reset
        /// it to zero.
        /// </summary>
        public int CallsCounter { get; set; } //times the request have been called
      
        public override string ToString()
        {
            var  sb = new StringBuilder();
            //-1 indicates all
            if (UserId>0)
                sb.AppendFormat("User id={0} and ", UserId);
            if (SourcesIds != null)
                sb.AppendFormat("FeedId in ({0}) and ", string.Join(",", SourcesIds));
            if (TopN > 0)
                sb.AppendFormat("TopN({0}) and ", TopN);
            if (!string.IsNullOrEmpty(SecSymbols))
                sb.AppendFormat("SecSymbols in ({0}) and ", SecSymbols);
            // DaysBack counts today, so 1 yields today's date and 3 yields the date two days ago.
            if (DaysBack > 0)
                sb.AppendFormat("PublishedDate >= '{0}' and ", DateTime.Now.Date.AddDays(-1 * (DaysBack - 1)));
            // Any state other than All prints Read=True only for Read and Read=False otherwise.
            if (ReadFilter != LanralinReadState.All)
                sb.AppendFormat("Read={0} and ", (ReadFilter == LanralinReadState.Read));
            if (!string.IsNullOrEmpty(FilterByString))
                sb.AppendFormat("(Title or description LIKE {0}) and ", FilterByString);
            //To ensure only new items is retrieved
            if (LastMessageId > 0)
                sb.AppendFormat("MesgId>{0} and ", LastMessageId);
            //Just to remove the last ' and '
            if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
                sb.Length--;
            // Every clause ends in "and ", so after the trailing space is dropped this strips
            // "and": "TopN(5) and " becomes "TopN(5) ". With no filters set, the builder is empty
            // and an empty string is returned.
            if (sb.Length >= 3)
                sb.Remove(sb.Length - 3, 3);
            return sb.ToString();
        }
        
    }

    #region Enums

    [DataContract(Namespace = "")]
    public enum LanralinMessageType
    {
        [EnumMember] 
        None = 0,
        /// <summary>
        /// This is an alias with the same value as None, 0, and it has no EnumMember attribute.
        /// </summary>
        Undefined = None,
        [EnumMember] 
        InfoPage,
        [EnumMember] 
        RSS,
        [EnumMember]
        Group,
        [EnumMember]
        Root,
        [EnumMember]
        Terminate
    }

    [DataContract(Namespace = "")]
    public enum LanralinMessageTextType
    {
        [EnumMember] 
        Text,
        [EnumMember] 
        Html,
        [EnumMember] 
        HtmlFooter
    }

    [DataContract(Namespace = "")]
    public enum LanralinMessageLevel
    {
        [EnumMember] 
        None,
        [EnumMember]  
        Low,
        [EnumMember]  
        Medium,
        [EnumMember] 
        High,
        [EnumMember] 
        VeryHigh,
        [EnumMember] 
        Immediate,
        /// <summary>
        /// This alias shares Immediate's value and has no EnumMember attribute.
        /// </summary>
        BigRedBar = Immediate
    }

    #endregion Enums
}
