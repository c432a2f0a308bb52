namespace net.xBei.WebApi.Configurations;

/// <summary>
/// The configuration section to bind instead of the type's name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AutoLoadConfigurationsAttribute : Attribute
{
    public string? SectionName { get; set; }
}
