/*
 * Builds each test's services from the example back end's registrations and configuration, applies
 * a test's changes afterwards, and resolves from a new scope.
 */
using Bio.Shared.Example;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Shared.Tests;

/// <summary>
/// 测试用的服务：与示例相同的注册与替身，每次一个新的浏览器与微信服务器
/// </summary>
internal static class TestHost
{
    public static IServiceProvider Services(Action<IServiceCollection>? change = null)
    {
        var services = new ServiceCollection().AddBackEnd(BackEndHost.Configuration());
        change?.Invoke(services);
        return services.BuildServiceProvider().CreateScope().ServiceProvider;
    }
}
