/*
 * Readiness check over a process-wide registry of named async checks, each given the service
 * provider. The service counts as ready only if every registered check returns true.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Collections.Concurrent;

namespace net.xBei.WebApi.Repository.HealthChecks;

public class ReadyHealthCheck : IHealthCheck
{
    private readonly static ConcurrentDictionary<string, Func<IServiceProvider, Task<bool>>> CheckList = new();

    public ReadyHealthCheck(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    private readonly IServiceProvider serviceProvider;

    public static void AddCheckList(string key, Func<IServiceProvider, Task<bool>> check)
    {
        // Registering an existing key replaces its check.
        CheckList.AddOrUpdate(key, check, (k, ov) => check);
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Checks run one after another and stop at the first false. An empty registry reports
        // healthy, and exceptions from a check are not caught here.
        foreach (var item in CheckList)
        {
            var check = item.Value;
            if (!await check(serviceProvider))
            {
                return HealthCheckResult.Unhealthy("An unhealthy result.");
            }
        }
        return HealthCheckResult.Healthy("A healthy result.");
    }
}
