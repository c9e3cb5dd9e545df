/*
 * Carries a batch of alerts to show together with their latest occurrence time.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class AlertsOccurred
    {
        [DataMember]
        public AlertToShow[] Alerts;
        [DataMember]
        public DateTime MaxOccurredTime;

        public AlertsOccurred()
        {
            // MinValue means no occurrence is recorded yet, so any real time compares later.
            MaxOccurredTime = DateTime.MinValue;
        }
    }
}
