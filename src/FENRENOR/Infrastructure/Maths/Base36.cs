/*
 * Converts non-negative longs to and from base-36 strings, using 0-9 and then A-Z as digits.
 */
using System;
using System.Linq;
using System.Text;

namespace FENRENOR.Infrastructure.Maths;

public static class Base36
{
    private const string CharList = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static string Encode(long input)
    {
        if (input < 0) throw new ArgumentOutOfRangeException("input", input, "input cannot be negative");

        // 13 characters are enough for long.MaxValue; the do-while makes 0 encode as "0", and 71
        // gives Z then 1, read as "1Z".
        var result = new StringBuilder(13);
        do
        {
            result.Insert(0, CharList[(int)(input % 36)]);
            input /= 36;
        } while (input != 0);

        return result.ToString();
    }

    public static long Decode(string input)
    {
        long result = 0; var pos = 0;
        // Digits are uppercased and weighted from the right: "1z" is 35 + 1×36 = 71, and an empty
        // string gives 0.
        foreach (char c in input.ToUpper().Reverse())
        {
            result += CharList.IndexOf(c) * (long)Math.Pow(36, pos);
            pos++;
        }
        return result;
    }
}
