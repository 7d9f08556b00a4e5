/*
 * Reads the example's appsettings.json from beside the binary and registers the services a
 * back-end host would register. WeChat HTTP calls go to the in-process WechatServer handler, and
 * browser storage goes to the in-memory BrowserStorage.
 */
using Bio.Shared.Interfaces;
using Bio.Shared.Services;
using Bio.Shared.Stubs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Bio.Shared.Example;

/// <summary>
/// 后端宿主的那一份：注册 Bio.Shared 的服务，浏览器与微信服务器由 stubs/ 的替身代替
/// </summary>
public static class BackEndHost
{
    /// <summary>
    /// 读取示例的 appsettings.json
    /// </summary>
    public static IConfiguration Configuration()
        => new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();

    /// <summary>
    /// 如后端宿主那样注册服务
    /// </summary>
    public static IServiceCollection AddBackEnd(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddLogging();
        services.AddMemoryCache();
        services.AddSingleton<WechatServer>();
        services.AddHttpClient();
        // Every HttpClient the factory builds, including the typed client for WechatService
        // registered below, gets the singleton WechatServer as its primary handler, so no request
        // leaves the process.
        services.ConfigureHttpClientDefaults(http => http.ConfigurePrimaryHttpMessageHandler(provider => provider.GetRequiredService<WechatServer>()));
        // This is scoped, so each scope gets its own BrowserStorage, and values stored through it
        // last only as long as that scope.
        services.AddScoped<IJSRuntime, BrowserStorage>();
        services.AddScoped<LocalStorageService>();
        services.AddScoped<ICacheService, MemoryCacheService>();
        services.AddHttpClient<IWechatService, WechatService>();
        return services;
    }
}
