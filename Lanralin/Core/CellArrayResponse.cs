/*
 * A block of cells with its row count and an Error text that starts empty.
 */
namespace Lanralin.Core
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class CellArrayResponse
    {
        [DataMember]
        public Int32 RowsCount;
        [DataMember]
        public RTCell[] Cells;
        [DataMember]
        public string Error = string.Empty;
    }
}
