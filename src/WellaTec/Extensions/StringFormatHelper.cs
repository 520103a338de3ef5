/*
 * Fills string templates through the FormatWith library, resolving each placeholder key in a
 * callback. A key with a dot after its first character is split into an object name and a property
 * path. The object name is looked up in the objects dictionary and the path is read by reflection
 * over public instance properties. Any other key is looked up in the optional extraData. Keys left
 * unresolved are reported as not found and, under MissingKeyBehaviour.Ignore, stay in the output.
 */
using FormatWith;
using System.Reflection;

namespace WellaTec.Extensions;

public static class StringFormatHelper
{
    private const BindingFlags _propertyBindingFlags = BindingFlags.Instance | BindingFlags.Public;

    public static string FormatTemplate(this string template, 
        Dictionary<string, object> objects,
        Dictionary<string, string> extraData = null)
    {
        return template.FormatWith((key, format) =>
        {
            var pos = key.IndexOf('.');
            // Because the check is pos > 0, a key with no dot or one starting with a dot goes to
            // extraData. Example: "user.Address.City" gives objectName "user" and property
            // "Address.City".
            if (pos > 0)
            {
                string objectName = key.Substring(0, pos);

                string property = key.Substring(pos + 1, key.Length - pos - 1);
                if (objects.ContainsKey(objectName) && TryGetValue(objects[objectName], property, out var val))
                {
                    return new ReplacementResult(true, val);
                }
                else
                {
                    return new ReplacementResult(false, key);
                }
            }
            else if (extraData != null && extraData.ContainsKey(key))
            {
                return new ReplacementResult(true, extraData[key]);
            }
            else
            {
                return new ReplacementResult(false, key);
            }
        }, MissingKeyBehaviour.Ignore);
    }

    private static bool TryGetValue(object obj, string key, out object value)
    {
        string[] keyParts = key.Split(new[] { "." }, StringSplitOptions.None);

        if (keyParts.Length == 1)
        {
            PropertyInfo? property = obj?.GetType().GetProperty(key, _propertyBindingFlags);

            if (property == null)
            {
                value = null;
                return false;
            }
            else
            {
                value = property.GetValue(obj);
                return true;
            }
        }
        else
        {
            object current = obj;

            // For "Address.City" the loop reads Address from obj, then City from that value. A
            // null along the way leaves property null and returns false, but a null final value
            // still returns true.
            foreach (var item in keyParts)
            {
                PropertyInfo? property = current?.GetType().GetProperty(item, _propertyBindingFlags);

                if (property == null)
                {
                    value = null;
                    return false;
                }

                current = property.GetValue(current);
            }

            value = current;
            return true;
        }
    }
}
