/*
 * Error payload that pairs a numeric code with a message text.
 */
namespace FENRENOR.Infrastructure.Application;

public class ErrorModel
{
    public int Code { get; set; }
    public string Message { get; set; }
}
