/*
 * Defines the request and response contracts for historical data, aggregated trades and trade
 * lists, plus small types for search results, executions, sessions and spreadsheet function
 * results. Each multi-request type also has a string form handled by a type converter. In that
 * form, requests are joined by '@', fields by ';', and dates are written as "dd-MM-yy HH:mm:ss".
 * When parsing, a part that fails the pattern, the date parse or any step that throws becomes an
 * empty request instead of an error. The result array therefore has one entry per '@'-separated
 * part. Stance and SpreadFuncInfo override Equals and GetHashCode so that they compare by value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace Lanralin.Core {

    [DataContract(Namespace = "")]
    public class MultiHistDataResponse {
        [DataMember]
        public HistDataResponse[] Responses;
        [DataMember]
        public string Error = string.Empty;
    }

    [DataContract(Namespace = "")]
    public class MultiHistDataResponseX {
        [DataMember]
        public HistDataResponseX[] Responses;
        [DataMember]
        public string Error = string.Empty;
    }


    /// <summary>
    /// The constructor and field initializers do not run when DataContractSerializer creates the
    /// object. A deserialized instance therefore has Values only if the payload carried it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class AggTradesResponse {
        [DataMember]
        public int TotalCount;

        [DataMember]
        public string ID = string.Empty;

        [DataMember]
        public ChartPointInfoList Values;

        [DataMember]
        public string Error = string.Empty;

        /// <summary>
        /// DateTime.MinValue marks that no last time was set.
        /// </summary>
        [DataMember]
        public DateTime LastTime = DateTime.MinValue;

        public AggTradesResponse() {
            Values = new ChartPointInfoList();
        }

    }

    [DataContract(Namespace = "")]
    public class MultiAggTradesResponse {
        [DataMember]
        public AggTradesResponse[] Responses;

        [DataMember]
        public string Error = string.Empty;
    }

    #region Request

    /// <summary>
    /// A default instance, with empty strings and MinValue dates, is what the converter returns for
    /// any part it cannot parse.
    /// </summary>
    [DataContract(Namespace = "")]
    public class HistDataRequest {
        [DataMember]
        public string ID = string.Empty;

        [DataMember]
        public string Seccode = string.Empty;

        [DataMember]
        public string DataKind = string.Empty;

        [DataMember]
        public string Cycle = string.Empty;

        [DataMember]
        public string TradeStage = string.Empty;

        [DataMember]
        public DateTime StartDt = DateTime.MinValue;

        [DataMember]
        public DateTime EndDt = DateTime.MinValue;
    }

    [DataContract(Namespace = "")]
    [TypeConverter(typeof (HistDataReqTypeConverter))]
    public class MultiHistDataRequest {
        [DataMember]
        public HistDataRequest[] Requests;

        public MultiHistDataRequest() {
        }

        /// <summary>
        /// A null list leaves Requests null. ConvertTo treats a null Requests array as empty.
        /// </summary>
        public MultiHistDataRequest(List<HistDataRequest> list) {
            if (list != null) {
                Requests = list.ToArray();
            }
        }
    }

    public class HistDataReqTypeConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType == typeof (string) || base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Splitting never yields zero parts. An empty string produces one empty part and so one
        /// empty request. "a@b" yields two requests, each parsed on its own.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            string s = value as string;
            if (s != null) {
                var list = s.Split('@');
                var reqs = new HistDataRequest[list.Length];
                for (int i = 0; i < list.Length; i++) {
                    reqs[i] = ParseHistDataRequest(list[i]);
                }
                return new MultiHistDataRequest() {Requests = reqs};
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Writes each request as seven ';'-separated fields and puts '@' between requests. For
        /// example, two requests give "A;S;K;C;T;&lt;start&gt;;&lt;end&gt;@...". A request whose
        /// fields are empty or contain characters outside the parse pattern writes a part that
        /// parsing turns back into an empty request.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if (destinationType == typeof (string)) {
                var reqs = value as MultiHistDataRequest;
                if (reqs != null) {
                    string ret = "";
                    foreach (var r in reqs.Requests ?? new HistDataRequest[0]) {
                        if (ret != "") ret = ret + "@";
                        ret += string.Format("{0};{1};{2};{3};{4};{5};{6}",
                                             r.ID, r.Seccode, r.DataKind, r.Cycle, r.TradeStage,
                                             r.StartDt.ToString("dd-MM-yy HH:mm:ss"),
                                             r.EndDt.ToString("dd-MM-yy HH:mm:ss"));
                    }
                    return ret;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Any mismatch, either date failing DateTimeParser.TryParseExact, or any exception returns
        /// a fresh empty request. A partly filled res is never returned.
        /// </summary>
        private HistDataRequest ParseHistDataRequest(string s) {
            // The first four fields allow only letters and digits, and the fifth also allows
            // whitespace. An empty field therefore fails the whole part.
            if (s != (rx)@"^([a-zA-Z0-9]+);([a-zA-Z0-9]+);([a-zA-Z0-9]+);([a-zA-Z0-9]+);([a-zA-Z0-9\s]+);([\d-:\s]+);([\d-:\s]+)$")
                return new HistDataRequest();

            try {
                var res = new HistDataRequest();
                res.ID = rx.D1;
                res.Seccode = rx.D2;
                res.DataKind = rx.D3;
                res.Cycle = rx.D4;
                res.TradeStage = rx.D5;

                if (!DateTimeParser.TryParseExact(rx.D6, out res.StartDt))
                    return new HistDataRequest() ;

                if (!DateTimeParser.TryParseExact(rx.D7, out res.EndDt))
                    return new HistDataRequest();

                return res;
            }
            catch (Exception) {
                return new HistDataRequest();
            }
        }
    }

    [DataContract(Namespace = "")]
    public class LanralinTradeRequest {
        [DataMember]
        public string Symbol;

        [DataMember]
        public int LastCount;

        [DataMember]
        public DateTime LastTime;
    }

    [DataContract(Namespace = "")]
    [TypeConverter(typeof (TradesReqTypeConverter))]
    public class MultiLanralinTradeRequest {
        [DataMember]
        public LanralinTradeRequest[] Requests;

        public MultiLanralinTradeRequest() {
        }

        /// <summary>
        /// As with the history request, a null list leaves Requests null.
        /// </summary>
        public MultiLanralinTradeRequest(List<LanralinTradeRequest> list) {
            if (list != null) {
                Requests = list.ToArray();
            }
        }
    }

    public class TradesReqTypeConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType == typeof (string) || base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Uses the same '@' splitting as the history converter. Each part is parsed independently,
        /// and a bad part yields an empty request in its slot.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            string s = value as string;
            if (s != null) {
                var list = s.Split('@');
                var reqs = new LanralinTradeRequest[list.Length];
                for (int i = 0; i < list.Length; i++) {
                    reqs[i] = ParseTradeRequest(list[i]);
                }
                return new MultiLanralinTradeRequest() {Requests = reqs};
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// The output per request is "Symbol;LastCount;date", with '@' between requests. A null
        /// Symbol writes an empty first field, which the parser then rejects.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if (destinationType == typeof (string)) {
                var reqs = value as MultiLanralinTradeRequest;
                if (reqs != null) {
                    string ret = "";
                    foreach (var r in reqs.Requests ?? new LanralinTradeRequest[0]) {
                        if (ret != "") ret = ret + "@";
                        ret += string.Format("{0};{1};{2}",
                                             r.Symbol, r.LastCount, r.LastTime.ToString("dd-MM-yy HH:mm:ss"));
                    }
                    return ret;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// A count too large for int, such as "99999999999", passes the digit pattern but throws in
        /// int.Parse. The catch block then turns it into an empty request.
        /// </summary>
        private LanralinTradeRequest ParseTradeRequest(string s) {
            if (s != (rx)@"^([a-zA-Z0-9]+);(\d+);([\d-:\s]+)$")
                return new LanralinTradeRequest();

            try {
                var res = new LanralinTradeRequest();
                res.Symbol = rx.D1;
                res.LastCount = int.Parse(rx.D2);

                if (!DateTimeParser.TryParseExact(rx.D3, out res.LastTime))
                    return new LanralinTradeRequest();

                return res;
            }
            catch (Exception) {
                return new LanralinTradeRequest();
            }
        }
    }
    #endregion

    #region Response

    [DataContract(Namespace = "")]
    public class LanralinTradeResponse {
        [DataMember]
        public bool TotalRefresh;

        [DataMember]
        public string Symbol = string.Empty;

        [DataMember]
        public TradeInfoList Values;

        [DataMember]
        public TradeInfo TotalTradeInfo;

        [DataMember]
        public string Error = string.Empty;

        /// <summary>
        /// A new response starts with an empty list and a blank TradeInfo rather than nulls.
        /// Deserialization skips this constructor.
        /// </summary>
        public LanralinTradeResponse() {
            Values = new TradeInfoList();
            TotalTradeInfo = new TradeInfo();
        }
    }

    [DataContract(Namespace = "")]
    public class MultiLanralinTradeResponse {
        [DataMember]
        public LanralinTradeResponse[] Responses;

        [DataMember]
        public string Error = string.Empty;
    }

    [DataContract(Namespace = "")]
    public class LanralinTradeExResponse {
        [DataMember]
        public bool TotalRefresh;

        [DataMember]
        public string Symbol = string.Empty;

        [DataMember]
        public TradeInfoExList Values;
        /// <summary>
        /// суммарный получасовой объем за момент time 
        /// </summary>
        [DataMember]    
        public TradeInfoEx TotalTradeInfo;

        [DataMember]
        public string Error = string.Empty;

        /// <summary>
        /// Uses the same defaults as LanralinTradeResponse, but with the extended trade types.
        /// </summary>
        public LanralinTradeExResponse() {
            Values = new TradeInfoExList();
            TotalTradeInfo = new TradeInfoEx();
        }
    }

    [DataContract(Namespace = "")]
    public class MultiLanralinTradeExResponse {
        [DataMember]
        public LanralinTradeExResponse[] Responses;

        [DataMember]
        public string Error = string.Empty;
    }

    /// <summary>
    /// Class acts for Jack Web Service, that returns array of string of HIST_DATA
    /// </summary>
    public class JackTradeResponse {
        [DataMember]
        public List<string[]> Values;

        /// <summary>
        /// Total number of trades for affected day
        /// </summary>
        [DataMember]
        public int Total;

        [DataMember]
        public string Error = string.Empty;

        /// <summary>
        /// Values starts as an empty list, so results can be appended at once.
        /// </summary>
        public JackTradeResponse() {
            Values = new List<string[]>();
        }
    }

    [DataContract(Namespace = "")]
    public class ItemSearchInfo : ItemInfo {
        [DataMember]
        public StringArray Paths;

        /// <summary>
        /// Only the copied ItemInfo data is set here, and Paths stays null until assigned.
        /// </summary>
        public ItemSearchInfo(ItemInfo item) : base(item) {
        }
    }

    public class ItemSearchList : List<ItemSearchInfo> {
    }


    [DataContract(Namespace = "")]
    public class Stance {
        /// <summary>
        /// The default is no stance and an empty compare field.
        /// </summary>
        public Stance() : this(StanceType.None, "") {
        }

        public Stance(StanceType st, string f) {
            Type = st;
            CompareField = f;
        }

        [DataMember]
        public StanceType Type;

        [DataMember]
        public string CompareField;

        /// <summary>
        /// Equal only when both the type and the compare field match. Objects that are not Stance
        /// instances, or are null, are never equal.
        /// </summary>
        public override bool Equals(object obj) {
            var o = obj as Stance;
            return o != null && Type == o.Type && CompareField == o.CompareField;
        }

        public override int GetHashCode() {
            // A null compare field adds 0, so two stances with equal Type and null fields hash
            // alike, which matches Equals.
            return Type.GetHashCode() ^ (CompareField == null ? 0 : CompareField.GetHashCode());
        }
    }

    public static class StanceValueExtension {
        public static string StyleString(this StanceValue sv) {
            // StanceValue.None maps to null, and every other value maps to its enum name.
            return sv == StanceValue.None ? null : sv.ToString();
        }
    }

    /// <summary>
    /// Simple type, one value
    /// </summary>
    [DataContract(Namespace = "")]
    public class ArrayResponse {
        [DataMember]
        public StringArray Values;

        [DataMember]
        public string Error = string.Empty;
    }

    [CollectionDataContract(Namespace = "")]
    public class StringArray : List<string>{
    }

    /// <summary>
    /// Class that describes execution messages, persistent
    /// </summary>
    [DataContract(Namespace = "")]
    public class AceExecution {

        /// <summary>
        /// Only Item is set here. Time, amounts, type and ID keep their defaults until assigned.
        /// </summary>
        public AceExecution(Item item) {
            Item = item;
        }

        [DataMember]
        public Item Item { get; set; }

        [DataMember]
        public DateTime TradeTime { get; set; }

        [DataMember]
        public double Amount { get; set; }

        [DataMember]
        public double Price { get; set; }

        [DataMember]
        public double Commission { get; set; }

        [DataMember]
        public ExecutionType Type { get; set; }

        [DataMember]
        public int TradeID { get; set; }

    }

    [DataContract(Namespace = "")]
    public class ExecutionResponse {
        [DataMember]
        public string Error = string.Empty;

        [DataMember]
        public ExecutionList Values = new ExecutionList();
    }

    [CollectionDataContract(Namespace = "")]
    public class ExecutionList : List<AceExecution> {
    }

    [DataContract(Namespace = "")]
    public class ClusterSearchResponse {
        [DataMember]
        public string ClusterId;

        [DataMember]
        public int RowIndex;

        public ClusterSearchResponse() {
            // -1 marks a search that found no row.
            RowIndex = -1;
        }

        public ClusterSearchResponse(string cid, int row) {
            ClusterId = cid;
            RowIndex = row;
        }
    }

    /// <summary>
    /// Session user, persistent
    /// </summary>
    [DataContract(Namespace = "")]
    public class SessionUser {
        [DataMember]
        public string Name;

        [DataMember]
        public string Software;

        [DataMember]
        public string Version;

        [DataMember]
        public string Ip;

        [DataMember]
        public DateTime StartTime;

        [DataMember]
        public DateTime LastUpdate;
    }

    #endregion

    [DataContract]
    public class SpreadFuncInfo {
        /// <summary>
        /// Both constants are placeholder results. SpreadResult starts with cNotArrived.
        /// </summary>
        public const string cNotAvailable = "#N/A";
        public const string cNotArrived = "#NotArrived";

        public SpreadFuncInfo(string funcName, string[] args)
            : this(funcName, args, null) {
        }

        public SpreadFuncInfo(string funcName, string[] args, string cellContext) {
            FuncName = funcName;
            Args = args;
            CellContext = cellContext;
        }

        [DataMember]
        public string FuncName;

        [DataMember]
        public string[] Args;

        [DataMember]
        public string CellContext;

        /// <summary>
        /// Value and LastAccess are not data members, so they are not serialized and play no part
        /// in equality.
        /// </summary>
        public object Value;

        public DateTime LastAccess;

        /// <summary>
        /// Two instances are equal when FuncName, every argument in order and CellContext all
        /// match. ["a","b"] and ["b","a"] are not equal.
        /// </summary>
        public override bool Equals(object obj) {
            var o = obj as SpreadFuncInfo;
            if (o == null)
                return false;

            if (FuncName != o.FuncName)
                return false;

            if (Args.Length != o.Args.Length)
                return false;

            for (int i = 0; i < Args.Length; i++) {
                if (Args[i] != o.Args[i])
                    return false;
            }

            if (CellContext != o.CellContext)
                return false;

            return true;
        }

        public override int GetHashCode() {
            // XOR ignores argument order and cancels repeated values. With arguments ["x","x"],
            // the two hashes cancel and the result equals FuncName's hash alone. This only causes
            // collisions, not disagreement with Equals.
            var hc = FuncName.GetHashCode();
            
            for (int i = 0; i < Args.Length; i++) {
                if (Args[i] != null) {
                    hc ^= Args[i].GetHashCode();                      
                }
            }
            
            if (CellContext != null) {
                hc ^= CellContext.GetHashCode();
            }

            return hc;
        }
    }

    public class SpreadResult {
        /// <summary>
        /// A new result reads as cNotArrived, with the access time set to now and the recalculation
        /// count at zero.
        /// </summary>
        public SpreadResult() {
            LastAccess = DateTime.Now;
            Result = SpreadFuncInfo.cNotArrived;
            RecalcNum = 0;
        }

        public DateTime LastAccess;

        public object Result;

        public int RecalcNum;
    }
}
