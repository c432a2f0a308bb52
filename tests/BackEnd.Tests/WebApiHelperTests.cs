/*
 * Tests claim readers on ClaimsPrincipal, dotted-path lookup in configuration, and binding of
 * settings classes that implement IAutoLoadConfigurations.
 */
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Helper;

namespace BackEnd.Tests;

public class WebApiHelperTests
{
    [Fact]
    public void AuthorizationHelperReadsClaims()
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity([
            new Claim(ClaimTypes.Sid, "s-1"), new Claim("n", "42"), new Claim("bad", "x")]));
        Assert.Equal("s-1", user.GetSid());
        Assert.Equal(42, user.GetIntValue("n", -1));
        // GetIntValue returns the fallback both for a value that does not parse as an int and for
        // a missing claim.
        Assert.Equal(-1, user.GetIntValue("bad", -1));
        Assert.Equal(-1, user.GetIntValue("missing", -1));
    }

    [AutoLoadConfigurations(SectionName = "Mail")]
    public class MailSettings : IAutoLoadConfigurations { public string? Host { get; set; } }
    public class CacheSettings : IAutoLoadConfigurations { public int Seconds { get; set; } }

    /// <summary>
    /// In-memory configuration with one nested path and one section for each settings class.
    /// </summary>
    private static IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["A:B:C"] = "deep",
        ["Mail:Host"] = "smtp.local",
        ["CacheSettings:Seconds"] = "30",
    }).Build();

    [Fact]
    public void ConfigurationHelperReadsPathsAndSettings()
    {
        var configuration = Configuration();
        // Dotted paths map onto colon-separated configuration keys, so A.B.C reads A:B:C.
        Assert.Equal("deep", configuration.GetValueByPath<string>("A.B.C"));
        Assert.Equal("smtp.local", configuration.GetSettings<MailSettings>("Mail").Host);
    }

    [Fact]
    public void ConfigureBindsBySectionNameOrTypeName()
    {
        var services = new ServiceCollection();
        // MailSettings binds from Mail through its attribute, while CacheSettings has no attribute
        // and binds from the section named after its type.
        services.SetupConfigurations(Configuration()).Configure<MailSettings>().Configure<CacheSettings>();
        using var provider = services.BuildServiceProvider();
        Assert.Equal("smtp.local", provider.GetRequiredService<IOptions<MailSettings>>().Value.Host);
        Assert.Equal(30, provider.GetRequiredService<IOptions<CacheSettings>>().Value.Seconds);
    }
}
