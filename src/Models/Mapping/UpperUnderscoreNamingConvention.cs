using System;
using AutoMapper;

namespace net.xBei.Models.Mapping;

/// <summary>
/// UPPER_UNDERSCORE member names, e.g. USER_NAME.
/// </summary>
public class UpperUnderscoreNamingConvention : INamingConvention
{
    public string SeparatorCharacter => "_";

    public string[] Split(string input)
    {
        return input.Split('_', StringSplitOptions.RemoveEmptyEntries);
    }
}
