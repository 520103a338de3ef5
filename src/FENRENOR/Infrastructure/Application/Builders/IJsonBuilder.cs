namespace FENRENOR.Infrastructure.Application.Builders;

/// <summary>
/// Builds the JSON body of a request.
/// </summary>
public interface IJsonBuilder
{
    string ToJson(bool indented);
}
