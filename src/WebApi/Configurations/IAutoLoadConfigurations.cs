namespace net.xBei.WebApi.Configurations;

/// <summary>
/// Marks a settings class that ConfigurationHelper.Configure&lt;Settings&gt;() binds.
/// </summary>
public interface IAutoLoadConfigurations
{
}
