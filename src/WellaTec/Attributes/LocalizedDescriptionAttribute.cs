/*
 * Attribute, usable on any target, that tags a description text with a language; both values are
 * fixed by the constructor.
 */
namespace WellaTec.Attributes;

[AttributeUsage(AttributeTargets.All)]
public class LocalizedDescriptionAttribute : Attribute
{
    public string Language { get; private set; }
    public string Description { get; private set; }

    public LocalizedDescriptionAttribute(string language, string description)
    {
        Language = language;
        Description = description;
    }
}
