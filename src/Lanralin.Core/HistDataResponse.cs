/*
 * Serialisable responses for historical chart data: a point list with an id, error text and data
 * kind, with the X variant adding a base rate.
 */
namespace Lanralin.Core {
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class HistDataResponse {
        [DataMember]
        public ChartPointInfoList Values;

        [DataMember]
        public string ID = string.Empty;

        [DataMember]
        public string Error = string.Empty;

        /// <summary>
        /// Defaults to "None", and the id and error default to empty strings; the constructor
        /// starts with an empty point list.
        /// </summary>
        [DataMember]
        public string DataKind = "None";

        public HistDataResponse() {
            Values = new ChartPointInfoList();
        }
    }

    [DataContract(Namespace = "")]
    public class HistDataResponseX {
        [DataMember]
        public ChartPointInfoList Values;

        [DataMember]
        public string ID = string.Empty;

        [DataMember]
        public string Error = string.Empty;

        [DataMember]
        public string DataKind = "None";

        [DataMember]
        public double BaseRate;

        public HistDataResponseX() {
            Values = new ChartPointInfoList();
        }
    }

}
