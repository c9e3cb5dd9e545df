using System.Data;

namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// A security's financial statements: its company and the company's balance rows, found by
    /// the item's issuer. GetSAData reads them; a subclass reads its own part of them.
    /// </summary>
    public class SAItemData
    {
        public SAItemData()
        {
        }

        public SAItemData(string userId, Item item, ICoreServer core)
        {
            UserId = userId;
            Item = item;
            CoreServ = core;
        }

        public Item Item { get; protected set; }
        public DataTable Table { get; protected set; }
        public Company Company { get; protected set; }
        public string UserId { get; protected set; }
        public ICoreServer CoreServ { get; protected set; }

        public bool GetSAData()
        {
            return DoGetSAData();
        }

        protected virtual bool DoGetSAData()
        {
            int issuer = SAItemDataManager.Instance.GetItemIssuerNumber(UserId, Item);
            int companyId = issuer < 0 ? -1 : SADataProvider.Instance.GetCompanyId(issuer);
            if (companyId < 0)
                return false;
            Company = CompaniesManager.Instance.GetCompanyById(companyId);
            Table = SADataProvider.Instance.GetCompanyBalanceTable(companyId);
            return Company != null && Table != null;
        }
    }
}
