using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
    /// <summary>
    /// This contract names the session query key 'sid', where the other contracts use 'session' or
    /// 's'; clients must follow each template's own key.
    /// </summary>
    [ServiceContract(Namespace = Strs.solvelin)]
    public interface INewsService
    {
        [OperationContract]
        [WebGet(UriTemplate = "getinfopage?sid={sid}&pageid={pageId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        InfoPage GetInfoPage(string sid, string pageId);

        [WebGet(UriTemplate = "GetNewsPagesPath?sid={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        string GetNewsPagesPath(string sid);

        [OperationContract]
        [WebGet(UriTemplate = "getmsggroup?sid={sid}&pageid={pageId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MsgGroup GetMsgGroup(string sid, string pageId);
    }
}
