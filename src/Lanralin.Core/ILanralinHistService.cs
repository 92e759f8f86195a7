using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
    // 注意: 如果更改此处的接口名称“ILanralinHistService”，也必须更新 Web.config 和 App.config 中对“ILanralinHistService”的引用。
    [ServiceContract(Namespace = Strs.solvelin)]
    public interface ILanralinHistService
    {
        // required: login first
        [OperationContract]
        [WebGet(UriTemplate = "gethistdata?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}"
                + "&sdt={startdt}&edt={enddt}&session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, 
                                        string tradestage, DateTime startdt, DateTime enddt);

        // search data of spec item, field, etc,
        // return data list of the request
        // sample: gethistdatax?s=USC1803&dk=OHLCV&c=1m&ts=prenight&sdt=2017-09-06T11:30:00+08:00&edt=2017-09-06T15:30:00+08:00
        [OperationContract]
        [WebGet(UriTemplate = "gethistdatax?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}"
                + "&sdt={startdt}&edt={enddt}&session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle,
                                        string tradestage, DateTime startdt, DateTime enddt);

        // 注册用户权限: 
        // HIST, 可以访问历史数据，时间随便设
        // TIMEOUT，有效期30分钟
        [OperationContract]
        [WebGet(UriTemplate = "gethistdatatimeout?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}"
                + "&sdt={startdt}&edt={enddt}&session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle,
                                        string tradestage, DateTime startdt, DateTime enddt);

        // get aggg trades from data source of histdata
        [OperationContract]
        [WebGet(UriTemplate = "getaggtrades?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}"
                + "&sdt={startdt}&edt={enddt}&session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle,
                                        string tradestage, DateTime startdt, DateTime enddt);

        // 注册用户权限: 
        // HIST, 可以访问历史数据，时间随便设
        // TIMEOUT，有效期30分钟
        [OperationContract]
        [WebGet(UriTemplate = "gethistdatatimeoutx?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}"
                + "&sdt={startdt}&edt={enddt}&session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle,
                                        string tradestage, DateTime startdt, DateTime enddt);

        /// <summary>
        /// Takes one date instead of the start/end pair the other hist operations use. Every
        /// DateTime here is parsed from the query string, and a value that fails to parse rejects
        /// the request before the method runs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getknownrate?s={seccode}&date={date}&session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetKnownRate(string sid, string seccode, DateTime date);

        // get hist help info of Lanralin Hist Service 
        [OperationContract]
        [WebGet(UriTemplate = "aochisthelp?session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string[] GetLanralinHistHelp(string sid);




        // multi requests
        [OperationContract]
        [WebGet(UriTemplate = "multigethistdata?session={sid}&requests={requests}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MultiHistDataResponse MultiGetHistData(string sid, MultiHistDataRequest requests);

        /// <summary>
        /// The X variant reads the same MultiHistDataRequest as MultiGetHistData and
        /// MultiGetAggTrades and differs only in its response type, so a change to that request
        /// type reaches all three operations.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "multigethistdatax?session={sid}&requests={requests}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MultiHistDataResponseX MultiGetHistDataX(string sid, MultiHistDataRequest requests);



        /// <summary>
        /// requests arrives as one query-string value, so the endpoint's query-string converter
        /// must turn that text into MultiHistDataRequest, and a value it cannot convert fails the
        /// call. This contract names the session key 'session' because 's' already carries seccode.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "multigetaggtrades?session={sid}&requests={requests}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MultiAggTradesResponse MultiGetAggTrades(string sid, MultiHistDataRequest requests);
    }
}
