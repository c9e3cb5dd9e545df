/*
 * Event data that carries one MziControlDescription, set at construction and read-only afterwards.
 */
using System;

namespace Solvelin.Ace.UI
{
    public class NewControlClickEventArgs: EventArgs
	{
        private MziControlDescription m_MziControlDescription;

        public NewControlClickEventArgs(MziControlDescription aceControlDescription)
		{
            this.m_MziControlDescription = aceControlDescription;
		}

        public MziControlDescription MziControlDescription
		{
			get {return this.m_MziControlDescription;}
		}
	}
}
