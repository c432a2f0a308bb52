/*
 * Unit tests for the in-process EventService bus, each using its own bus with a null logger, since
 * xUnit builds a new class instance per test. They cover delivery by key, replay of earlier data,
 * removal by delegate, retries, mismatched data types and a handler removing itself during a fire.
 */
using Microsoft.Extensions.Logging.Abstractions;
using net.xBei.WebApi.Repository;

namespace BackEnd.Tests;

public class EventServiceTests
{
    private readonly EventService bus = new(NullLogger<EventService>.Instance);

    [Fact]
    public async Task FireDeliversToEveryHandlerOfTheKey()
    {
        var got = new List<string>();
        bus.On<int>("a", "k", d => { lock (got) got.Add("a" + d); return Task.FromResult(true); });
        bus.On<int>("b", "k", d => { lock (got) got.Add("b" + d); return Task.FromResult(true); });
        bus.On<int>("c", "other", d => { lock (got) got.Add("c" + d); return Task.FromResult(true); });
        await bus.FireAsync("k", 1);
        // Handlers may run in any order, so the list is sorted before the comparison; handler c
        // listens on another key and must not run.
        Assert.Equal(["a1", "b1"], got.Order());
    }

    [Fact]
    public async Task DataFiredEarlierIsReplayedToTheFirstHandlerOnce()
    {
        await bus.FireAsync("k", 5);
        int first = 0, second = 0;
        bus.On<int>("a", "k", d => { Interlocked.Add(ref first, d); return Task.FromResult(true); });
        // Data fired before any handler exists is expected to reach the first handler registered
        // later, so the test polls instead of asserting at once.
        await Poll.Until(() => first == 5);
        bus.On<int>("b", "k", d => { Interlocked.Add(ref second, d); return Task.FromResult(true); });
        // The delay gives the second handler time to receive a replay; it must not get one, so
        // earlier data is delivered only once.
        await Task.Delay(200);
        Assert.Equal(5, first);
        Assert.Equal(0, second);
    }

    [Fact]
    public async Task RemoveEventTakesTheRegisteredDelegate()
    {
        var calls = 0;
        Func<int, Task<bool>> handler = _ => { calls++; return Task.FromResult(true); };
        bus.On("a", "k", handler);
        Assert.True(bus.HasRegister("k"));
        bus.RemoveEvent("k", handler);
        Assert.False(bus.HasRegister("k"));
        await bus.FireAsync("k", 1);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task ThrowingHandlerIsTriedThreeTimes()
    {
        var calls = 0;
        bus.On<int>("a", "k", _ => { calls++; throw new InvalidOperationException(); });
        await bus.FireAsync("k", 1);
        // One fire calls a handler that always throws three times, and the exception does not
        // reach the caller.
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task DataOfAnotherTypeIsNotThrownToTheCaller()
    {
        var calls = 0;
        bus.On<int>("a", "k", _ => { calls++; return Task.FromResult(true); });
        await bus.FireAsync("k", "text");
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task HandlerMayRemoveItselfWhileFired()
    {
        var calls = 0;
        Func<int, Task<bool>>? once = null;
        once = _ => { calls++; bus.RemoveEvent("k", once!); return Task.FromResult(true); };
        bus.On("a", "k", once);
        await bus.FireAsync("k", 1);
        Assert.Equal(1, calls);
        Assert.False(bus.HasRegister("k"));
    }
}
