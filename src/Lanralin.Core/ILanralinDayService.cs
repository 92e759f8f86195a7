/*
 * Declares the day-service WCF contract in the XML namespace solvelin. Four operations are bound
 * to GET URI templates keyed by a session id and return wrapped JSON responses. GetUpdateTime has
 * no WebGet attribute, so no URI template exposes it.
 */
namespace Lanralin.Core
{
	using System;
	using System.ServiceModel;
	using System.ServiceModel.Web;
	[ServiceContract(Namespace = "solvelin")]
	public interface ILanralinDayService
	{
		/// <summary>
		/// In this contract the session id is named session and s carries the symbol, which is the
		/// reverse of the alert contract.
		/// </summary>
		[WebGetAttribute(UriTemplate = "sql?session={sid}&q={query}&s={symbol}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		LanralinDayResponse Query(string sid, string query, string symbol);

		[WebGetAttribute(UriTemplate = "hodek?session={sid}&s={symbol}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		LanralinDayResponse Hodek(string sid, string symbol);

		[WebGetAttribute(UriTemplate = "queryfieldsinfo?session={sid}&q={query}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query);

		[WebGetAttribute(UriTemplate = "executescalar?session={sid}&q={query}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		LanralinDayScalarResponse ExecuteScalar(string sid, string query);

		[OperationContract]
		DateTime GetUpdateTime(string sid);
	}
}
