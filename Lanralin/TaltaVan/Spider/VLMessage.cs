/*
 * Keeps a numbered text message in the base class's named, typed value store and writes it as a
 * fixed 67-byte ASCII record: "VL", a three-digit number, then the text.
 */
using System;
using System.Text;
using System.Net.Sockets;
using TaltaVan;
using TaltaVan.Spider;

namespace TaltaVan.Spider
{
	public class VLMessage : SpiderMessageBase
	{
		public Int32 MessageNumber
		{
			get { return (Int32) Get("MessageNumber"); }
			set { Set("MessageNumber", value, typeof(Int32)); }
		}
		public String MessageText
		{
			get { return (String) Get("MessageText"); }
			set { Set("MessageText", value, typeof(String)); }
		}

		public VLMessage() : base() {}

		internal VLMessage (String MessageNumber,
							String MessageText)
			: base()
		{
			// Blank text gives 0; other text must parse as Int32 or this throws.
			this.MessageNumber = MessageNumber.Trim().Length > 0 ? Int32.Parse(MessageNumber) : 0;
			this.MessageText   = MessageText;
		}
		public VLMessage (	Int32 MessageNumber,
							String MessageText)
			: base()
		{
			this.MessageNumber = MessageNumber;
			this.MessageText   = MessageText;
		}

		public byte[] Serialize()
		{
			const int size = 67;
			byte[] bytes = new byte[size];

			Encoding.ASCII.GetBytes("VL", 0, 2, bytes, 0);
			Encoding.ASCII.GetBytes(MessageNumber.ToString("D3"), 0, 3, bytes, 2);
			if (MessageText.Length > (size - 5))
				throw new Exception("MessageText too long: MessageText.Length ");
			// The text is right-aligned in the remaining 62 chars, so "HELLO" gets 57 leading
			// spaces; ASCII encoding turns any non-ASCII char into '?'.
			Encoding.ASCII.GetBytes(MessageText.PadLeft(size - 5), 0, (size - 5), bytes, 5);

			return bytes;
		}
	}
}
