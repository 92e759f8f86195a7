using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml;

namespace Lanralin.Core
{
    // 注意: 如果更改此处的接口名称“ILanralinTradeService”，也必须更新 Web.config 和 App.config 中对“ILanralinTradeService”的引用。
    [ServiceContract(Namespace = Strs.solvelin)]
    public interface ILanralinTradeService
    {
        /// <summary>
        /// These trade list calls reply as bare XML, unlike the wrapped JSON replies elsewhere;
        /// switching the format or body style breaks clients that parse the XML root. lastcount
        /// binds as int.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "gettrades?s={seccode}&l={lastcount}&session={sid}",
        ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        LanralinTradeResponse GetTrades(string sid, string seccode, int lastcount);


        [OperationContract]
        [WebGet(UriTemplate = "multigettrades?requests={requests}&session={sid}",
		ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        MultiLanralinTradeResponse MultiGetTrades(string sid, MultiLanralinTradeRequest requests);

        // 报表分页
        [OperationContract]
        [WebGet(UriTemplate = "getjacktrades?s={seccode}&page={page}&pageItems={pageItems}&session={sid}&top={top}",
        ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top);

        /// <summary>
        /// Shares JackTradeResponse with the paged GetJackTrades, so a change to that type alters
        /// both replies.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getjacktoptrades?s={seccode}&top={top}&lastidx={lastidx}&session={sid}",
        ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx);

        [OperationContract]
        [WebGet(UriTemplate = "gettradesex?s={seccode}&l={lastcount}&session={sid}",
        ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount);

        /// <summary>
        /// Reads the same MultiLanralinTradeRequest as MultiGetTrades; only the response type
        /// differs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "multigettradesex?requests={requests}&session={sid}",
        ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests);
    }
}
