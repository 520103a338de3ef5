namespace WellaTec.Logging
{
    public interface IIncomingCommunicationLogger
    {
        /// <summary>
        /// Returns the id that LogResponse later uses to link a response to its request.
        /// </summary>
        Task<long> LogRequest(string host, string method, string path, string queryString, string ip, string requestBody);
        Task LogResponse(long id, string username, int statusCode, string responseBody, int durationMs);
    }

    /// <summary>
    /// The form whose request id is of type T; default(T) means the request was not logged.
    /// </summary>
    public interface IIncomingCommunicationLogger<T>
    {
        Task<T> LogRequest(string host, string method, string path, string queryString, string ip, string requestBody);
        Task LogResponse(T id, string username, int statusCode, string responseBody, int durationMs);
    }
}
