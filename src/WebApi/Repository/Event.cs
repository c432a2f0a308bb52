/*
 * Holds one registered handler with its event name, key and payload type. A class-backed event
 * takes its name and key from its IEventService and exposes it as Service. A function-backed event
 * leaves Service null, which is how EventService tells services apart and picks the handlers it
 * may remove.
 */
using System.Collections.Concurrent;
using net.xBei.Helper;

namespace net.xBei.WebApi.Repository;

internal class Event<T>
{
    private readonly IEventService service;
    public IEventService Service => service;
    public EventServiceType ServiceType { get; }

    public Event(IEventService service, Func<T, Task<bool>> handler)
    {
        this.service = service;
        Name = service.Name;
        EventKey = service.EventKey;
        Handler = handler;
        this.ServiceType = EventServiceType.Class;
        this.EventDataType = typeof(T);
    }

    public Event(string eventName, string eventKey, Func<T, Task<bool>> handler)
    {
        Name = eventName;
        EventKey = eventKey;
        Handler = handler;
        this.ServiceType = EventServiceType.Function;
        this.EventDataType = typeof(T);
    }
    public Type EventDataType { get; private set; }
    public Func<T, Task<bool>> Handler { get; }
    public string Name { get; }
    public string EventKey { get; }
}
