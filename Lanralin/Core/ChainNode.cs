/*
 * An ItemInfo flagged as a chain that holds its member items in Content; both constructors set
 * IsChain.
 */
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class ChainNode : ItemInfo
    {
        [DataMember]
        public ItemInfo[] Content;

        public ChainNode() 
        {
            IsChain = true;
        }
        public ChainNode(string symbol, string name) : base(symbol, name, ItemType.None) 
        {
            IsChain = true;
        }
    }
}
