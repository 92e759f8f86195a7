/*
 * Declares a WCF service contract for alerts that is exposed over HTTP GET. Each operation is
 * bound to a URI template: the session id travels as s, the other arguments use short query keys,
 * and replies are wrapped JSON. The operations read properties, poll for occurred alerts since a
 * time, list alerts and templates, create, refresh, modify and delete alerts. An alert being
 * edited is sent back as an XML string inside the query string.
 */
namespace Lanralin.Core
{
	using System;
	using System.ServiceModel;
	using System.ServiceModel.Web;
	[ServiceContract(Namespace = "")]
	public interface IAlertService
	{
		[WebGetAttribute(UriTemplate = "GetProperty?s={sid}&p={prop}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		string GetProperty(string sid, string prop);

		/// <summary>
		/// The d key carries a DateTime, which the URI template has to convert from its query text.
		/// </summary>
		[WebGetAttribute(UriTemplate = "GetAlertsOccurred?s={sid}&d={lastRequest}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest);

		[WebGetAttribute(UriTemplate = "GetAlert?s={sid}&a={alertId}&r={refreshData}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		Alert GetAlert(string sid, string alertId, bool refreshData);

		/// <summary>
		/// refreshData has a C# default of false, which applies to callers of the interface and not
		/// to the URI template.
		/// </summary>
		[WebGetAttribute(UriTemplate = "GetAlerts?s={sid}&i={item}&r={refreshData}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		Alert[] GetAlerts(string sid, string item, bool refreshData = false);

		[WebGetAttribute(UriTemplate = "GetAlertsToEdit?s={sid}&i={item}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		Alert[] GetAlertsToEdit(string sid, string item);

		/// <summary>
		/// The whole alert XML travels in the URL query, so the client must URL-encode it, and its
		/// size is limited by the URL length the host accepts.
		/// </summary>
		[WebGetAttribute(UriTemplate = "ResetAlertData?s={sid}&a={alertXml}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		Alert ResetAlertData(string sid, string alertXml);

		[WebGetAttribute(UriTemplate = "RefreshAlertToEdit?s={sid}&a={alertXml}&b={refreshParams}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams);

		[WebGetAttribute(UriTemplate = "GetAlertsTemplates?s={sid}&i={item}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		AlertTemplateInfo[] GetAlertsTemplates(string sid, string item);

		[WebGetAttribute(UriTemplate = "CreateAlert?s={sid}&t={templateId}&i={item}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		Alert CreateAlert(string sid, string templateId, string item);

		[WebGetAttribute(UriTemplate = "ModifyAlert?s={sid}&a={alertXml}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		string ModifyAlert(string sid, string alertXml);

		/// <summary>
		/// Unlike the other operations, the alert id here is an int, and its query key is i, the
		/// key the other operations use for the item.
		/// </summary>
		[WebGetAttribute(UriTemplate = "DeleteAlert?s={sid}&i={alertId}",
			ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Wrapped)]
		[OperationContract]
		string DeleteAlert(string sid, int alertId);
	}
}
