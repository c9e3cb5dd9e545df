/*
 * Identifies trade data fields; IsAggressive, DateTime and NONE are aliases sharing the values of
 * Aggressive, Time and None.
 */
namespace Lanralin.Core
{
    public enum TradeField
    {
        RowIndex,
        Time,
        Rate,
        Volume,
        ExVolume,
        Change,
        ChangePoints,
        PrevChange,
        PrevChangePoints,
        TotalTrades,
        TradeStage,
        Jumbo,
        AvgVolume,
        AvgExVolume,
        TotalVolume,
        TotalExVolume,
        Block,
        None,
        Aggressive,
        IsAggressive = Aggressive,
        DateTime = Time,
        NONE = None
    };
}
