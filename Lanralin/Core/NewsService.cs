/*
 * Declares a news contract over HTTP GET and the TradeStage flags. Its three operations take the
 * session as sid=, not the session= used in the sibling contracts, and answer in wrapped JSON.
 * TradeStage packs the stages into one byte, and the names after OPENING alias earlier values.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;


using Lanralin.Core;

namespace Lanralin.Core
{
    [ServiceContract(Namespace = "solvelin")]
    public interface INewsService
    {
        [OperationContract()]
        [WebGet(
            UriTemplate = "getinfopage?sid={sid}&pageid={pageId}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        InfoPage GetInfoPage(String sid, String pageId);

        [OperationContract()]
        [WebGet(
            UriTemplate = "GetNewsPagesPath?sid={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String GetNewsPagesPath(String sid);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getmsggroup?sid={sid}&pageid={pageId}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        MsgGroup GetMsgGroup(String sid, String pageId);
    }

    [Flags]
    public enum TradeStage : byte
    {
        /// <summary>
        /// NONE is 0, so HasFlag(NONE) is true for every value; test stages against the nonzero
        /// bits instead.
        /// </summary>
        [EnumMember]
        NONE = 0x00,
        [EnumMember]
        THEORETIC = 0x01,
        [EnumMember]
        OPEN = 0x02,
        [EnumMember]
        TRADE = 0x04,
        [EnumMember]
        VOLCLOSE = 0x08,
        [EnumMember]
        CLOSE = 0x10,
        [EnumMember]
        END = 0x20,
        [EnumMember]
        BASE = 0x40,
        /// <summary>
        /// Auto is the top bit of the byte and is kept apart from the stage bits.
        /// </summary>
        [EnumMember]
        Auto = 0x80,
        /// <summary>
        /// All is 0xFF with the Auto bit 0x80 cleared, which leaves 0x7F, and FullSession takes
        /// that value. So (s &amp; All) == s fails for any s that carries Auto.
        /// </summary>
        [EnumMember]
        All = 0xff & ~Auto,
        /// <summary>
        /// The opening stage as the trade service labels it apart from OPEN, which it labels as
        /// trading: the theoretic and open bits together.
        /// </summary>
        OPENING = THEORETIC | OPEN,
        // Names that callers use for the stages above.
        Undefined = NONE,
        N_A = NONE,
        Theoretic = THEORETIC,
        THEORITICAL = THEORETIC,
        PreOpening = THEORETIC,
        Open = OPEN,
        Opening = OPEN,
        Trade = TRADE,
        REGULAR = TRADE,
        Session = TRADE,
        Normal = TRADE,
        Ranger = TRADE,
        RangerMiss = TRADE,
        RangerLevel = TRADE,
        RangerMissLevel = TRADE,
        NextLevel = TRADE,
        NearLevel = TRADE,
        VolClose = VOLCLOSE,
        SUBMISSION = VOLCLOSE,
        Close = CLOSE,
        CLOSE_TRADE = CLOSE,
        End = END,
        END_OF_DAY = END,
        Base = BASE,
        FullSession = All,
    }

}
