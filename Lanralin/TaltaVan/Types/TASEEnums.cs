using System;

namespace TaltaVan.Types
{
    public enum LastRecordIndicator
    {
        LastRecord,
        SingleRecord,
        AllOtherRecords,
        // the provider's name for the last record of the trading day's list
        LastRecordInTradingDay = LastRecord
    }

    public enum PriceCode
    {
        TheoreticalPrice,
        OpeningPrice,
        ClosingAuctionPrice,
        ClosingPrice,
        // a price of the continuous trading stage: no feed letter maps to it (TASEPriceCode)
        ContinuousTrading
    }

    public enum RetransmissionCode
    {
        None,
        Retransmitted,
        CancelledOrFixed
    }

    /// <summary>
    /// Type of the underlying asset of a derivative (FA, FP): an exchange index or a currency, whose
    /// security code the provider looks up in its tables (code 1 is an index).
    /// </summary>
    public enum AssetType
    {
        TASEIndex = 1,
        Currency = 2
    }

    /// <summary>
    /// Underlying asset types whose asset id is itself the security code.
    /// </summary>
    public enum AssetType2
    {
        InterbankFXpair = 3,
        FXcash = 4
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
