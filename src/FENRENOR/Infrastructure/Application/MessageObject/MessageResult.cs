/*
 * Pairs a typed result value with the message, debug text and error code held by MessageObject;
 * constructors given no value leave the result at its default. FromOther converts any
 * MessageObject into this type and copies the value by reflection only when the source reports
 * success.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace FENRENOR.Infrastructure.Application.MessageObject;

public class MessageResult<T> : MessageObject
{
    public T? ResultObject { get; set; }

    public MessageResult()
    {
        ResultObject = default;
    }

    public MessageResult(ErrorCode errorCode)
        : base(errorCode)
    {
        this.ResultObject = default;
        this.ErrorCode = errorCode;
    }

    public MessageResult(LocalizedMessage message)
        : base(message)
    {
        this.ResultObject = default;
    }

    /// <summary>
    /// A null value swaps the NO_ERROR set by the base call for GENERIC_ERROR.
    /// </summary>
    public MessageResult(T? viewModel)
        : base(ErrorCode.NO_ERROR)
    {
        if (viewModel == null)
        {
            this.ErrorCode = ErrorCode.GENERIC_ERROR;
        }

        this.ResultObject = viewModel;
    }

    public MessageResult(LocalizedMessage message, ErrorCode errorCode)
        : base(message, errorCode)
    {
        this.ResultObject = default;
    }

    public MessageResult(LocalizedMessage message, string debugMessage)
        : base(message, debugMessage)
    {
    }

    public MessageResult(LocalizedMessage message, string debugMessage, ErrorCode errorCode)
        : base(message, debugMessage, errorCode)
    {
        this.ResultObject = default;
    }

    public MessageResult(LocalizedMessage message, string debugMessage, ErrorCode errorCode, T resultObject)
        : base(message, debugMessage, errorCode)
    {
        this.ResultObject = resultObject;
    }

    public static MessageResult<T> FromOther(MessageObject other)
    {
        // A null source becomes an INTEGRATION_LAYER_ERROR result instead of throwing.
        if (other == null)
        {
            return new MessageResult<T>(ErrorCode.INTEGRATION_LAYER_ERROR);
        }

        T? resultObject = default;

        Type type = other.GetType();

        if (other.IsSuccess)
        {
            // On success the source's first generic argument must be assignable to T, so a
            // non-generic source such as a plain MessageObject throws.
            if (!type.IsGenericType || !typeof(T).IsAssignableFrom(type.GenericTypeArguments[0]))
            {
                throw new ArgumentException($"Type of '{nameof(other)}.Content' is not assignable to '{typeof(T)}'.");
            }

            // The value is read by property name, giving null when no ResultObject property
            // exists.
            resultObject = (T?)type.GetProperty("ResultObject")?.GetValue(other);
        }

        // Failed sources keep their message and error code but carry a default result.
        return new MessageResult<T>(other.Message, other.DebugMessage, other.ErrorCode, resultObject!);
    }
}
