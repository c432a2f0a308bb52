/*
 * Tests the memory-and-file cache repository, the queue-based background event service and the
 * ready health check. Item is the shared cache payload, which RedisTests also uses.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging.Abstractions;
using net.xBei.Repository;
using net.xBei.WebApi.Repository;
using net.xBei.WebApi.Repository.HealthChecks;

namespace BackEnd.Tests;

public class RepositoryTests
{
    public class Item { public string? Name { get; set; } }

    [Fact]
    public async Task MemoryFileCacheRepositoryKeepsEntriesInMemoryAndFiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Entries go to a fresh temp directory, which the test deletes at the end.
        ICacheRepository repo = new MemoryFileCacheRepository(dir);
        var group = new ICacheRepository.CacheDependent("group");
        await repo.SetAsync("a", new Item { Name = "x" }, 60, group);
        await repo.SetAsync("b", new Item(), 60, group);
        await repo.SetAsync("c", new Item { Name = "z" }, 60);
        // With zero seconds the entry reads as absent and does not exist, yet it still appears in
        // the key list.
        await repo.SetAsync("old", new Item(), 0);

        Assert.Equal("x", (await repo.GetAsync<Item>("a"))?.Name);
        // A second instance on the same directory still reads c, so entries are kept in files as
        // well as in memory.
        Assert.Equal("z", (await new MemoryFileCacheRepository(dir).GetAsync<Item>("c"))?.Name);
        Assert.Null(await repo.GetAsync<Item>("old"));
        Assert.False(await repo.ExistsAsync("old"));
        Assert.Equal(["a", "b", "c", "old"], (await repo.GetAllKeysAsync()).Order());

        await repo.RemoveAsync("c");
        Assert.False(await new MemoryFileCacheRepository(dir).ExistsAsync("c"));
        await repo.RemoveAsync(group);
        Assert.False(await repo.ExistsAsync("a") || await repo.ExistsAsync("b"));
        await repo.SetAsync("d", new Item(), 60);
        await repo.ClearAsync();
        Assert.Empty(await repo.GetAllKeysAsync());
        // ClearAsync also leaves the directory with no files.
        Assert.Empty(Directory.GetFiles(dir));
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Counting tallies each FireAsync call and throws for negative data so that tries can be
    /// counted; MillisecondsDelay of 10 keeps the test fast.
    /// </summary>
    private class Counting(EventService bus) : EventQueueBackgroundService<int>(bus, NullLogger.Instance)
    {
        public int Calls;
        public bool Running => isRunning;
        public override string Name => "counting";
        public override string EventKey => "count";
        protected override int MillisecondsDelay => 10;

        protected override Task FireAsync(EventData<int> data)
        {
            Interlocked.Increment(ref Calls);
            return data.Data < 0 ? throw new InvalidOperationException() : Task.CompletedTask;
        }
    }

    [Fact]
    public async Task QueueServiceRestartsAndDropsAfterMaxTries()
    {
        var bus = new EventService(NullLogger<EventService>.Instance);
        using var service = new Counting(bus);
        await bus.FireAsync("count", 1);
        // After each item the service is expected to stop running until new data arrives, so the
        // test waits for Running to be false.
        await Poll.Until(() => service.Calls == 1 && !service.Running);
        await bus.FireAsync("count", 2);
        await Poll.Until(() => service.Calls == 2 && !service.Running);
        await bus.FireAsync("count", -1);
        // Data −1 always throws: calls rise from 2 to 5, which is three tries, and the item is
        // then dropped, leaving TaskCount at 0.
        await Poll.Until(() => service.Calls == 5 && !service.Running);
        Assert.Equal(0, service.TaskCount);
    }

    private class Reloading(EventService bus) : Counting(bus)
    {
        public override Task ReloadQueueAsync()
        {
            // StartAsync leads to this reload, which seeds one item that the service then
            // processes.
            Queue.Enqueue(new() { Data = 1 });
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task QueueServiceProcessesReloadedItems()
    {
        using var service = new Reloading(new EventService(NullLogger<EventService>.Instance));
        await service.StartAsync(CancellationToken.None);
        await Poll.Until(() => service.Calls == 1);
    }

    [Fact]
    public async Task ReadyHealthCheckNeedsEveryCheck()
    {
        var key = Guid.NewGuid().ToString();
        var ready = new ReadyHealthCheck(null!);
        async Task<HealthStatus> Status(bool result)
        {
            // AddCheckList is static, so a random key keeps this test apart from the others;
            // adding under the same key replaces the earlier check, which is why the status turns
            // healthy again.
            ReadyHealthCheck.AddCheckList(key, _ => Task.FromResult(result));
            return (await ready.CheckHealthAsync(new HealthCheckContext())).Status;
        }
        Assert.Equal(HealthStatus.Healthy, await Status(true));
        Assert.Equal(HealthStatus.Unhealthy, await Status(false));
        Assert.Equal(HealthStatus.Healthy, await Status(true));
    }
}
