/*
 * Contract for one trading account. It exposes per-user holdings and simulated trades that can be
 * added, and deleted singly, per item or all at once. It also covers order submission, update,
 * deletion and lookup, plus executions, with orders addressed by untyped object IDs.
 */
namespace Lanralin.Core
{
    
    public interface IAceAccount
    {
        string Id { get; }
        string Name { get; set; }

        AceAccountHoldings AccountHoldings { get; set; }

        AceHolding GetItemHoldings(string userId, Item item);
        Item[] GetHoldings(string userId);
        AceExecution[] GetItemSimulationTrades(Item item);
        void AddSimulation(Item item, decimal amount, decimal price, decimal commission, System.DateTime time);
        bool DeleteSimulation(int simulationTradeID);
        void DeleteSimulationsForItem(Item item);
        void DeleteAllAccountSimulations();

        void SubmitOrder(Item item, object op);
        void DeleteOrder(object ID);
        void UpdateOrder(object ID, object op);
        AceOrder[] GetOrders();
        AceOrder GetOrder(object id);
        AceExecution[] GetExecutions();

    }
}
