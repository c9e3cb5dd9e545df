/*
 * Event data for skin changes, pairing a SkinChangeKind scope with an optional payload; both
 * properties have private setters and are filled only by the constructors.
 */
using System;
using System.Linq;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// 描述皮肤发生更改时的状态.
    /// </summary>
    public class SkinEventArgs : EventArgs
    {
        /// <summary>
        /// The parameterless form means a full change with no data.
        /// </summary>
        public SkinEventArgs()
        {
            this.ChangeType = SkinChangeKind.All;
            this.Data = null;
        }

        public SkinEventArgs(SkinChangeKind schk, object data)
        {
            this.ChangeType = schk;
            this.Data = data;
        }

        public SkinEventArgs(SkinChangeKind schk)
            : this(schk, null)
        {
        }

        /// <summary>
        /// Shared instance for a full change with no data, reused instead of allocating a new one.
        /// </summary>
        public static readonly SkinEventArgs All = new SkinEventArgs(SkinChangeKind.All);

        /// <summary>
        /// 改变的范围.
        /// </summary>
        public SkinChangeKind ChangeType { get; private set; }

        /// <summary>
        /// 改变的数据.
        /// </summary>
        public object Data { get; private set; }



    }
}
