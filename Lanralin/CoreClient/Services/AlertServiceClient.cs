/*
 * WCF proxy for the alert service: ClientBase builds Channel from the binding and endpoint given
 * to the constructor, and each method forwards its arguments unchanged to the same-named operation
 * on Channel and returns its result. Every call takes sid first, and no method catches exceptions,
 * so communication and service faults reach the caller.
 */
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;
using System;

namespace Lanralin.CoreClient.Services
{
    public class AlertServiceClient : ClientBase<IAlertService>, IAlertService
    {

        public AlertServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public string GetProperty(string sid, string prop)
        {
            return Channel.GetProperty(sid, prop);
        }

        public Core.AlertsOccurred  GetAlertsOccurred(string sid, DateTime lastRequest)
        {
            return Channel.GetAlertsOccurred(sid, lastRequest);
        }

        public Alert GetAlert(string sid, string alertId, bool refreshData)
        {
            return Channel.GetAlert(sid, alertId, refreshData);
        }

        public Core.Alert ResetAlertData(string sid, string alertXml)
        {
            return Channel.ResetAlertData(sid, alertXml);
        }

        public Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams)
        {
            return Channel.RefreshAlertToEdit(sid, alertXml, refreshParams);
        }

        public Core.Alert[] GetAlerts(string sid, string item, bool refreshData)
        {
            return Channel.GetAlerts(sid, item, refreshData);
        }

        public Core.Alert[] GetAlertsToEdit(string sid, string item)
        {
            return Channel.GetAlertsToEdit(sid, item);
        }

        public AlertTemplateInfo[] GetAlertsTemplates(string sid, string item)
        {
            return Channel.GetAlertsTemplates(sid, item);
        }

        public Core.Alert CreateAlert(string sid, string templateId, string item)
        {
            return Channel.CreateAlert(sid, templateId, item);
        }

        public string ModifyAlert(string sid, string alertXml)
        {
             return Channel.ModifyAlert(sid, alertXml);
        }

        /// <summary>
        /// DeleteAlert takes the alert id as an int, whereas GetAlert takes it as a string;
        /// ModifyAlert and DeleteAlert both return the service's reply string unparsed.
        /// </summary>
        public string DeleteAlert(string sid, int alertId)
        {
              return Channel.DeleteAlert(sid, alertId);
        }
    }
}
