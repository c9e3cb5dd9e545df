/*
 * Event data that carries one Alert to handlers; the alert is set at construction and only read
 * afterwards.
 */
using System;
using Lanralin.Core;

namespace Lanralin.SpreadSheet
{
    public class AlertEventArgs : EventArgs
    {
        private Alert m_Alert;

        public AlertEventArgs(Alert alert)
        {
            m_Alert = alert;
        }

 
        public Alert Alert
        {
            get { return m_Alert; }
        }
    }
}
