/*
 * Payload type with no data, for events that carry nothing.
 */
namespace net.xBei.WebApi.Repository;

public class EmptyEvent : IEventData;
