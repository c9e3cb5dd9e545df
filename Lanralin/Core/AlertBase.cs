/*
 * Holds the shared data of an alert: id, template, item, creation and occurrence times, message,
 * caption and action list, all serialized as data members. CopyTo either copies only the message
 * and occurrence time (onlyData) or also the identifying fields; the copy constructor uses the
 * full form. Equals compares the identity fields and the actions but not Message, OccurTime,
 * ItemId or LastRefreshTime. GetHashCode uses Id alone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class AlertBase
    {
        //for serializing
        protected AlertBase()
        { }
        protected AlertBase(String templateId, int id, String itemId)
        {
            TemplateId = templateId;
            Id = id;
            // Taken from the local clock. Equals compares Created, so two alerts built separately
            // from the same data are unequal until one copies the other's Created.
            Created = DateTime.Now;
            // An empty itemId leaves ItemId null, so null and empty inputs end up the same.
            if (!String.IsNullOrEmpty(itemId))
                ItemId = itemId;
        }
        protected AlertBase(AlertBase alert)
        {
            // Uses the full copy. LastRefreshTime is not part of CopyTo, so it starts at its
            // default here.
            alert.CopyTo(this);
        }
        #region Properties
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public DateTime Created { get; set; }
        [DataMember]
        public String ItemId { get; set; }
        [DataMember]
        public String TemplateId { get; set; }
        [DataMember]
        public List<AlertActionInfo> ActionsList { get; set; }
        [DataMember]
        public DateTime? OccurTime { get; set; }
        [DataMember]
        public String Message { get; set; }
        
        [DataMember]
        public DateTime LastRefreshTime { get; set; }
        [DataMember]
        public String BaseCaption { get; set; }

        #endregion
        
        public virtual void CopyTo(AlertBase alert, bool onlyData = false)
        {
            if (alert == null) return;
            
            alert.Message = Message;
            alert.OccurTime = OccurTime;
            // With onlyData, an existing alert takes the new content but keeps its own id,
            // template, item, creation time, caption and actions.
            if (onlyData) return;
            
            alert.Id = Id;
            alert.TemplateId = TemplateId;
            alert.ItemId = ItemId;
            alert.Created = Created;
            alert.BaseCaption = BaseCaption;
            // The new list holds the same AlertActionInfo objects, so later adds and removes stay
            // separate while the elements are shared. A null source list leaves the target's list
            // as it was.
            if (ActionsList != null)
                alert.ActionsList = new List<AlertActionInfo>(ActionsList);
        }
        #region Overrides Compare Functions
        public override bool Equals(object obj)
        {
            AlertBase alert = obj as AlertBase;
            if (alert == null) return false;

            if (Id != alert.Id) return false;
            // TemplateId must be non-null on this instance or this call throws.
            if (!TemplateId.Equals(alert.TemplateId)) return false;
            if (!Created.Equals(alert.Created)) return false;
            if (!String.Equals(BaseCaption, alert.BaseCaption)) return false;
            
            // A null list equals only a null list. Otherwise the lists must match in count and,
            // position by position, in action equality.
            if ((ActionsList == null) != (alert.ActionsList == null)) return false;
            if ((ActionsList != null) && (alert.ActionsList != null))
            {
                if (ActionsList.Count != alert.ActionsList.Count) return false;
                for (int i = 0; i < ActionsList.Count; ++i)
                    if (!ActionsList[i].Equals(alert.ActionsList[i])) return false;
            }
            
            return true;
        }

        /// <summary>
        /// Matches Equals, because equal alerts must share Id.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        [XmlIgnore]
        public String OccurTimeString
        {
            get
            {
                if (!OccurTime.HasValue) return String.Empty;
                // For an occurrence today at 14:05:09 this gives "14:05:09"; on any other day the
                // date is prepended as d/M/yy. The separators follow the current culture.
                return (OccurTime.Value.Date.Equals(DateTime.Now.Date)) ?
                    OccurTime.Value.ToString("HH:mm:ss") :
                    OccurTime.Value.ToString("d/M/yy HH:mm:ss");
            }
        }
        #endregion

        /// <summary>
        /// Gives "(time) message", with empty parentheses when there is no occurrence time.
        /// </summary>
        public override string ToString()
        {
            return String.Format("({0}) {1}", OccurTimeString, Message);
        }
    }
}
