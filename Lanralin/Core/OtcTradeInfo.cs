/*
 * Plain data-contract record of one trade in an Item: time, rate, volume and a Maxed flag, with no
 * logic of its own.
 */
using System;
using System.Runtime.Serialization;


namespace Lanralin.Core
{
	[DataContract(Namespace = "")]
	public class OtcTradeInfo
	{
		[DataMember]
		public DateTime Time { get; set; }
		[DataMember]
		public Item Item { get; set; }
		[DataMember]
		public double Rate { get; set; }
		[DataMember]
		public double Volume { get; set; }
		[DataMember]
		public Boolean Maxed { get; set; }


	}
}
