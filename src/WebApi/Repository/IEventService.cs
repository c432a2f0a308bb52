namespace net.xBei.WebApi.Repository;

/// <summary>
/// A service that handles the events fired under its EventKey.
/// </summary>
public interface IEventService
{
    string Name { get; }
    string EventKey { get; }
}
