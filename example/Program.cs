using net.xBei.Repository;
using net.xBei.WebApi.Filters;
using net.xBei.WebApi.Repository;
using net.xBei.WebApi.Repository.HealthChecks;
using xBei.Redis.Extension;

// The host's part: Redis client, event bus, API timings, health checks and one file download.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(new RedisClient(builder.Configuration["Redis"]!));
builder.Services.AddSingleton<EventService>();
builder.Services.AddHostedService<ApiTimerService>();
builder.Services.AddControllers(options => options.Filters.Add<ApiTimerFilter>());
builder.Services.AddHealthChecks()
    .AddCheck<ReadyHealthCheck>("ready")
    .AddCheck<RedisHealthCheck>("redis");

var app = builder.Build();
app.MapControllers();
app.MapHealthChecks("/health");
app.Run();
