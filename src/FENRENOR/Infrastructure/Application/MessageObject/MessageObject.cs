namespace FENRENOR.Infrastructure.Application.MessageObject;

public enum ErrorCode
{
    NO_ERROR,
    GENERIC_ERROR,
    INTEGRATION_LAYER_ERROR,
    TransientError
}

/// <summary>
/// A message text with the key a client can localize it by.
/// </summary>
public class LocalizedMessage
{
    public string Text { get; }
    public string Key { get; }

    private LocalizedMessage(string text, string key)
    {
        Text = text;
        Key = key;
    }

    public static LocalizedMessage Create(string text, string key) => new LocalizedMessage(text, key);

    public override string ToString() => Text;
}

/// <summary>
/// The outcome of an operation: an error code, with a message for the caller and a debug message for
/// the logs. A message without a code counts as a generic error.
/// </summary>
public class MessageObject
{
    public ErrorCode ErrorCode { get; set; }
    public LocalizedMessage? Message { get; }
    public string? DebugMessage { get; }
    public bool IsSuccess => ErrorCode == ErrorCode.NO_ERROR;

    public MessageObject()
    {
    }

    public MessageObject(ErrorCode errorCode)
    {
        ErrorCode = errorCode;
    }

    public MessageObject(LocalizedMessage message) : this(message, ErrorCode.GENERIC_ERROR)
    {
    }

    public MessageObject(LocalizedMessage message, ErrorCode errorCode) : this(message, null, errorCode)
    {
    }

    public MessageObject(LocalizedMessage message, string debugMessage) : this(message, debugMessage, ErrorCode.GENERIC_ERROR)
    {
    }

    public MessageObject(LocalizedMessage message, string? debugMessage, ErrorCode errorCode)
    {
        Message = message;
        DebugMessage = debugMessage;
        ErrorCode = errorCode;
    }
}
