/*
 * Integration tests that run the Redis-backed pieces end to end. They cover the timing path from
 * filter to event bus to ApiTimerService to Redis, the Redis cache repository, and the health
 * check against a reachable and an unreachable server.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using net.xBei.Repository;
using net.xBei.WebApi.Filters;
using net.xBei.WebApi.Repository;
using net.xBei.WebApi.Repository.HealthChecks;
using xBei.Redis.Extension;
using Item = BackEnd.Tests.RepositoryTests.Item;

namespace BackEnd.Tests;

/// <summary>
/// Against the redis-server on localhost:6379 that .ci/run starts; each test keeps to its own keys.
/// </summary>
public class RedisTests
{
    private readonly RedisClient client = new("localhost:6379");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh GUID in its prefix.
    /// </summary>
    private readonly string prefix = "test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task ApiTimerFilterTimingsReachRedis()
    {
        var bus = new EventService(NullLogger<EventService>.Instance);
        using var service = new ApiTimerService(client, bus, NullLogger<ApiTimerFilter>.Instance);
        var filter = new ApiTimerFilter(bus, new HostingEnvironment { ApplicationName = prefix });
        // A ControllerActionDescriptor is needed for the filter to read the controller and action
        // names.
        var action = new ActionContext(new DefaultHttpContext(), new RouteData(), new ControllerActionDescriptor { ControllerName = "Files", ActionName = "Get" });
        var context = new ActionExecutingContext(action, [], new Dictionary<string, object?>(), new object());
        // One call of about 1 ms and one of about 150 ms, so MINI and MAX must differ and MAX must
        // reach at least 140.
        foreach (var delay in new[] { 1, 150 })
        {
            await filter.OnActionExecutionAsync(context, async () =>
            {
                await Task.Delay(delay);
                return new ActionExecutedContext(action, [], new object());
            });
        }

        // Expected key layout: API-LOGS:{application}:{controller}:{action}, with COUNT, MINI and
        // MAX next to it and one LIST of entries per UTC day.
        var key = $"API-LOGS:{prefix}:Files:Get";
        var list = $"{key}:LIST:{DateTime.UtcNow:yyyy-MM-dd}";
        var db = client.Database;
        // ApiTimerService writes in the background, so the test polls until both calls are counted
        // and listed.
        await Poll.Until(() => (long)db.StringGet(key + ":COUNT") == 2 && db.ListLength(list) == 2);
        double mini = (double)db.StringGet(key + ":MINI"), max = (double)db.StringGet(key + ":MAX");
        Assert.True(mini < max, $"MINI {mini}, MAX {max}");
        Assert.True(max >= 140, $"MAX {max}");
        Assert.Contains("\"Controller\":\"Files\"", db.ListGetByIndex(list, 0).ToString());
        await db.KeyDeleteAsync([key + ":COUNT", key + ":MINI", key + ":MAX", list]);
    }

    [Fact]
    public async Task RedisCacheRepositoryStoresExpiresAndRemoves()
    {
        ICacheRepository repo = new RedisCacheRepository(client, prefix + ":");
        var group = new ICacheRepository.CacheDependent("group");
        await repo.SetAsync("a", new Item(), 60, group);
        // Setting a twice keeps the later value x; the group holds a and b but not c.
        await repo.SetAsync("a", new Item { Name = "x" }, 60, group);
        await repo.SetAsync("b", new Item(), 60, group);
        await repo.SetAsync("c", new Item(), 60);
        await repo.SetAsync("short", new Item(), 1);
        // With fireAndForget the write may land after SetAsync returns, so the test polls until ff
        // is listed.
        await repo.SetAsync("ff", new Item { Name = "f" }, 60, fireAndForget: true);
        await Poll.Until(async () => (await repo.GetAllKeysAsync()).Contains("ff"));

        Assert.Equal("x", (await repo.GetAsync<Item>("a"))?.Name);
        Assert.Equal("f", (await repo.GetAsync<Item>("ff"))?.Name);
        Assert.Null(await repo.GetAsync<Item>("none"));
        // Keys come back without the prefix; they are sorted because Redis returns keys in no set
        // order.
        Assert.Equal(["a", "b", "c", "ff", "short"], (await repo.GetAllKeysAsync()).Order());
        // short was set for one second and is expected to expire on its own.
        await Poll.Until(async () => !await repo.ExistsAsync("short"));

        await repo.RemoveAsync("c");
        Assert.False(await repo.ExistsAsync("c"));
        // Removing the group deletes a and b but leaves ff, which was set without it.
        await repo.RemoveAsync(group);
        Assert.False(await repo.ExistsAsync("a") || await repo.ExistsAsync("b"));
        Assert.True(await repo.ExistsAsync("ff"));
        await repo.ClearAsync();
        Assert.False(await repo.ExistsAsync("ff"));
        Assert.Empty(await repo.GetAllKeysAsync());
    }

    [Fact]
    public async Task RedisHealthCheckPingsTheServer()
    {
        var context = new HealthCheckContext();
        Assert.Equal(HealthStatus.Healthy, (await new RedisHealthCheck(client).CheckHealthAsync(context)).Status);
        // Nothing is expected to listen on port 1; abortConnect=false lets the client be built
        // anyway, and connectTimeout=500 keeps the failing check short.
        var nowhere = new RedisClient("localhost:1,abortConnect=false,connectTimeout=500");
        Assert.Equal(HealthStatus.Unhealthy, (await new RedisHealthCheck(nowhere).CheckHealthAsync(context)).Status);
    }
}
