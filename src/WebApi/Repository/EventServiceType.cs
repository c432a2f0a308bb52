namespace net.xBei.WebApi.Repository;

/// <summary>
/// Whether a handler comes from an IEventService (Class) or from a delegate given to On (Function).
/// </summary>
public enum EventServiceType
{
    Class,
    Function,
}
