/*
 * Configuration helpers that read a value by a dotted path and bind a section to a settings type.
 * They also register options through a chainable pair of services and configuration.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using net.xBei.Helper;
using net.xBei.WebApi.Configurations;

namespace net.xBei.WebApi.Helper;

public static class ConfigurationHelper
{
    public static T GetValueByPath<T>(this IConfiguration configuration, string path)
    {
        // Dotted paths recurse one section at a time: "Redis.Db.Index" reads section Redis, then
        // section Db, then the value Index.
        if (path.Contains('.'))
        {
            var pathArray = path.Split(".");
            return GetValueByPath<T>(configuration.GetSection(pathArray[0]),
                pathArray.Skip(1).JoinBy('.'));
        }

        // An absent key yields default(T); the ! only silences the nullable warning.
        return configuration.GetValue<T>(path)!;
    }

    public static TSettings GetSettings<TSettings>(this IConfiguration configuration, string key)
    {
        return configuration.GetSection(key).Get<TSettings>()!;
    }

    public static TSettings GetSettings<TSettings>(this WebApplication app, string key)
    {
        return app.Configuration.GetSettings<TSettings>(key);
    }

    public static (IServiceCollection services, IConfiguration configuration) SetupConfigurations(this IServiceCollection services, IConfiguration configuration)
    {
        // Pairing the two lets calls chain as
        // services.SetupConfigurations(config).Configure<A>().Configure<B>().
        return (services, configuration);
    }
    
    public static (IServiceCollection services, IConfiguration configuration) Configure<Settings>(this (IServiceCollection services, IConfiguration configuration) setup)
        where Settings : class, IAutoLoadConfigurations
    {
        Type settingType = typeof(Settings);
        var attribute = settingType.GetCustomAttribute<AutoLoadConfigurationsAttribute>();
        // The section is named by the type's AutoLoadConfigurations attribute, or by the type name
        // when there is no attribute.
        setup.services.Configure<Settings>(setup.configuration.GetSection(attribute?.SectionName ?? settingType.Name));
        return setup;
    }
}
