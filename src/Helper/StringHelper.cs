/*
 * Extension that joins strings with one separator, e.g. ["a","b"] and ',' give "a,b".
 */
using System.Collections.Generic;

namespace net.xBei.Helper;

public static class StringHelper
{
    public static string JoinBy(this IEnumerable<string> values, char separator)
    {
        return string.Join(separator, values);
    }
}
