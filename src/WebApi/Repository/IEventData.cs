namespace net.xBei.WebApi.Repository;

/// <summary>
/// Marks an event payload.
/// </summary>
public interface IEventData
{
}
