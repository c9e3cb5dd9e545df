/*
 * Holds a caption and a URL as settable properties, both set by the constructor.
 */
using Lanralin;

namespace Solvelin.Ace.M2k
{
	public class SMMessage
	{
		public string Caption { get; set; }
		public string Url { get; set; }

		public SMMessage(string caption, string url)
		{
			this.Caption = caption;
			this.Url = url;
		}
	}
}
