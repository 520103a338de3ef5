/*
 * Sends SOAP requests through the inherited HTTP handler and reads the XML reply into a typed
 * object. A request supplies its header, its body and any extra namespace declarations.
 * CreateSoapEnvelope wraps these in an env:Envelope string, and Request posts it as UTF-8
 * text/xml, throws on a non-success status and deserializes the whole reply with XmlSerializer.
 * SoapEnvelopeResponse gives TResponse a shape that matches the envelope root.
 */
using System.Net.Http;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.Logging;

namespace FENRENOR.Infrastructure.Web.Http
{
    public abstract class SoapClientBase : HttpHandlerBase
    {
        protected SoapClientBase
        (
            HttpClient httpClient,
            IConfiguration configuration,
            ILogService logService
        ) : base(httpClient, configuration, logService)
        {
        }

        protected SoapClientBase
        (
            HttpClient httpClient,
            IOutgoingCommunicationLogger communicationLogger,
            IConfiguration configuration,
            ILogService logService
        ) : base(httpClient, communicationLogger, configuration, logService)
        {
        }

        /// <summary>
        /// Sends a SOAP request and returns the response.
        /// </summary>
        /// <typeparam name="TResponse">The type of the response containing the soap body.</typeparam>
        /// <typeparam name="TRequest">The type of the request containing the soap body.</typeparam>
        /// <param name="url">The URL of the service.</param>
        /// <param name="request">The request object containing the data to send.</param>
        /// <param name="headers">Headers to be sent together with the request.</param>
        public async Task<TResponse> Request<TResponse, TRequest>(
            string url,
            TRequest request,
            Dictionary<string, string>? headers = null
        )
            where TRequest : ISoapRequest
        {
            var soapEnvelopeXml = CreateSoapEnvelope(request);
            var content = new StringContent(soapEnvelopeXml, Encoding.UTF8, "text/xml");

            var response = await this.ExecuteRequest(url, HttpMethod.Post, content, headers: headers);
            // A non-2xx status throws HttpRequestException, so a SOAP fault sent with status 500
            // surfaces as that exception and not as a deserialized fault.
            response.EnsureSuccessStatusCode();

            var soapMessage = await response.Content.ReadAsStringAsync();

            // TResponse must map the whole envelope, for example SoapEnvelopeResponse<TBody>,
            // because the full reply text is deserialized and not only the body.
            var xmlSerializer = new XmlSerializer(typeof(TResponse));

            using var textReader = new StringReader(soapMessage);
            return (TResponse)xmlSerializer.Deserialize(textReader);
        }

        private static string CreateSoapEnvelope(ISoapRequest request)
        {
            var soapHeader = request.BuildSoapHeader();
            var soapBody = request.BuildSoapBody();

            var soapEnvelope = new StringBuilder();
            soapEnvelope.Append("<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\" ");
            // Extra namespaces are joined with spaces into the opening tag: entries xmlns:a="x"
            // and xmlns:b="y" give <env:Envelope xmlns:env="..." xmlns:a="x" xmlns:b="y">.
            if (request.AdditionalEnvelopeNamespaces != null && request.AdditionalEnvelopeNamespaces.Count > 0)
            {
                soapEnvelope.AppendLine(
                    $"{string.Join(" ", request.AdditionalEnvelopeNamespaces)}>");
            }
            else
            {
                soapEnvelope.AppendLine(">");
            }

            // A null or empty header still produces an empty env:Header element.
            if (string.IsNullOrEmpty(soapHeader))
            {
                soapEnvelope.AppendLine("<env:Header/>");
            }
            else
            {
                soapEnvelope.AppendLine("<env:Header>")
                    .AppendLine(soapHeader)
                    .AppendLine("</env:Header>");
            }

            // The body string is inserted as it is, so it must already be well-formed, escaped
            // XML.
            soapEnvelope.AppendLine("<env:Body>")
                .AppendLine(soapBody)
                .AppendLine("</env:Body>");

            soapEnvelope.AppendLine("</env:Envelope>");

            return soapEnvelope.ToString();
        }
    }

    /// <summary>
    /// Represents a SOAP response envelope.
    /// </summary>
    /// <typeparam name="TBody">The type of the response body</typeparam>
    [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class SoapEnvelopeResponse<TBody>
    {
        /// <summary>
        /// Header and Body sit in the SOAP envelope namespace, which matches the env prefix used on
        /// requests.
        /// </summary>
        [XmlElement(ElementName = "Header", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public SoapEnvelopeHeader Header { get; set; }

        [XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public TBody Body { get; set; }
    }

    /// <summary>
    /// This class has no members, so any header content in a reply is skipped during
    /// deserialization.
    /// </summary>
    public class SoapEnvelopeHeader
    {
    }
}
