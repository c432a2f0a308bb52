/*
 * Consumes API timing events from an event queue and records per-endpoint statistics in Redis. For
 * each event FireAsync builds a key from service, controller and action, increments a call
 * counter, updates the stored minimum and maximum elapsed milliseconds, and appends the event as
 * JSON to a list for the current UTC day.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using net.xBei.Helper;
using net.xBei.WebApi.Repository;
using net.xBei.WebApi.Filters;
using xBei.Redis.Extension;
namespace net.xBei.Repository;

public class ApiTimerService : EventQueueBackgroundService<ApiTimerFilter.EventData>
{
    readonly RedisClient redisClient;

    public ApiTimerService(RedisClient redisClient, EventService eventService, ILogger<ApiTimerFilter> logger) : base(eventService, logger)
    {
        this.redisClient = redisClient;
    }

    public override string Name => "ApiLogger";

    public override string EventKey => "ApiLogger";

    protected override int MillisecondsDelay => 0;

    protected override async Task FireAsync(EventData<ApiTimerFilter.EventData> eventData)
    {
        var data = eventData.Data;
        // Service Shop, controller Order and action Get give API-LOGS:Shop:Order:Get, extended
        // with :COUNT, :MINI, :MAX and :LIST:yyyy-MM-dd.
        var key = $"API-LOGS:{data.Service}:{data.Controller}:{data.Action}";
        var miniKey = key + ":MINI";
        var maxKey = key + ":MAX";
        var listKey = $"{key}:LIST:{DateTime.UtcNow:yyyy-MM-dd}";
        await redisClient.IncrementAsync(key + ":COUNT");
        // With double.MaxValue passed for the minimum and double.MinValue for the maximum, the
        // first event of an endpoint sets both.
        var miniTime = (double)(await redisClient.GetValueAsync(miniKey, (RedisValue)double.MaxValue))!;
        if (miniTime > data.Elapsed.TotalMilliseconds)
        {
            await redisClient.SetValueAsync(miniKey, (RedisValue)data.Elapsed.TotalMilliseconds, 0);
        }
        var maxTime = (double)(await redisClient.GetValueAsync(maxKey, (RedisValue)double.MinValue))!;
        if (maxTime < data.Elapsed.TotalMilliseconds)
        {
            await redisClient.SetValueAsync(maxKey, (RedisValue)data.Elapsed.TotalMilliseconds, 0);
        }
        await redisClient.EnqueueAsync(listKey, JsonHelper.ToJson(data), 26208000);
    }
}
