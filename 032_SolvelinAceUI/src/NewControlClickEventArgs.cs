using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Carries the description of the control chosen from the panel to NewControlClick handlers.
    /// </summary>
    public class NewControlClickEventArgs: EventArgs
	{
        private IxnelixControlDescription m_IxnelixControlDescription;

        public NewControlClickEventArgs(IxnelixControlDescription aceControlDescription)
		{
            this.m_IxnelixControlDescription = aceControlDescription;
		}

        public IxnelixControlDescription IxnelixControlDescription
		{
			get {return this.m_IxnelixControlDescription;}
		}
	}
}
