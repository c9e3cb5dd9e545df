/*
 * Holds the DataContract shapes of a messages reply and converts them into LanralinMessagesResult
 * and LanralinMessage objects. ToLanralinMessagesResult copies Error and Kind and then converts
 * each LanralinMessageHttp in order. Each message parses its three date strings through
 * DateTimeJsonParser and builds a Uri from Link only when Link passes an http/https pattern test.
 * A message whose conversion throws is replaced by an empty placeholder instead of being lost.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanralin.Core;
using Lanralin.CoreClient.Http;
using Lanralin.Message;

namespace Lanralin.Http
{
    [DataContract(Namespace = "")]
    public class LanralinMessagesResultHttp
    {
        public const string ErrorRequestId = "!error!RssReqId";


        [DataMember]
        public string Error { get; set; }
        
        [DataMember]
        public LanralinRssResultKind Kind { get; set; }

        [DataMember]
        public List<LanralinMessageHttp> Messages { get; set; }


        public LanralinMessagesResult ToLanralinMessagesResult()
        {
            LanralinMessagesResult res = new LanralinMessagesResult();
            res.Error = Error;
            res.Kind = Kind;
            // Messages on the result is a non-null list in every case, and it is left empty when
            // the reply carried none.
            res.Messages = new List<LanralinMessage>();
            if(Messages  == null)
            {
                return res;
            }

            // Conversion failures become placeholders inside ToLanralinMessage, so the result
            // keeps one entry per reply message and preserves their order.
            for (int i = 0; i < Messages.Count; i++)
            {
                res.Messages.Add(Messages[i].ToLanralinMessage());
            }


            return res;


            
        }
    }

    public class LanralinMessageHttp
    {
        [DataMember]
        public bool RightToLeft { get; set; }

      
        

        [DataMember]
        public string RelatedItems { get; set; }

        [DataMember]
        public bool Read { get; set; }

        [DataMember]
        public string Link { get; set; }

        [DataMember]
        public LanralinMessageLevel Level { get; set; }



        /// <summary>
        /// These dates are optional strings that are left out of serialized output when null;
        /// ToLanralinMessage parses them later.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string FirstPublished { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Published { get; set; }
       
         [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Received { get; set; }

        [DataMember]
        public bool ContainsFullBody 
        {
            get; set;
        }
        
        [DataMember]
        public string MessageBody 
        {
            get; set;
        }


        [DataMember]
        public LanralinMessageTextType TextType
        {
            get; set;
        }

        [DataMember]
        public LanralinMessageType MessageType 
        {
            get; set;
        }

        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public int SourceId
        {
            get; set;
        }

        [DataMember]
        public int Id { get; set; }
       
        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// Missing or unparsable dates become DateTime.MinValue instead of failing the message.
        /// </summary>
        public LanralinMessage ToLanralinMessage()
        {
            try
            {

                DateTime published;
                // The ?? "" turns null into text that DateTimeJsonParser rejects, so a missing
                // date ends up as MinValue.
                if(!DateTimeJsonParser.TryParse(Published??"", out published))
                {
                    published = DateTime.MinValue;       
                }

                DateTime received;
                if(!DateTimeJsonParser.TryParse(Received??"", out received))
                {
                    received = DateTime.MinValue;       
                }
                

                DateTime firstPublished;
                if(!DateTimeJsonParser.TryParse(FirstPublished??"", out firstPublished))
                {
                    firstPublished = DateTime.MinValue;       
                }

                Uri link = null;
                // A link that fails the pattern leaves link null. A link that passes but is not a
                // valid absolute URI makes new Uri throw, and the catch below handles that.
                if((this.Link??"") == (rx_i)@"^\s*http(s)?") 
                {
                    link = new Uri(this.Link);
                }



                // RelatedItems, Read, Level and FirstPublished are not constructor parameters, so
                // the initializer sets them after construction; "Level = Level" copies this
                // object's Level.
                var msg = new LanralinMessage(this.Id, this.SourceId, this.Sender, this.MessageType, this.Subject, this.MessageBody,
                    this.ContainsFullBody, published, received, link, this.RightToLeft, 0, this.TextType)
                {
                    RelatedItems = this.RelatedItems,
                    Read = this.Read,
                   Level = Level,
                   FirstPublished = firstPublished
                   
                };

                return msg;


            }
            catch(System.Exception ex)
            {
                Logger.WriteLine($"");
            }



            // Reached only after an exception, this returns new LanralinMessage(0) so that callers
            // always receive an object.
            return new LanralinMessage(0);

        }

       
    }

       
    
}
