/*
 * Contract for SOAP requests: a body, an optional header that is empty by default, and extra
 * envelope namespaces.
 */
namespace FENRENOR.Infrastructure.Web.Http;

using System.Collections.Generic;

public interface ISoapRequest
{
    List<string> AdditionalEnvelopeNamespaces { get; }
    string BuildSoapBody();
    public string BuildSoapHeader() => "";
}
