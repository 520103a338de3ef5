/*
 * Gives derived HTTP clients typed GET, POST, PUT and DELETE helpers that return a MessageResult
 * instead of a raw response. Each public helper chooses a body shape (none, JSON from an object,
 * JSON from an IJsonBuilder, or form-encoded), builds the HttpContent and funnels into
 * ExecuteRequestAsync, which sends through the inherited ExecuteRequest. A success status is
 * deserialized as JSON into TResponse. Any other status has its body read and mapped to an
 * ErrorCode, and an overridable hook lets subclasses parse service-specific error bodies, with a
 * generic status-based message as the fallback.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Application.Builders;
using FENRENOR.Infrastructure.Application.MessageObject;
using FENRENOR.Infrastructure.Extensions;
using FENRENOR.Infrastructure.Logging;

namespace FENRENOR.Infrastructure.Web.Http;

public abstract class RestRequestHandlerBase : HttpHandlerBase
{
    protected RestRequestHandlerBase(HttpClient httpClient, IConfiguration configuration, ILogService logService)
        : base(httpClient, configuration, logService)
    {
    }
    
    protected RestRequestHandlerBase(HttpClient httpClient, IOutgoingCommunicationLogger communicationLogger, IConfiguration configuration, ILogService logService)
        : base(httpClient, communicationLogger, configuration, logService)
    {
    }

    protected Task<MessageResult<TResponse>> GetAsync<TResponse>(string url, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        return RequestAsync<TResponse>(url, HttpMethod.Get, headers);
    }

    /// <summary>
    /// This overload serializes the payload as a JSON body on the GET request instead of encoding
    /// it in the query string.
    /// </summary>
    protected Task<MessageResult<TResponse>> GetAsync<TPayload, TResponse>(string url, TPayload payload, Dictionary<string, string>? headers = null)
        where TPayload : class
        where TResponse : class
    {
        return RequestWithJsonPayloadAsync<TPayload, TResponse>(url, payload, HttpMethod.Get, headers);
    }

    protected Task<MessageResult<TResponse>> PostAsync<TResponse>(string url, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        return RequestAsync<TResponse>(url, HttpMethod.Post, headers);
    }

    protected Task<MessageResult<TResponse>> PostJsonAsync<TPayload, TResponse>(string url, TPayload payload, Dictionary<string, string>? headers = null)
        where TPayload : class
        where TResponse : class
    {
        return RequestWithJsonPayloadAsync<TPayload, TResponse>(url, payload, HttpMethod.Post, headers);
    }

    protected Task<MessageResult<TResponse>> PostFormEncodedAsync<TPayload, TResponse>(string url, TPayload payload, Dictionary<string, string>? headers = null)
        where TPayload : class
        where TResponse : class
    {
        return RequestWithFormUrlEncodedPayloadAsync<TPayload, TResponse>(url, payload, HttpMethod.Post, headers);
    }

    protected Task<MessageResult<TResponse>> PutAsync<TPayload, TResponse>(string url, TPayload payload, Dictionary<string, string>? headers = null)
        where TPayload : class
        where TResponse : class
    {
        return RequestWithJsonPayloadAsync<TPayload, TResponse>(url, payload, HttpMethod.Put, headers);
    }
    
    protected Task<MessageResult<TResponse>> PutAsync<TResponse>(string url, IJsonBuilder json, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        return RequestWithJsonPayloadAsync<TResponse>(url, json, HttpMethod.Put, headers);
    }

    protected Task<MessageResult<TResponse>> DeleteAsync<TResponse>(string url, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        return RequestAsync<TResponse>(url, HttpMethod.Delete, headers);
    }

    /// <summary>
    /// Bodiless requests pass null content, so ExecuteRequest receives no HttpContent for GET, POST
    /// or DELETE made through this path.
    /// </summary>
    private Task<MessageResult<TResponse>> RequestAsync<TResponse>(string url, HttpMethod httpMethod, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        return ExecuteRequestAsync<TResponse>(url, httpMethod, null, headers);
    }

    private Task<MessageResult<TResponse>> RequestWithJsonPayloadAsync<TPayload, TResponse>(string url, TPayload payload, HttpMethod httpMethod, Dictionary<string, string>? headers = null)
        where TPayload : class
        where TResponse : class
    {
        StringContent content = SerializationHelpers.CreateJsonStringContent(payload);
        return ExecuteRequestAsync<TResponse>(url, httpMethod, content, headers);
    }    
    
    private Task<MessageResult<TResponse>> RequestWithJsonPayloadAsync<TResponse>(string url, IJsonBuilder json, HttpMethod httpMethod, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        StringContent content = new StringContent(json.ToJson(false), Encoding.UTF8, "application/json");
        return ExecuteRequestAsync<TResponse>(url, httpMethod, content, headers);
    }

    private Task<MessageResult<TResponse>> RequestWithFormUrlEncodedPayloadAsync<TPayload, TResponse>(string url, TPayload payload, HttpMethod httpMethod, Dictionary<string, string>? headers = null)
        where TPayload : class
        where TResponse : class
    {
        FormUrlEncodedContent content = SerializationHelpers.CreateFormUrlEncodedContent(payload);
        return ExecuteRequestAsync<TResponse>(url, httpMethod, content, headers);
    }
    
    /// <summary>
    /// Shared exit point for every helper, so success and error handling are identical whatever the
    /// verb or body shape.
    /// </summary>
    private async Task<MessageResult<TResponse>> ExecuteRequestAsync<TResponse>(string url, HttpMethod httpMethod, HttpContent? content = null, Dictionary<string, string>? headers = null)
        where TResponse : class
    {
        HttpResponseMessage response = await ExecuteRequest(url, httpMethod, content, headers);

        if (response.IsSuccessStatusCode)
        {
            // Exceptions from deserialization are not caught here, so a success response whose
            // body doesn't fit TResponse reaches the caller as an exception, not as an error
            // result.
            TResponse deserializedResponse = await response.DeserializeJsonResponseAsync<TResponse>();
            return new MessageResult<TResponse>(deserializedResponse);
        }

        // The raw body is read before mapping so it can be carried on the error result, whether or
        // not the hook parses it.
        string responseContent = await response.Content.ReadAsStringAsync();
        // A status becomes an ErrorCode directly only if ErrorCode defines the same integer value.
        // 400 and 500 are excluded even if defined. For example, 404 maps to ErrorCode 404 if such
        // a member exists, while 400, 500 and any undefined status all become TransientError.
        ErrorCode errorCode = (Enum.IsDefined(typeof(ErrorCode), (int)response.StatusCode) && !response.StatusCode.IsOneOf(HttpStatusCode.BadRequest, HttpStatusCode.InternalServerError))
            ? (ErrorCode)response.StatusCode
            : ErrorCode.TransientError;
        
        return BuildErrorResult<TResponse>(responseContent, errorCode, response.StatusCode);
    }

    /// <summary>
    /// Override hook for parsing a service's error body. Returning null, as this default does,
    /// selects the generic status-based message. Any exception it throws is caught by the caller
    /// below.
    /// </summary>
    protected virtual MessageResult<TResponse>? BuildErrorResult<TResponse>(string responseContent)
    {
        return null;
    }
    
    private MessageResult<TResponse> BuildErrorResult<TResponse>(string responseContent, ErrorCode errorCode, HttpStatusCode httpStatusCode)
        where TResponse : class
    {
        MessageResult<TResponse>? errorResult;
        try
        {
            // This calls the virtual one-argument overload, not this method, because overload
            // resolution picks it by arity.
            errorResult = BuildErrorResult<TResponse>(responseContent);
        }
        catch (Exception)
        {
            // Fallback
            return new MessageResult<TResponse>(LocalizedMessage.Create(httpStatusCode.ToString(), httpStatusCode.ToString().CamelCaseToKebabCase()), responseContent, errorCode);
        }

        // The generic message uses the status enum name as the first argument and its
        // CamelCaseToKebabCase form as the second.
        if (errorResult == null) errorResult = new MessageResult<TResponse>(LocalizedMessage.Create(httpStatusCode.ToString(), httpStatusCode.ToString().CamelCaseToKebabCase()), responseContent);
        // The mapped code is always assigned last, so it replaces any ErrorCode that an override
        // set on its own result.
        errorResult.ErrorCode = errorCode;
        return errorResult;
    }
}
