// Stand-in for the FormatWith package, which no registry serves in a usable version: only the members
// StringFormatHelper calls.
using System.Text;

namespace FormatWith
{
    public enum MissingKeyBehaviour
    {
        ThrowException,
        Ignore
    }

    public readonly struct ReplacementResult
    {
        public bool Success { get; }
        public object? Value { get; }

        public ReplacementResult(bool success, object? value)
        {
            Success = success;
            Value = value;
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Replaces each {key} or {key:format} placeholder with the handler's value; an unresolved one
        /// stays as it was under Ignore and throws otherwise.
        /// </summary>
        public static string FormatWith(this string text, Func<string, string, ReplacementResult> handler,
            MissingKeyBehaviour missingKeyBehaviour = MissingKeyBehaviour.ThrowException)
        {
            var result = new StringBuilder();
            var index = 0;
            while (index < text.Length)
            {
                // Doubled braces are not escapes here, unlike the FormatWith package, where "{{"
                // gives "{".
                var open = text.IndexOf('{', index);
                var close = open < 0 ? -1 : text.IndexOf('}', open + 1);
                if (close < 0)
                {
                    result.Append(text, index, text.Length - index);
                    break;
                }

                result.Append(text, index, open - index);
                var placeholder = text.Substring(open + 1, close - open - 1);
                var colon = placeholder.IndexOf(':');
                var key = colon < 0 ? placeholder : placeholder[..colon];
                var format = colon < 0 ? "" : placeholder[(colon + 1)..];
                var replacement = handler(key, format);
                if (replacement.Success)
                {
                    result.Append(replacement.Value is IFormattable formattable && format.Length > 0
                        ? formattable.ToString(format, null)
                        : replacement.Value);
                }
                else if (missingKeyBehaviour == MissingKeyBehaviour.Ignore)
                {
                    result.Append(text, open, close - open + 1);
                }
                else
                {
                    throw new KeyNotFoundException($"The parameter '{key}' was not found.");
                }

                index = close + 1;
            }

            return result.ToString();
        }
    }
}
