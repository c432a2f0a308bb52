/*
 * Reports Redis health by pinging the database through the injected client.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using StackExchange.Redis;
using xBei.Redis.Extension;

namespace net.xBei.WebApi.Repository.HealthChecks;

public class RedisHealthCheck : IHealthCheck
{
    private readonly RedisClient redisClient;

    public RedisHealthCheck(RedisClient redisClient)
    {
        this.redisClient = redisClient;
    }
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Database is read outside the try, so an exception while getting it does not become
        // Unhealthy.
        IDatabase db = redisClient.Database;
        try
        {
            TimeSpan timeSpan = await db.PingAsync();
            // A reply slower than 60 seconds, or any exception from the ping, counts as unhealthy.
            if (timeSpan.TotalSeconds > 60.0)
            {
                return HealthCheckResult.Unhealthy("An unhealthy result.");
            }
        }
        catch
        {
            return HealthCheckResult.Unhealthy("An unhealthy result.");
        }
        return HealthCheckResult.Healthy("A healthy result.");
    }
}
