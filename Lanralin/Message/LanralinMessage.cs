/*
 * Models one message as a serializable data contract. The full constructor fills every property,
 * works out the text direction from the body when the caller does not give it, and sets Level from
 * the message type through GetLevel. ToText, GetBodyAsHtml and GetShortDescription render the body
 * through TextMisc according to TextType, and Subject is converted from HTML to plain text
 * whenever it is assigned. Equals and GetHashCode compare identity, date and content fields.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Web;
using FensaVio;

namespace Lanralin.Message
{
    [DataContract(Namespace = "")]
    public class LanralinMessage
    {
        //#############################################################################
        #region Constructors

        public LanralinMessage(int id) : this(id, 0, null, LanralinMessageType.None, null, null)
        {
        }

        /// <summary>
        /// Chains with the full body flag set, Published left at DateTime.MinValue, Received set to
        /// the current time, no link and no given direction, so the direction is detected from the
        /// text.
        /// </summary>
        public LanralinMessage(int id, int sourceId, string sender, LanralinMessageType messageType, string subject,
                          string text)
            : this(id, sourceId, sender, messageType, subject, text, true, DateTime.MinValue, DateTime.Now, null, null)
        {
        }

        public LanralinMessage(int id, int sourceId, string sender, LanralinMessageType messageType, string subject, 
            string messageBody,
            bool containsFullBody, DateTime publishedDate, DateTime receivedDate, 
            Uri link,bool? IsRightToLeft, int hashCode = 0, LanralinMessageTextType textType = LanralinMessageTextType.Html)
        {
            Id = id;
            SourceId = sourceId;
            Sender = sender;
            MessageType = messageType;
            HashCode = hashCode;
            // Goes through the Subject setter, so HTML in the subject is stripped before it is
            // stored.
            Subject = subject;
            ContainsFullBody = containsFullBody;
            MessageBody = messageBody;
            Received = receivedDate;
            Published = publishedDate;
            Link = link;
            HashCode = hashCode;
            m_RightToLeft = IsRightToLeft;
            // Detection runs only when no direction was passed and there is a body; otherwise the
            // field can stay null, and the RightToLeft getter later falls back to true.
            if(!m_RightToLeft.HasValue && !string.IsNullOrEmpty(MessageBody))
            {
                m_RightToLeft = FensaVio.Misc.ContainsHebrew(MessageBody);
            }

            TextType = textType;
            // Level is fixed from the type at construction; because Level has a public setter,
            // callers can still override it afterwards.
            Level = GetLevel(messageType);
        }

        #endregion Constructors

        //#############################################################################
        #region Properties\Members

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int SourceId { get; private set; }

        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public LanralinMessageType MessageType { get; private set; }

        [DataMember]
        public LanralinMessageTextType TextType { get; private set; }

        private string m_Subject;

        [DataMember]
        public string Subject
        {
            get
            {
                // Null or empty stored subjects read back as the NoSubjectMessage placeholder, so
                // this getter never returns null or empty.
                if (string.IsNullOrEmpty(m_Subject)) return NoSubjectMessage;
                return m_Subject;
            }
            set
            {
                // Skips the conversion when the incoming value equals the text already stored; a
                // null value is stored as an empty string because HtmlToText maps null to empty.
                if (m_Subject != null && m_Subject.Equals(value)) return;

                m_Subject = TextMisc.HtmlToText(value);
            }
        }

        [DataMember]
        public string MessageBody { get; private set; }

        [DataMember]
        public bool ContainsFullBody { get; private set; }

        /// <summary>
        /// With EmitDefaultValue false, a DateTime.MinValue date is left out of the serialized
        /// output, for example the Published value set by the six-argument constructor.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DateTime Received
        {
            get;set;
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DateTime Published { get; set; }
      
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DateTime FirstPublished { get; set; }

        [DataMember]
        public LanralinMessageLevel Level { get; set; }

        [DataMember]
        public Uri Link { get; set; }  
        [DataMember]
        public bool Read
        {
            get; set;
        }
       
        [DataMember]
        public string RelatedItems { get; set; } 

        private bool? m_RightToLeft;
        [DataMember]
        public bool RightToLeft
        {
            get
            {
                // An unknown direction becomes right-to-left, and that value is stored so later
                // reads keep it.
                if (!m_RightToLeft.HasValue)
                {
                    m_RightToLeft = true;
                }

                return m_RightToLeft.Value;
            }
            set { m_RightToLeft = value; }
        }
       

        /// <summary>
        /// Returns null when len is zero or negative and an empty string when there is no text.
        /// Otherwise it cuts the ToText output to len characters and adds "...", so "abcdefg" with
        /// len 5 gives "abcde...".
        /// </summary>
        public string GetShortDescription(int len = 100)
        {
            if (len <= 0)
                return null;

            var t = ToText();
            if(string.IsNullOrEmpty(t))
                return string.Empty;
            
            if (t.Length > len)
            {
                return string.Format("{0}...", t.Substring(0, len));
            }

            return t;
        }

        #endregion Properties\Members
        /// <summary>
        /// Set only from the constructor argument; it is separate from the GetHashCode override.
        /// </summary>
        public int HashCode { get; set; }
        public char HashMode { get; set; }
        public string RashamId { get; set; }
        //#############################################################################

        #region Member functions\

        public const string ShowFullMessageHeb = "הצג ידיעה במלואה";
        private const string NoSubjectMessage = "ללא כותרת";

        public string ToText()
        {
            if (string.IsNullOrEmpty(MessageBody))
                return string.Empty;

            // Text bodies are returned as they are; any other text type is treated as HTML and
            // stripped to plain text.
            return TextType == LanralinMessageTextType.Text ? MessageBody : TextMisc.HtmlToText(MessageBody);
        }

        public string GetBodyAsHtml()
        {
            if (string.IsNullOrEmpty(MessageBody))
                return string.Empty;

            // Non-text bodies are assumed to be HTML already and are returned unchanged.
            if (TextType != LanralinMessageTextType.Text) 
                return MessageBody;

            var body = MessageBody;
            if (Link != null)
            {
                // The link address is attribute-encoded before it goes into href, and
                // ShowFullMessageHeb is used as the link text.
                body =
                string.Format(
                    "{0}<br><div align=\"right\"><a href=\"{1}\">{2}</a></div>", 
                    body, HttpUtility.HtmlAttributeEncode(Link.ToString()), ShowFullMessageHeb);
            }

            var dir = string.Format("{0} - {1}", Sender, Subject);
            // Wraps the body in a full HTML document titled "Sender - Subject", with its direction
            // taken from RightToLeft.
            return TextMisc.TextToHtmlDoc(dir, body, RightToLeft);
        }

        /// <summary>
        /// InfoPage maps to VeryHigh and None maps to None; every other type maps to Medium.
        /// </summary>
        public static LanralinMessageLevel GetLevel(LanralinMessageType messageType)
        {
            switch (messageType)
            {
                case LanralinMessageType.InfoPage:
                    return LanralinMessageLevel.VeryHigh;
                case LanralinMessageType.None:
                    return LanralinMessageLevel.None;
                default:
                    return LanralinMessageLevel.Medium;
            }
        }
        /// <summary>
        /// Equality uses Id, both dates, Subject and a null-aware body comparison; SourceId, Sender
        /// and the remaining fields are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as LanralinMessage;
            if (obj == null || other == null )
                return false;

            if (Id.Equals(other.Id)  && Published.Equals(other.Published) && Received.Equals(other.Received) && Subject.Equals(other.Subject) 
                && ((MessageBody != null && MessageBody.Equals(other.MessageBody)) || (MessageBody == null && other.MessageBody == null))
                )
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            int h;
             // Combines the fields with XOR; because Subject always reads back non-empty, the
             // subject check below always adds it to the hash.
             h =  SourceId.GetHashCode() 
                 ^ Id.GetHashCode() 
                 ^ Published.GetHashCode() 
                 ^ Received.GetHashCode();

            if (!string.IsNullOrEmpty(Subject))
            {
                h ^= Subject.GetHashCode();
            }
            if (!string.IsNullOrEmpty(MessageBody))
            {
                h ^= MessageBody.GetHashCode();
            }
            return h;
        }

        #endregion Member functions
    }
}
