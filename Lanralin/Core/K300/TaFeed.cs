using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.Core;


namespace Lanralin.Core.K300
{
	/// <summary>
	/// Callback interface through which the K300 server notifies its clients.
	/// </summary>
	/// <remarks>
	/// The only notification the server has for its clients is to call the 'ITaFeedNotify'.Update method
	/// supplied by the client while calling 'SendParams'.
	/// so a client can expect to receive an update from the TaFeed server in two situations only:
	/// 
	/// 1. on request from the client itself in the 'SendParams' method.
	/// 2. when they arrive from the exchange server while updating
	/// </remarks>
	public interface ITaFeedNotify
	{
		/// <summary>
		/// resetTable tells the client whether to drop its current table before applying the given
		/// cells.
		/// </summary>
		void Update(CellData[] updatedCells, bool resetTable);
        /// <summary>
        /// Carries back the same pingID passed to ITaFeed.Ping, so a client can match each reply to
        /// its request.
        /// </summary>
        void PingReply(int pingID);
	}

	/// <summary>
	/// Interface of the object used by a client to connect to the bureau.
	/// </summary>
	/// <remarks>
	/// Vendor code will be wrapped in a class that implements this interface, so the
	/// client won't have to know vendor
	/// specific code.
	/// Each vendor may return a different object that implements TaFeedRemoteFactory.
	/// </remarks>
	public interface ITaFeedRemoteFactory
	{
        /// <summary>
        /// returns information about the K300 server
        /// </summary>
        /// <returns></returns>
        ServerStatus GetServerInfo();
        /// <summary>
        /// called to open a connection with the K300 server.
        /// </summary>
        /// <returns></returns>
		ITaFeed GetITaFeed();
    }
	/// <summary>
	/// Interface, representing the remote TaFeed object.
	/// </summary>
	public interface ITaFeed
	{
        /// <summary>
        /// Set and transmits the subscription parameters.
        /// 
        /// </summary>
        /// <param name="secs">list of securities to be subscribed to</param>
        /// <param name="fields">list of columns fields to be subscribed to</param>
        /// <param name="nfy">to be called when new data arrives</param>
		void SendParams(List<int> secs, List<TAFeedField> fields, ITaFeedNotify nfy);
        /// <summary>
        /// returns the last trade price of a security belonging to this userss subscription
        /// </summary>
        /// <param name="seccode"></param>
        /// <returns></returns>
		decimal GetLastRate(int seccode);
        /// <summary>
        /// The reply arrives on ITaFeedNotify.PingReply with this same pingID.
        /// </summary>
        void Ping(int pingID);
    }


    /// <summary>
    /// Struct with the basic information about the K300 server
    /// </summary>
    [Serializable]
    public struct ServerStatus
    {
        /// <summary>
        /// K300 server connection status with the stock exchange server
        /// </summary>
        public bool ConnectedToTase;
        /// <summary>
        /// true if connected and can serve clients
        /// </summary>
        public bool CanServeClients;
        /// <summary>
        /// current server version
        /// </summary>
        public Version ServerVersion;
        /// <summary>
        /// current server name
        /// </summary>
        public String ServerName;
        /// <summary>
        /// IP address of the client connecting to the K300 server
        /// </summary>
        public System.Net.IPAddress ClientIPAddress;
	}

    /// <summary>
    /// This enum defines all the fields we currently support.
    /// </summary>
    public enum TAFeedField
    {
        /// <summary>
        /// FieldIdAttr gives each field its external identifier; members without the attribute have
        /// none declared here.
        /// </summary>
        [FieldIdAttr("symbol")]
        SecCode,
        [FieldIdAttr("marketid")]
        MarketID,
        [FieldIdAttr("name_heb")]
        NameHeb,
        [FieldIdAttr("official_symbol_heb")]
        SymbHeb,
        [FieldIdAttr("name_eng")]
        NameEnglish,
        [FieldIdAttr("official_symbol_eng")]
        SymbEnglish,
        /// <summary>
        /// These lowercase members keep the names they have; they carry no identifier attribute.
        /// </summary>
        name,
        names_full,
        Type,
        SubType,
        Sector,
        SubSector,
        DerivativeType,
        InTA125,
        InTA35,
        [FieldIdAttr("min_size_rezef")]
        MinOrderSize,
        [FieldIdAttr("max_size_rezef")]
        MaxOrderSize,
        [FieldIdAttr("min_open_rate")]
        MinOpen,
        [FieldIdAttr("max_open_rate")]
        MaxOpen,
        [FieldIdAttr("low")]
        LowTradePrice,
        [FieldIdAttr("high")]
        HighTradePrice,
        //Theoretical open price.
        [FieldIdAttr("base")]
        Base,
        //Security status. Bursa calls this "Suspension indicator due to incoming issue"
        SecStatusCode,
        //Expiration date of a derivative - internal use
        [FieldIdAttr("internal_expiration_date_bursa")]
        ExpirationDateTASE,
        AdjustIndicator,
        ExactExpirationDateTASE,
        [FieldIdAttr("internal_underlyine_mult")]
        VolumeMultiplicationFactor,
        VolumeCalculatingCode,
        [FieldIdAttr("internal_exercise_price")]
        Strike,
        MarketMakerType,

        /// <summary>
        /// Book depth is five levels on each side, with a price field and a matching volume field
        /// per level.
        /// </summary>
        [FieldIdAttr("bid")]
        Bid1,
        [FieldIdAttr("bid2")]
        Bid2,
        [FieldIdAttr("bid3")]
        Bid3,
        [FieldIdAttr("bid4")]
        Bid4,
        [FieldIdAttr("bid5")]
        Bid5,
        [FieldIdAttr("bidq")]
        Bid1Volume,
        [FieldIdAttr("bidq2")]
        Bid2Volume,
        [FieldIdAttr("bidq3")]
        Bid3Volume,
        [FieldIdAttr("bidq4")]
        Bid4Volume,
        [FieldIdAttr("bidq5")]
        Bid5Volume,

        VolumeBidAtMarket,
        [FieldIdAttr("ask")]
        Ask1,
        [FieldIdAttr("ask2")]
        Ask2,
        [FieldIdAttr("ask3")]
        Ask3,
        [FieldIdAttr("ask4")]
        Ask4,
        [FieldIdAttr("ask5")]
        Ask5,
        [FieldIdAttr("askq")]
        Ask1Volume,
        [FieldIdAttr("askq2")]
        Ask2Volume,
        [FieldIdAttr("askq3")]
        Ask3Volume,
        [FieldIdAttr("askq4")]
        Ask4Volume,
        [FieldIdAttr("askq5")]
        Ask5Volume,
        VolumeAskAtMarket,
        [FieldIdAttr("lasttraderate")]
        LastTradeRate,
        // time of last trade in bursa
        [FieldIdAttr("lasttradetime")]
        LastTradeTime,
        /// <summary>
        /// Separate from ChangePercentage, which carries its own "percentchange" identifier.
        /// </summary>
        ChangePercentageTase,
        // change from closingprice
        [FieldIdAttr("change")]
        Change,
        // change from closingprice in percents
        [FieldIdAttr("percentchange")]
        ChangePercentage,
        [FieldIdAttr("tase_yield_base")]
        YieldBase,
        [FieldIdAttr("last_trans_size")]
        LastVolume,
        [FieldIdAttr("volume")]
        Volume,
        [FieldIdAttr("value")]
        MonetaryVolume,
        [FieldIdAttr("tradescount")]
        TradesNumber,
        PrevTradesNumber,
        [FieldIdAttr("jumbo")]
        JumboCode,
        MarketStatusCode,
        [FieldIdAttr("trade_status_stop")]
        TradeSuspensionCode,
        TradeSuspension,
        TradeSuspensionTime,
        // opening price
        [FieldIdAttr("open")]
        Open,
        Close,
        // theoretic or real
        PriceCode,
        [FieldIdAttr("open_vol")]
        OpenVolume,
        [FieldIdAttr("close_vol")]
        CloseVolume,
        [FieldIdAttr("reopen_vol")]
        ReopenVol,
        /// <summary>
        /// BaseYield has no identifier attribute, while YieldBase above maps to "tase_yield_base";
        /// the two are distinct members.
        /// </summary>
        BaseYield,
        CompoundInterest,
        [FieldIdAttr("open_pos")]
        OpenInterest,
        [FieldIdAttr("open_pos_pcg")]
        OpenInterestPercentage,
        [FieldIdAttr("updatetime")]
        UpdateTime,
        [FieldIdAttr("last")]
        Last,
        PrevTrade,
        PrevPrevTrade,
        CurrencyType,
        CompanyNumber,
        [FieldIdAttr("internal_isin")]
        ISINCode,
        NewOptionIndicator,
        UnderlyingAssetCode,
        UnderlyingAssetType,
        UnderlyingAssetId,
        [FieldIdAttr("commodity_code")]
        UnderlyingAssetSymbol,
        DualRegisteredCode,
        NewSecurityIndicator,
        MaintenanceListIndicator,
        ExCode,
        ExDescription,
        MinCont,
        MaxCont,
        [FieldIdAttr("tase_yield_last")]
        TaseYieldLast,
        IndexName,
        IndexCode,
        IndexType,
        IndexNumerator,
        IndexValue,
        IndexCalcTime,
        ExchangeCode,
        TotalVolumeMonetaryGainers,
        TotalVolumeMonetaryLosers,
        TotalVolumeMonetaryUnchanged,
        NumberOfSecuritiesGainers,
        NumberOfSecuritiesLosers,
        NumberOfSecuritiesUnchanged,
        SystemTime,
        NextDayStatus,
        OptionExpirationDate,
        OptionFinalPriceAtExpiration,
        OptionMultFactor,
        CodeTase,
        CodeBankIsr,
        // final statistics
        [FieldIdAttr("final_internal")]
        Final,
        DateFinal,
        UnknownMessages,
        Messages,
        MessagesTimes,
        MessagesCompanyNumbers,
        MayaReportNumbers,
        MessageNumbers,
        Announce,
        MayaReportsList,
        [FieldIdAttr("trend_rate_vs_book")]
        TrendRateVsBook,
        [FieldIdAttr("trend_rate")]
        TrendRate,
        [FieldIdAttr("trend_book")]
        TrendBook,
        TradeSuspensionList,
        Ordinal,
        LastOTCRate,
        LastOTCTime,
        LastOTCVolume,
        OTCTradesNumber,
        OTCSpecialCode,
        [FieldIdAttr("otc_stat_high")]
        OTCCalcHigh,
        [FieldIdAttr("otc_stat_low")]
        OTCCalcLow,
        [FieldIdAttr("otc_stat_average")]
        OTCCalcAverage,
        [FieldIdAttr("otc_stat_maxvol")]
        OTCCalcMaxVolume,
        [FieldIdAttr("otc_stat_minvol")]
        OTCCalcMinVolume,
        [FieldIdAttr("otc_stat_maxvalue")]
        OTCCalcMaxValue,
        [FieldIdAttr("otc_stat_minvalue")]
        OTCCalcMinValue,
        [FieldIdAttr("otc_stat_totalvol")]
        OTCCalcTotalVolume,
        [FieldIdAttr("otc_stat_totalvalue")]
        OTCCalcTotalValue,
        [FieldIdAttr("otc_stat_avgvol")]
        OTCCalcAverageVolume,
        [FieldIdAttr("otc_stat_avgvalue")]
        OTCCalcAverageValue,
        MinOpenOrderSize,
        MinCloseOrderSize,
        MinBlockOrderSize,
        MaxBlockOrderSize,
        BlockPriceRange,
        PriceTypeCode,
        ExpirationWeekDay,
        IndexRecordDate,
        ExpirationTypeCode,
        LastTradePriceInBook,
        LastTradeTimeInBook,
        BlockTotalVolume,
        BlockTotalMonetaryVolume,
        BlockTotalTrades,
        MinFinalOrderSize,

        //keep last as Unknown
        Unknown,
    }
}
