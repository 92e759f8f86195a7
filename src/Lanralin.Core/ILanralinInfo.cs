using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace Lanralin.Core
{
    // 注意: 如果更改此处的接口名称“ILanralinInfo”，也必须更新 Web.config 和 App.config 中对“ILanralinInfo”的引用。
    [ServiceContract(Namespace = Strs.solvelin)]
    public interface ILanralinInfo
    {
        /// <summary>
        /// The only operation in this contract whose template carries no session value, so nothing
        /// in the URI ties the call to a login.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getstatus", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinCoreStatus GetStatus();

        /// <summary>
        /// Returns an XElement although the response format is JSON, so changing ResponseFormat
        /// changes what every client has to parse.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getcoreinfo?session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        XElement GetCoreInfo(string sid);

        /// <summary>
        /// 获取核心属性名称, 同 app.config 中在 Common 中的属性名称
        /// get coreproperty, search name in app.config in node "Common"
        /// 特别属性有 p = "runts": 运行时间类别; "UserHome": 得到用户独立HOME文件夹; "UserId": 得到当前用户ID
        /// default user claims to get user property
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getcoreproperty?session={sid}&p={name}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetCoreProperty(string sid, string name);
        
        /// <summary>
        /// 从当前用户权限的 path 根目录开始, 得到具体的用户属性
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getuserproperty?session={sid}&p={name}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetUserProperty(string sid, string name);
        
    }
}
