/*
 * Serializes any object to a JSON string with System.Text.Json's default options.
 */
using System.Text.Json;

namespace net.xBei.Helper;

public static class JsonHelper
{
    public static string ToJson(object data)
    {
        return JsonSerializer.Serialize(data);
    }
}
