namespace FENRENOR.Infrastructure.Logging;

/// <summary>
/// Logs one exchange with another service; response is null when the send failed.
/// </summary>
public interface IOutgoingCommunicationLogger
{
    Task Log(HttpRequestMessage request, HttpResponseMessage? response, int durationMs, Exception? exception, string? redirectLocation);
}
