/*
 * Writes a request object as an XML fragment by reflecting over its public instance properties and
 * their System.Xml.Serialization attributes, without using XmlSerializer. AppendXmlBody writes the
 * opening tag with [XmlAttribute] properties, then one child element per [XmlElement] property,
 * and recurses into nested BaseSoapRequestObject values. It uses the [XmlText] property only when
 * the type declares no element properties. The two protected helpers take names from the
 * attributes, or from the property name when the attribute gives none.
 */
namespace FENRENOR.Infrastructure.Web.Http;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml.Serialization;

public abstract class BaseSoapRequestObject
{
    public abstract string ElementName { get; }

    /// <summary>
    /// A caller-supplied elementName overrides ElementName; nested objects get their name from the
    /// parent's XmlElement attribute.
    /// </summary>
    public virtual void AppendXmlBody(StringBuilder str, string elementName = null)
    {
        if (string.IsNullOrEmpty(elementName))
        {
            elementName = ElementName;
        }
        // ElementName is excluded so the name property itself is never written as content.
        var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.Name != nameof(ElementName))
            .ToList();

        var attributeProperties = properties.Where(p => p.GetCustomAttribute<XmlAttributeAttribute>() != null).ToList();
        // A property with both attributes is written only as an attribute; a property with neither
        // is skipped unless it is the XmlText property.
        var xmlElementProperties = properties.Except(attributeProperties).Where(p => p.GetCustomAttribute<XmlElementAttribute>() != null).ToList();

        str.Append($"<{elementName}");

        foreach (var prop in attributeProperties)
        {
            var value = prop.GetValue(this);
            if (value != null)
            {
                string attributeName = GetXmlAttributeName(prop);
                str.Append($" {attributeName}=\"{SecurityElement.Escape(value.ToString())}\"");
            }
        }

        str.Append(">");

        var firstElement = true;
        foreach (var prop in xmlElementProperties)
        {
            var value = prop.GetValue(this);

            if (prop.PropertyType.IsAssignableTo(typeof(BaseSoapRequestObject)))
            {
                var xmlElAttr = prop.GetCustomAttribute<XmlElementAttribute>();
                var child = (BaseSoapRequestObject)value;
                // A null child writes nothing, not even an empty element.
                child?.AppendXmlBody(str, xmlElAttr?.ElementName);
            }
            else
            {
                // Enums, and non-null nullable enums, are written as the member's Description text
                // if it has one, otherwise as an integer; for example, an undecorated member with
                // value 3 becomes "3".
                if (prop.PropertyType.IsEnum
                    || (prop.PropertyType.IsGenericType
                        && prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
                        && prop.PropertyType.GetGenericArguments()[0].IsEnum
                        && value != null))
                {
                    // Combined flag values and undefined values have no field of that name, so
                    // they fall through to the integer branch.
                    var memInfo = value.GetType().GetField(value.ToString());
                    var description = memInfo?.GetCustomAttribute<DescriptionAttribute>();
                    if (description != null)
                    {
                        value = description.Description;
                    }
                    else
                    {
                        value = (int)value;
                    }
                }

                if (value != null)
                {
                    var content = value.ToString();

                    // A line break follows the opening tag only when at least one element is
                    // written, so an object with no written elements stays on one line.
                    if (firstElement)
                    {
                        str.AppendLine();
                    }

                    firstElement = false;
                    content = SecurityElement.Escape(content);
                    var propertyElementName = GetXmlElementName(prop);

                    str.AppendLine($"<{propertyElementName}>{content}</{propertyElementName}>");
                }
            }
        }

        var contentProp = properties.FirstOrDefault(p => p.GetCustomAttribute<XmlTextAttribute>() != null);

        // Text content is used only when the type has no XmlElement properties at all, even if
        // every one of them would be null.
        if (!xmlElementProperties.Any() && contentProp != null)
        {
            var content = contentProp.GetValue(this);

            if (content != null)
            { 
                str.Append(content.ToString());
            }
        }

        str.AppendLine($"</{elementName}>");
    }

    protected static string GetXmlElementName(PropertyInfo prop)
    {
        var attr = prop.GetCustomAttribute<XmlElementAttribute>();
        // With no XmlElement attribute, or one without a name, the property name is used.
        return string.IsNullOrEmpty(attr?.ElementName) ? prop.Name : attr.ElementName;
    }

    protected static string GetXmlAttributeName(PropertyInfo prop)
    {
        var attr = prop.GetCustomAttribute<XmlAttributeAttribute>();
        return string.IsNullOrEmpty(attr?.AttributeName) ? prop.Name : attr.AttributeName;
    }
}
