/*
 * One cell of a cell array, placed by Row and Column, with its text Value and a StanceValue.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class RTCell
    {
        [DataMember]
        public Int32 Row;
        [DataMember]
        public Int32 Column;
        [DataMember]
        public String Value;
        [DataMember]
        public StanceValue Stance;
    }
}
