using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml.Linq;
using System.IO;

namespace Lanralin.Core
{
    // 注意: 如果更改此处的接口名称“ICoreHubService”，也必须更新 Web.config 和 App.config 中对“ICoreHubService”的引用。
    [ServiceContract(Namespace = Strs.solvelin)]
    public interface ICoreHubService
    {
        [OperationContract]
        [WebGet(UriTemplate = "StartDownload?s={sid}&res={resource}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        int StartDownload(string sid, string resource);
        /// <summary>
        /// pos and len bind as int, so a non-numeric value or one past int.MaxValue fails
        /// conversion before the method runs. The Stream is written as the raw response body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ProcessDownload?s={sid}&id={id}&pos={pos}&len={len}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Stream ProcessDownload(string sid, int id, int pos, int len);

        #region some method
        [OperationContract]
        [WebGet(UriTemplate = "getdownloadinfo?s={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        XElement GetDownloadInfo(string sid);
        #endregion
    }
}
