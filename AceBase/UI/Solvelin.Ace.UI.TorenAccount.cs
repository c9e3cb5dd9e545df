/*
 * Account placeholder whose name and id are empty strings on every instance.
 */
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    public class TorenAccount
    {
        public string AccountName
        {
            get { return ""; }
        }

        public string Id
        {
            get { return ""; }
        }

        public TorenAccount()
        {
        }
    }


    
}
