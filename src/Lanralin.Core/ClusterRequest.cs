/*
 * Data contracts that describe row and column ranges of clusters and the cells returned for them,
 * plus a string converter for multi-cluster requests. A ClusterRequest names a cluster and four
 * bounds that start at -1. A MultiClusterRequest is built from a list or parsed by
 * ClusterReqTypeConverter from space-separated entries of the form
 * id,rowStart,rowEnd,colStart,colEnd, which ConvertTo writes back the same way. Responses carry an
 * error string and, per cluster, an array of cells with row, column, string value and stance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class CellArrayResponse
    {
        [DataMember]
        public string Error = string.Empty;
        [DataMember]
        public int RowsCount;
        [DataMember]
        public RTCell[] Cells;
    }

    [DataContract(Namespace = "")]
    public class RTCell
    {
        [DataMember]
        public int Row;
        [DataMember]
        public int Column;
        [DataMember]
        public string Value;
        [DataMember]
        public StanceValue Stance;
    }

    [DataContract(Namespace = "")]
    public class ClusterRequest
    {
        [DataMember]
        public string ClusterId = "";

        [DataMember]
        public int RowStart = -1;
        [DataMember]
        public int RowEnd = -1;
        [DataMember]
        public int ColumnStart = -1;
        [DataMember]
        public int ColumnEnd = -1;
        /// <summary>
        /// Not a DataMember, so it is not carried through serialization.
        /// </summary>
        public int UpdatesCount;
    }

    [TypeConverter(typeof(ClusterReqTypeConverter))]
    [DataContract(Namespace = "")]
    public class MultiClusterRequest
    {
        [DataMember]
        public ClusterRequest[] Requests;
        public MultiClusterRequest()
        {
        }

        /// <summary>
        /// A null list leaves Requests null; otherwise the list's entries are copied into a new
        /// array.
        /// </summary>
        public MultiClusterRequest(List<ClusterRequest> clusters)
        {
            if (clusters != null)
            {
                Requests = clusters.ToArray();
            }
        }
    }

    public class ClusterReqTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string s = value as string;
            if (s != null)
            {
                // Split on single spaces: "a1,0,9,-1,-1 b2,5,5,0,3" gives two requests, while two
                // spaces in a row yield an empty entry that becomes a default request.
                string[] ss = s.Split(new char[] { ' ' });
                ClusterRequest[] cra = new ClusterRequest[ss.Length];
                for (int i = 0; i < ss.Length; ++i)
                {
                    cra[i] = ParseClusterRequest(ss[i]);
                }
                return new MultiClusterRequest() { Requests = cra };
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Writes the inverse of ConvertFrom's format; null Requests gives an empty string.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                MultiClusterRequest r = value as MultiClusterRequest;
                if (r != null)
                {
                    string ret = "";
                    foreach (ClusterRequest cr in r.Requests ?? new ClusterRequest[0])
                    {
                        if (ret != "")
                        {
                            ret += ' ';
                        }
                        ret += string.Format("{0},{1},{2},{3},{4}", cr.ClusterId, cr.RowStart, cr.RowEnd, cr.ColumnStart, cr.ColumnEnd);
                    }
                    return ret;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Accepts only an alphanumeric id followed by four integers that may be negative:
        /// "a1,0,9,-1,-1" gives ClusterId a1, rows 0 to 9 and columns -1. Anything else, including
        /// a number too large for int, yields a default request (empty id, all bounds -1) instead
        /// of an error; so an id with other characters does not survive a ConvertTo/ConvertFrom
        /// round trip.
        /// </summary>
        private ClusterRequest ParseClusterRequest(string s)
        {
            if (s == (rx)@"^([a-zA-Z0-9]+),(-?\d+),(-?\d+),(-?\d+),(-?\d+)$")
            {
                try
                {
                    return new ClusterRequest() { ClusterId = rx.D1, RowStart = int.Parse(rx.D2), RowEnd = int.Parse(rx.D3), ColumnStart = int.Parse(rx.D4), ColumnEnd = int.Parse(rx.D5) };
                }
                catch (Exception)
                {
                    return new ClusterRequest();
                }
            }
            else
            {
                return new ClusterRequest();
            }
        }
    }

    [DataContract(Namespace = "")]
    public class ClusterResponse
    {
        [DataMember]
        public string ClusterId;
        [DataMember]
        public CellArrayResponse Response;
    }

    [DataContract(Namespace = "")]
    public class MultiClusterResponse
    {
        [DataMember]
        public string Error = "";
        [DataMember]
        public ClusterResponse[] Response;
    }

    [TypeConverter(typeof(ClusterIdReqTypeConverter))]
    [DataContract(Namespace = "")]
    public class MultiClusterIdRequest
    {
        [DataMember]
        public string[] Clusters;
        public MultiClusterIdRequest()
        {
        }       

        public MultiClusterIdRequest(List<string> clusters)
        {
            if(clusters != null)
            {
                Clusters = clusters.ToArray();
            }
        }

        /// <summary>
        /// Copies into a new array, so later changes to the caller's array do not reach the
        /// request.
        /// </summary>
        public MultiClusterIdRequest(string[] clusters)
        {
            if (clusters != null)
            {
                Clusters = new string[clusters.Length];
                clusters.CopyTo(Clusters, 0);
            }
        }
    }
      
}
