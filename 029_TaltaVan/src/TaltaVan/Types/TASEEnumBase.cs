using System;

namespace TaltaVan.Types
{
    public enum LastRecordIndicator
    {
        LastRecord,
        SingleRecord,
        AllOtherRecords
    }

    public enum PriceCode
    {
        TheoreticalPrice,
        OpeningPrice,
        ClosingAuctionPrice,
        ClosingPrice
    }

    public enum RetransmissionCode
    {
        None,
        Retransmitted,
        CancelledOrFixed
    }

    [Serializable]
    public class TASELastRecordIndicator : TASEEnumBase<LastRecordIndicator>
    {
        /// <summary>
        /// The static constructor registers the one-letter feed codes with the shared generic base
        /// before any instance is parsed; a blank code stands for every record that is neither last
        /// nor single.
        /// </summary>
        static TASELastRecordIndicator()
        {
            TASEEnumBase<LastRecordIndicator>.AddValues("E", LastRecordIndicator.LastRecord);
            TASEEnumBase<LastRecordIndicator>.AddValues("S", LastRecordIndicator.SingleRecord);
            TASEEnumBase<LastRecordIndicator>.AddValues(" ", LastRecordIndicator.AllOtherRecords);
        }

        public TASELastRecordIndicator()
        {
        }

        public TASELastRecordIndicator(String p)
            : base(p)
        {
        }

        public TASELastRecordIndicator(LastRecordIndicator p)
            : base(p)
        {
        }
    }

    [Serializable]
    public class TASEPriceCode : TASEEnumBase<PriceCode>
    {
        static TASEPriceCode()
        {
            // "E" maps to ClosingPrice here but to LastRecord in the last-record indicator, so the
            // same letter is read differently by each field type.
            TASEEnumBase<PriceCode>.AddValues("P", PriceCode.TheoreticalPrice);
            TASEEnumBase<PriceCode>.AddValues("O", PriceCode.OpeningPrice);
            TASEEnumBase<PriceCode>.AddValues("C", PriceCode.ClosingAuctionPrice);
            TASEEnumBase<PriceCode>.AddValues("E", PriceCode.ClosingPrice);
        }

        public TASEPriceCode()
        {
        }

        public TASEPriceCode(String p)
            : base(p)
        {
        }

        public TASEPriceCode(PriceCode p)
            : base(p)
        {
        }
    }

    [Serializable]
    public class TASERetransmissionCode : TASEEnumBase<RetransmissionCode>
    {
        static TASERetransmissionCode()
        {
            // A blank code means the record is a normal first transmission.
            TASEEnumBase<RetransmissionCode>.AddValues(" ", RetransmissionCode.None);
            TASEEnumBase<RetransmissionCode>.AddValues("R", RetransmissionCode.Retransmitted);
            TASEEnumBase<RetransmissionCode>.AddValues("C", RetransmissionCode.CancelledOrFixed);
        }

        public TASERetransmissionCode()
        {
        }

        public TASERetransmissionCode(String p)
            : base(p)
        {
        }

        public TASERetransmissionCode(RetransmissionCode p)
            : base(p)
        {
        }
    }

}
