/*
 * Measures how long each controller action takes and publishes the timing as an event. The
 * stopwatch wraps only the awaited next(), so the time covers the action and any later action
 * filters but not the execution of the result. The event carries the application name, the
 * controller and action names, and the elapsed time.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using net.xBei.WebApi.Repository;

namespace net.xBei.WebApi.Filters;

/// <summary>
/// Times each action and fires "ApiLogger" on the EventService, where ApiTimerService takes it.
/// </summary>
public class ApiTimerFilter : IAsyncActionFilter
{
    private readonly EventService eventService;
    private readonly IHostEnvironment environment;

    public ApiTimerFilter(EventService eventService, IHostEnvironment environment)
    {
        this.eventService = eventService;
        this.environment = environment;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var stopwatch = Stopwatch.StartNew();
        await next();
        stopwatch.Stop();
        // The cast gives null for a descriptor that is not a controller action, and Controller and
        // Action are then sent as null.
        var descriptor = context.ActionDescriptor as ControllerActionDescriptor;
        await eventService.FireAsync("ApiLogger", new EventData
        {
            Service = environment.ApplicationName,
            Controller = descriptor?.ControllerName,
            Action = descriptor?.ActionName,
            Elapsed = stopwatch.Elapsed,
        });
    }

    public class EventData
    {
        public string? Service { get; set; }
        public string? Controller { get; set; }
        public string? Action { get; set; }
        public TimeSpan Elapsed { get; set; }
    }
}
