using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
    // 注意: 如果更改此处的接口名称“ILanralinSession”，也必须更新 Web.config 和 App.config 中对“ILanralinSession”的引用。
    // 连接请求的返回值还是用Json
    [ServiceContract(Namespace = Strs.solvelin)]
    public interface ILanralinSession
    {
        /// <summary>
        /// 通过客户端提出的账户名, 添加到 sessions 中, 返回或得的连接 id
        /// return a result to connect the server
        /// </summary>
        /// <param name="userid">用户的 账户名</param>
        /// <returns> id string </returns>
        [OperationContract]
        [WebGet(UriTemplate = "login?u={userid}&t={token}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Login(string userid, string token);

        /// <summary>
        /// 通过设置 renew sid = 1, 让登录位置的超时时间重新开始. 使会话不会因为超时而关闭
        /// </summary>
        /// <param name="sid">要重置超时时间的会话号</param>
        /// <param name="token">验证信息</param>
        [OperationContract]
        [WebGet(UriTemplate = "renewtoken?session={sid}&t={token}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string RenewToken(string sid, string token);

        /// <summary>
        /// 客户端通过 id 以 GET 命令 来断开服务器与客户端的连接. 在服务器上删除该会话.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "disconnect?session={sid}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Disconnect(string sid);

        /// <summary>
        /// 返回当前服务器中的所有会话
        /// </summary>
        /// <returns>返回当前服务器中的所有会话</returns>
        [OperationContract]
        [WebGet(UriTemplate = "getsessions",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        SessionUser[] GetSessions();
    }
}
