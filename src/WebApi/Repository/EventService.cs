/*
 * An in-process event bus keyed by event key. Handlers of any payload type share one list of
 * objects per key. FireAsync runs every handler for a key at once, each with up to three attempts.
 * Data fired at a key that has no handlers is kept as pending and replayed when the first handler
 * for that key registers. Every change to the handlers resets the lazy list of class-backed
 * services, so the list is rebuilt on its next read.
 */
using System.Collections.Concurrent;
using net.xBei.Helper;

namespace net.xBei.WebApi.Repository;

public class EventService
{
    /// <summary>
    /// Reassigned, not mutated, after each handler change; ExecutionAndPublication makes concurrent
    /// first reads build the list only once.
    /// </summary>
    private Lazy<IEnumerable<IEventService>> lazyServices;
    private readonly ILogger<EventService> logger;
    private readonly ConcurrentDictionary<string, List<object>> events = new();
    /// <summary>
    /// Payloads fired before any handler for their key existed, kept in firing order per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<object>> pendingEvents = new();

    public EventService(ILogger<EventService> logger)
    {
        this.logger = logger;
        lazyServices = new Lazy<IEnumerable<IEventService>>(() => BuildServices(), LazyThreadSafetyMode.ExecutionAndPublication);
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("{Datetime} EventService 启动", DateTime.UtcNow);
        }
    }

    public IEnumerable<IEventService> Services => lazyServices.Value;

    private IEnumerable<IEventService> BuildServices()
    {
        List<IEventService> services = [];
        // Reflection reads Service because the lists hold Event<T> of differing T; function-backed
        // events give null and are skipped.
        foreach (object current in events.Values.SelectMany(Snapshot).Where(i => i != null))
        {
            try
            {
                if (current.GetType().GetProperty("Service")?.GetValue(current) is not IEventService service)
                {
                    continue;
                }

                services.Add(service);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning(e, "构建服务列表时出错");
                }
            }
        }

        return services;
    }

    internal EventService On<T>(Event<T> eventHandler)
    {
        lazyServices = new Lazy<IEnumerable<IEventService>>(() => BuildServices(), LazyThreadSafetyMode.ExecutionAndPublication);
        var handlers = events.GetOrAdd(eventHandler.EventKey, _ => []);
        lock (handlers) handlers.Add(eventHandler);
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("EventService 注册 {EventName}（{EventKey}）", eventHandler.Name, eventHandler.EventKey);
        }
        // Cheap exit for the common case of nothing pending.
        if (pendingEvents.IsEmpty)
        {
            return this;
        }
        // TryRemove takes the whole pending list, so only the first handler registered for the key
        // triggers the replay; later handlers see nothing.
        if (!pendingEvents.TryRemove(eventHandler.EventKey, out var pending))
        {
            return this;
        }
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("EventService {EventName} （{EventKey}）有历史触发", eventHandler.Name, eventHandler.EventKey);
        }
        foreach (var item in Snapshot(pending))
        {
            try
            {
                // A pending item of another type throws InvalidCastException here and is logged,
                // not replayed.
                T data = (T)item;
                // FireAsync reaches every handler now under the key, not just this one, and it
                // runs off the caller's thread.
                _ = Task.Run(async () => await FireAsync(eventHandler.EventKey, data));
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "EventService 触发 {EventName}（{EventKey}） 失败", eventHandler.Name, eventHandler.EventKey);
                }
            }
        }
        return this;
    }

    public EventService On<T>(string eventName, string eventKey, Func<T, Task<bool>> handler)
    {
        return On(new Event<T>(eventName, eventKey, handler));
    }

    public EventService RemoveEvent(string eventName)
    {
        // Removes every handler under the key, whatever its type or kind.
        if (!events.ContainsKey(eventName))
            return this;

        if (!events.TryRemove(eventName, out var handlers))
            return this;

        lock (handlers) handlers.Clear();
        lazyServices = new Lazy<IEnumerable<IEventService>>(() => BuildServices(), LazyThreadSafetyMode.ExecutionAndPublication);
        return this;
    }

    public EventService RemoveEvent<T>(string eventKey, Func<T, Task<bool>> handler)
    {
        if (!events.TryGetValue(eventKey, out var handlers) || handlers == null)
            return this;

        // Delegate equality matches the same target and method, so passing the original method
        // group again finds it; class-backed handlers are never removed here.
        var removeList = Snapshot(handlers).OfType<Event<T>>().Where(e => e.ServiceType == EventServiceType.Function && e.Handler.Equals(handler)).ToList();
        foreach (var toRemove in removeList)
        {
            lock (handlers) handlers.Remove(toRemove);
            
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("注销事件：{eventName}", eventKey);
            }
        }

        // Dropping the emptied key makes HasRegister false and sends later fires to pending again.
        if (handlers.Count == 0)
        {
            events.TryRemove(eventKey, out _);
        }

        lazyServices = new Lazy<IEnumerable<IEventService>>(() => BuildServices(), LazyThreadSafetyMode.ExecutionAndPublication);
        return this;
    }

    public bool HasRegister(string eventKey)
    {
        return events.ContainsKey(eventKey);
    }

    public async Task FireAsync<T>(string eventKey, T data)
    {
        // Handlers run concurrently and WhenAll waits for all of them. ProcessHandlerAsync catches
        // their exceptions, so one failing handler does not stop the others.
        if (events.TryGetValue(eventKey, out List<object>? handlers))
        {
            var tasks = new List<Task>();

            foreach (var i in Snapshot(handlers))
            {
                tasks.Add(ProcessHandlerAsync(i, eventKey, data));
            }

            await Task.WhenAll(tasks);
        }
        else
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("EventService 触发 {eventName} 失败 -- 没有对应的事件。{data}", eventKey, data == null ? null : JsonHelper.ToJson(data));
            }
            
            // Stored so that the first handler registered later for this key receives it.
            List<object> pending = pendingEvents.GetOrAdd(eventKey, _ => []);
            lock (pending) pending.Add(data!);
        }
    }

    /// <summary>
    /// Handler and pending lists change under their own lock; readers walk a copy, so a handler may
    /// register or remove handlers while an event fires.
    /// </summary>
    private static List<object> Snapshot(List<object> list)
    {
        lock (list) return [.. list];
    }

    private async Task ProcessHandlerAsync<T>(object handler, string eventKey, T data)
    {
        int times = 0;
        // times++ < 3 allows attempts 1, 2 and 3. After a failure the waits are 300 ms, then 600
        // ms, and there is none after the third.
        while (times++ < 3)
        {
            try
            {
                var eventHandler = (Event<T>)handler;
                // The handler's bool result is not checked; only an exception leads to a retry.
                await eventHandler.Handler(data);
                break;
            }
            catch (InvalidCastException ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "EventService 触发 {eventName} 失败： 数据类型不匹配，需要：{typeName}", eventKey, handler.GetType().GetProperty("EventDataType")?.GetValue(handler) as Type ?? typeof(T));
                }
                // A type mismatch cannot succeed on retry, so handling stops at once.
                break;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "EventService 触发 {eventName} [{times}] 失败", eventKey, times);
                }
                if (times < 3)
                {
                    await Task.Delay(300*times);
                }
            }
        }
    }
}
