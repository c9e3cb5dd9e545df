/*
 * Holds a copy of an alert prepared for display, with the display time and pause and cluster
 * flags. FullMessage prefixes the display time to the occurrence time and message.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
	public class AlertToShow : AlertBase
    {
        #region initialization
        public AlertToShow(Alert alert, DateTime displayTime )
            : base(alert)
        {
            DisplayTime = displayTime;
			IsClusterAlert = alert.IsClusterAlert;
        }
        #endregion
        
        #region Properties
        [DataMember]
        public DateTime DisplayTime { get; set; }
		[DataMember]
		public bool InPauseDisplay { get; set; }
		[DataMember]
		public bool IsClusterAlert { get; set; }
        [XmlIgnore]
		public String FullMessage
		{
			get
			{
				// Example: "14:05:09 - (14:00:00) text ", including the trailing space.
				return String.Format("{0:HH:mm:ss} - ({1}) {2} ", 
                    DisplayTime, OccurTimeString, Message);
			}
		}
    #endregion
    }
}
