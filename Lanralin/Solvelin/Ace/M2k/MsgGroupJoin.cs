/*
 * Merges message groups from several sources into one group with its own id, keeping one group per
 * source id and concatenating their messages when read.
 */
using Lanralin.Core;
using System.Collections.Generic;

namespace Solvelin.Ace.M2k
{
    class MsgGroupJoin:MsgGroup
    {
        /// <summary>
        /// 不同来源的消息组，key:来源id
        /// </summary>
        Dictionary<string, MsgGroup> JoinMsgsDictionary = new Dictionary<string, MsgGroup>();

        public MsgGroupJoin(string id, MsgGroup group) 
        {
            this.Id = id;
            JoinMsgsDictionary[group.Id] = group;
        }
        /// <summary>
        /// Built fresh on each get in the dictionary's enumeration order, and assignments are
        /// ignored.
        /// </summary>
        public override List<MsgGroupItem> Msgs
        {
            get
            {
                List<MsgGroupItem> all = new List<MsgGroupItem>();
                foreach (MsgGroup g in JoinMsgsDictionary.Values) 
                {
                    all.AddRange(g.Msgs);
                }
                return all; 
            }
            set { }
        }
        public void AddMsgs(MsgGroup group, bool totalRefresh) 
        {
            MsgGroup add;
            // With totalRefresh, the source's stored group is replaced instead of appended to, and
            // a new source id is always stored.
            if (!JoinMsgsDictionary.TryGetValue(group.Id, out add) | totalRefresh)
            {
                JoinMsgsDictionary[group.Id] = group;
            }
            else
            {
                add.Msgs.AddRange(group.Msgs);
            }
        }
        public MsgGroup ToJoinMsgGroup() 
        {
            // Copies the current merged messages into a plain MsgGroup.
            return new MsgGroup(this.Id, this.Msgs.ToArray());
        }
    }
}
