namespace BackEnd.Tests;

internal static class Poll
{
    /// <summary>
    /// Waits up to 5 seconds for queued work to be done.
    /// </summary>
    public static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
        Assert.True(await done());
    }

    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));
}
