/*
 * ClusterRequest names a cluster and a row and column range, and MultiClusterRequest groups
 * several of them. ClusterReqTypeConverter writes a MultiClusterRequest to text and reads it back.
 * Requests are separated by single spaces, and each one is
 * "id,rowStart,rowEnd,columnStart,columnEnd". A part that cannot be read becomes a default request
 * instead of failing the whole conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lanralin.Core;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class ClusterRequest
    {
        /// <summary>
        /// A fresh request has an empty id and every bound at -1; the converter produces the same
        /// values for a part it cannot read.
        /// </summary>
        [DataMember]
        public string ClusterId = "";
        [DataMember]
        public Int32 RowStart = -1;
        [DataMember]
        public Int32 RowEnd = -1;
        [DataMember]
        public Int32 ColumnStart = -1;
        [DataMember]
        public Int32 ColumnEnd = -1;
        /// <summary>
        /// UpdatesCount has no DataMember, so it is not serialized, and the text form leaves it out
        /// too.
        /// </summary>
        public int UpdatesCount;
    }

    [DataContract(Namespace = "")]
    [System.ComponentModel.TypeConverter(typeof(ClusterReqTypeConverter))]
    public class MultiClusterRequest
    {
        [DataMember]
        public ClusterRequest[] Requests;

        public MultiClusterRequest() { }
        /// <summary>
        /// A null list leaves Requests null; otherwise the requests are copied into a new array.
        /// </summary>
        public MultiClusterRequest(List<ClusterRequest> clusters)
        {
            if (clusters == null)
                return;
            Requests = clusters.ToArray();
        }
    }

    public class ClusterReqTypeConverter : System.ComponentModel.TypeConverter
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string valueAsString = value as string;
            if (valueAsString != null)
            {
                // Because the split is on one space, an empty string or a doubled space yields
                // empty parts, and each becomes a default request. Example: "A1,0,9,0,3
                // B2,1,2,3,4" gives three requests, the middle one default.
                string[] parts = valueAsString.Split(' ');
                ClusterRequest[] arrReq = new ClusterRequest[parts.Length];

                for (int i = 0; i < parts.Length; i++)
                {
                    arrReq[i] = ParseClusterRequest(parts[i]);
                }

                MultiClusterRequest multiReq = new MultiClusterRequest();
                multiReq.Requests = arrReq;
                return multiReq;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                MultiClusterRequest mcr = value as MultiClusterRequest;
                if (mcr != null)
                {
                    string strRet = "";
                    // If Requests is null, the result is empty text.
                    foreach (ClusterRequest cluster in mcr.Requests ?? new ClusterRequest[0])
                    {
                        if (strRet != "")
                            strRet += " ";
                        // Example: a request for A1 with rows 0 to 9 and columns 0 to 3 is written
                        // as "A1,0,9,0,3". An id containing spaces, commas or other
                        // non-alphanumeric characters does not read back.
                        strRet += String.Format("{0},{1},{2},{3},{4}",
                            cluster.ClusterId, cluster.RowStart, cluster.RowEnd, 
                            cluster.ColumnStart, cluster.ColumnEnd);
                    }
                    return strRet;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// The pattern requires an alphanumeric id followed by four comma-separated integers, each
        /// of which may be negative.
        /// </summary>
        ClusterRequest ParseClusterRequest(string s)
        {
            // Negative numbers match the pattern, so a -1 written by ConvertTo reads back
            // as -1.
            if (s != (rx)@"^([a-zA-Z0-9]+),(-?\d+),(-?\d+),(-?\d+),(-?\d+)$")
                return new ClusterRequest();
            // Any exception while building the request yields the same default request, for
            // example Int32.Parse overflowing on a number outside the int range.
            try
            {
                return new ClusterRequest() { ClusterId = rx.D1, RowStart = Int32.Parse(rx.D2), RowEnd = Int32.Parse(rx.D3), ColumnStart = Int32.Parse(rx.D4), ColumnEnd = Int32.Parse(rx.D5) };
            }
            catch (Exception)
            {
                return new ClusterRequest();
            }
        }
    }
}
