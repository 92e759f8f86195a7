/*
 * Declares three WCF service contracts through which clients reach the core data, cluster, search,
 * metadata, simulation and parameter operations. IRTService and IWebMisc expose each operation as
 * an HTTP GET. WebGet's UriTemplate maps each named query variable onto the method parameter of
 * the same name, not by position. The JSON reply is built from the return value. Nearly every call
 * takes the client's session id in the session variable; GetHelp and ProviderCommand take none.
 * ISpreadService has no WebGet attributes, so its operations are not bound to URIs and are called
 * as ordinary WCF operations.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Linq;

namespace Lanralin.Core
{
    /// <summary>
    /// Every operation here uses the Wrapped body style. The JSON reply is therefore an object
    /// whose single member is named after the operation plus Result, for example {"GetDataResult":
    /// "..."}, rather than the bare value. A query variable the client omits arrives as null for a
    /// string and as the type's default for a value type, such as 0 for int.
    /// </summary>
    [ServiceContract(Namespace="aonline")]
    public interface IRTService
    {
        /// <summary>
        /// Reads one field of one security in the given context. The result is a string in the JSON
        /// reply whatever the field's underlying type.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped,ResponseFormat=WebMessageFormat.Json,UriTemplate="getdata?s={seccode}&f={field}&ctx={context}&session={sid}")]
        string GetData(string sid, string seccode, string field, string context);
        /// <summary>
        /// The new value travels as the v variable of a GET request, so the caller must URL-encode
        /// it; an unencoded &amp; or + would otherwise split or alter it.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="updatedata?s={seccode}&f={field}&ctx={context}&v={value}&session={sid}")]
        string UpdateData(string sid, string seccode, string field, string context, string value);
        /// <summary>
        /// The whole field list travels in the single f variable as one string.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="getmanyfields?s={seccode}&f={fieldlist}&ctx={context}&session={sid}")]
        ArrayResponse GetManyFields(string sid, string seccode, string fieldlist, string context);

        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="getchain?s={chainId}&session={sid}")]
        ChainNode GetChain(string sid, string chainId);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="getallfields?session={sid}")]
        string[] GetAllFields(string sid);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="getallaccounts?session={sid}")]
        XElement GetAllAccounts(string sid);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="getaccountname?session={sid}&ctx={context}")]
        string GetAccountName(string sid, string context);

        /// <summary>
        /// The cluster-update, filter and column operations below name their s variable clusterId.
        /// GetClusterValues and GetClusterRowsCount name it cluster, like this method's argument.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json,UriTemplate="getclusterid?s={cluster}&session={sid}")]
        string GetClusterId(string sid, string cluster);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getclusterupdall?s={clusterId}&session={sid}")]
        CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId);
        /// <summary>
        /// rowStart and rowEnd are bound from the from and to variables and converted from text to
        /// int before the call. A non-numeric value makes the request fail before the
        /// implementation runs, and an absent one arrives as 0.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getclusterupdrows?s={clusterId}&from={rowStart}&to={rowEnd}&session={sid}")]
        CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart,int rowEnd);
        /// <summary>
        /// Follows the same conversion rules as GetClusterUpdatesRows, but the range is given as
        /// r0/r1 for rows and c0/c1 for columns. A client can therefore ask for a block of cells,
        /// for example r0=0&amp;r1=9&amp;c0=2&amp;c1=3.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getclusterupd?s={clusterId}&r0={rowStart}&r1={rowEnd}&c0={colStart}&c1={colEnd}&session={sid}")]
        CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getclustervalues?s={cluster}&session={sid}")]
        CellArrayResponse GetClusterValues(string sid, string cluster);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getclusterrowscount?s={cluster}&session={sid}")]
        int GetClusterRowsCount(string sid, string cluster);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="IsClusterFilterDone?s={clusterId}&session={sid}")]
        bool IsClusterFilterDone(string sid, string clusterId);
        
        /// <summary>
        /// MultiClusterIdRequest, like MultiClusterRequest and MultiSymbolRequest below, is a
        /// complex type bound from a single query variable. The endpoint's QueryStringConverter
        /// must be able to turn that string into the type, for example through a TypeConverter on
        /// the type.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getmulticlusterid?req={request}&session={sid}")]
        string[] GetMultiClusterId(string sid, MultiClusterIdRequest request);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getmulticlustersupd?req={request}&session={sid}")]
        MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest request);
        
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getfieldinfo?f={field}&session={sid}")]
        FieldInfo GetFieldInfo(string sid, string field);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getfieldchain?s={symbol}&session={sid}")]
        FieldChain GetFieldChain(string sid, string symbol);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getclustercolumns?s={clusterId}&session={sid}")]
        FieldInfo[] GetClusterColumns(string sid, string clusterId);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getiteminfo?s={symbol}&session={sid}")]
        ItemInfo GetItemInfo(string sid, string symbol);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getmultiiteminfo?s={symbols}&session={sid}")]
        ItemInfo[] GetMultiItemInfo(string sid, MultiSymbolRequest symbols);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="getmultifieldinfo?s={symbols}&session={sid}")]
        FieldInfo[] GetMultiFieldInfo(string sid, MultiSymbolRequest symbols);

        /// <summary>
        /// opt is parsed into the ItemSearchOptions flags enum, either by member names or by
        /// number. For example, opt=24 gives SearchSymbol | SearchName (8 + 16). SearchItem is the
        /// short form, without options or a type filter.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="searchitemex?s={searchPattern}&opt={itemSearchOptions}&type={typesToSearch}&session={sid}&max={maxNo}")]
        ItemSearchInfo[] SearchItemEx(string sid, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, int maxNo);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="searchitem?s={searchPattern}&session={sid}&max={maxNo}")]
        ItemSearchInfo[] SearchItem(string sid, string searchPattern, int maxNo);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="searchfield?s={searchPattern}&opt={fieldSearchOption}&session={sid}")]
        FieldInfo[] SearchField(string sid, string searchPattern, FieldSearchOptions fieldSearchOption);

        /// <summary>
        /// The C# default of None on actionType plays no part in URI binding. A request without the
        /// a variable still gets None, because None is 0, the default for the enum.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate="GetUserMetadata?session={sid}&src={source}&sym={symbol}&a={actionType}")]
        XElement GetUserMetadata(string sid, string source, string symbol, UserActionType actionType=UserActionType.None);
        /// <summary>
        /// The whole metadata payload travels in the m query variable, so it must be URL-encoded
        /// and is bounded by URL length limits.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "SetUserMetadata?session={sid}&src={source}&a={action}&m={metadata}")]
        string SetUserMetadata(string sid, string source, UserActionType action,  string metadata);
        
        /// <summary>
        /// Takes no session and no query variables.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "help")]
        string[] GetHelp();
        
        /// <summary>
        /// Each of the eight query variables feeds one parameter. rate, nextMontInf, couponPerYear
        /// and nextVariableCoupon are converted to double, and calcDate to DateTime, from their
        /// text before the call. A value that does not parse makes the request fail.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getbondcalcdata?session={sid}&s={symbol}&bf={bondfield}&r={rate}&date={calcDate}&nminf={nextMontInf}&cpy={couponPerYear}&nvc={nextVariableCoupon}")]
        string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getintegrateflow?session={sid}&s={symbol}&r={rate}&cap={capital}")]
        string GetIntegrateFlow(string sid, string symbol, double rate, double capital);

        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getitemsimtrades?s={itemid}&session={sid}&ctx={context}")]
        ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context);
        /// <summary>
        /// amount, price and commission are decimal, so the digits written in the query string are
        /// kept exactly; price=0.1 stays 0.1 rather than the nearest binary fraction.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "addsim?session={sid}&s={itemid}&amount={amount}&price={price}&commission={commission}&ctx={context}&dt={time}")]
        string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "delsim?session={sid}&tid={tradeid}&ctx={context}")]
        string DeleteSimulation(string sid, string tradeid, string context);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "delsimforitem?session={sid}&s={itemid}&ctx={context}")]
        string DeleteSimulationsForItem(string sid, string itemid, string context);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "delallaccsim?session={sid}&ctx={context}")]
        string DeleteAllAccountSimulations(string sid, string context);

        #region Params
        /// <summary>
        /// Parameters are read and written either as a whole, through GetParams and SetParams with
        /// the xml passed as a query variable, or one at a time through GetParamValue and
        /// SetParamValue.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getparams?session={sid}")]
        string GetParams(string sid);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "setparams?session={sid}&xml={xml}")]
        string SetParams(string sid, string xml);
        /// <summary>
        /// Returning object means the JSON serializer must know each value's runtime type. A type
        /// that is neither primitive nor a declared known type fails at serialization, not at
        /// compile time.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getparamvalue?session={sid}&item={itemSymbol}&param={param}")]
        object GetParamValue(string sid, string itemSymbol, string param);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "setparamvalue?session={sid}&param={param}&selkind={selKind}&value={value}")]
        object SetParamValue(string sid, string param, string selKind, string value);
        #endregion

        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getinflationsets?session={sid}")]
        string[] GetInflationSets(string sid);
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "inflationsetcmd?session={sid}&id={id}&header={header}&cmd={cmd}")]
        string InflationSetCmd(string sid, string id, string header, string cmd);

        /// <summary>
        /// Has no session variable and returns void, so the reply carries no result.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "provider?cmd={cmd}")]
        void ProviderCommand(string cmd);

        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getrelateditems?s={itemSymbol}&session={sid}")]
        ItemInfo[] GetRelatedItems(string sid, string itemSymbol);
        /// <summary>
        /// The signature takes clusters before itemSymbol while the template lists s first. Binding
        /// is by variable name, so the two orders need not match.
        /// </summary>
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json, UriTemplate = "FindItemInClusters?s={itemSymbol}&clusters={clusters}&session={sid}")]
        ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol);
    }

    /// <summary>
    /// No WebGet attributes here. RtdList takes an array of SpreadFuncInfo, so several function
    /// requests go in one call.
    /// </summary>
    [ServiceContract(Namespace = "")]
    public interface ISpreadService
    {
        [OperationContract]
        string Rtd(string sid, string topic, string cellContext, string[] args);
        [OperationContract]
        string[] RtdList(string sid, SpreadFuncInfo[] funcs);
        [OperationContract]
        string GetStatus(string sid);
    }

    /// <summary>
    /// ItemUrl uses the Bare body style, unlike IRTService, so the JSON reply is just the string
    /// value and not an object wrapping it.
    /// </summary>
    [ServiceContract(Namespace = "aonline")]
    public interface IWebMisc
    {
        //Util  /  Misc  /  General
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat=WebMessageFormat.Json, UriTemplate="geturl?s={itemid}&k={srvkind}&ctx={context}&session={sid}")]
        string ItemUrl(string sid, string itemid, string srvkind, string context);
    }
}
