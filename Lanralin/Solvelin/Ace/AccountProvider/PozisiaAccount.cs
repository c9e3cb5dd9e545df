/*
 * An account whose Id is an integer parsed from the id string; an unparsable id leaves it 0, so Id
 * returns "0". Name simply reads and writes AccountName.
 */
namespace Solvelin.Ace.AccountProvider
{
  public class PozisiaAccount : AceAccountBase
  {
    private int m_ID;

    public string AccountName
    {
      get;
      set;
    }

    public PozisiaAccount()
    {
    }

    public PozisiaAccount(string id)
    {
      int.TryParse(id, out m_ID);
    }

    public override string Id
    {
      get { return m_ID.ToString(); }
    }

    public override string Name
    {
      get { return AccountName; }
      set { AccountName = value; }
    }
  }
}
