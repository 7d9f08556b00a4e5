/*
 * Tests the ICacheService registered by the back end. The ForUser methods key entries by the user
 * id kept in local storage, so switching that id switches the entries seen; with no id, nothing is
 * stored and a factory runs on every call. The CurrentSystem key is further split by project, with
 * the chosen project id kept in session storage. The ForCurrentUser methods key by openId, taken
 * from an openId claim when a signed-in user is registered, else from local storage.
 */
using Bio.Shared.Interfaces;
using Bio.Shared.Services;
using Bio.Shared.Stubs;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Shared.Tests;

public class MemoryCacheServiceTests
{
    private record CurrentSystem(Guid? project_id, string Name);

    private readonly IServiceProvider _services = TestHost.Services();
    private ICacheService Cache => _services.GetRequiredService<ICacheService>();
    private LocalStorageService Storage => _services.GetRequiredService<LocalStorageService>();

    [Fact]
    public async Task ForUser_CachesUnderTheUserIdInLocalStorage()
    {
        await Storage.SetUserIdAsync("u1");
        await Cache.SetForUserAsync("orders", 3);
        Assert.Equal(3, await Cache.GetForUserAsync<int>("orders"));
        Assert.Equal((true, 3), await Cache.TryGetValueForUserAsync<int>("orders"));

        await Cache.RemoveForUserAsync("orders");
        Assert.False((await Cache.TryGetValueForUserAsync<int>("orders")).Found);

        // The entry was removed above, so this call runs the factory and stores 5; the next call
        // finds 5 and never uses the factory giving 6.
        Assert.Equal(5, await Cache.GetOrCreateForUserAsync<int>("orders", () => Task.FromResult(5)));
        Assert.Equal(5, await Cache.GetOrCreateForUserAsync<int>("orders", () => Task.FromResult(6)));
    }

    [Fact]
    public async Task ForUser_EntriesOfTwoUsersDoNotMeet()
    {
        await Storage.SetUserIdAsync("u1");
        await Cache.SetForUserAsync("orders", "u1's");
        await Storage.SetUserIdAsync("u2");
        Assert.Null(await Cache.GetForUserAsync<string>("orders"));

        await Cache.SetForUserAsync("orders", "u2's");
        await Storage.SetUserIdAsync("u1");
        Assert.Equal("u1's", await Cache.GetForUserAsync<string>("orders"));
    }

    [Fact]
    public async Task ForUser_WithNoUserId_CachesNothingAndStillRunsTheFactory()
    {
        // No user id was stored in this fresh host, so this Set is dropped.
        await Cache.SetForUserAsync("orders", "x");
        var runs = 0;
        for (var i = 0; i < 2; i++)
        {
            Assert.Equal("made", await Cache.GetOrCreateForUserAsync("orders", () => { runs++; return Task.FromResult<string?>("made"); }));
        }
        Assert.Equal(2, runs);
        // A count of 0 shows that neither the Set nor either factory result reached the memory
        // cache.
        Assert.Equal(0, ((MemoryCache)_services.GetRequiredService<IMemoryCache>()).Count);
    }

    [Fact]
    public async Task CurrentSystem_IsCachedPerProject_AndRemovingItDropsTheSessionProjectId()
    {
        await Storage.SetUserIdAsync("u1");
        var a = new CurrentSystem(Guid.NewGuid(), "A");
        var b = new CurrentSystem(Guid.NewGuid(), "B");
        await Cache.SetForUserAsync("CurrentSystem", a);
        await Cache.SetForUserAsync("CurrentSystem", b);
        // Each Set records the value's project_id in session storage, so after a then b the
        // session holds b's id.
        Assert.Equal(b.project_id.ToString(), await Storage.GetSessionItemAsync("current_project_id"));
        Assert.Equal(b, await Cache.GetForUserAsync<CurrentSystem>("CurrentSystem"));

        // Pointing the session back at a's id returns a, so b's Set went into a separate
        // per-project entry rather than overwriting a.
        await Storage.SetSessionItemAsync("current_project_id", a.project_id.ToString()!);
        Assert.Equal(a, await Cache.GetForUserAsync<CurrentSystem>("CurrentSystem"));

        await Cache.RemoveForUserAsync("CurrentSystem");
        Assert.Null(await Storage.GetSessionItemAsync("current_project_id"));
    }

    [Fact]
    public async Task ForCurrentUser_CachesUnderTheOpenIdInLocalStorage()
    {
        await Storage.SetOpenIdAsync("o1");
        Assert.Equal("o1", await Cache.GetCurrentUserIdAsync());

        await Cache.SetForCurrentUserAsync("profile", "p");
        Assert.Equal("p", await Cache.GetForCurrentUserAsync<string>("profile"));

        await Cache.RemoveForCurrentUserAsync("profile");
        Assert.Null(await Cache.GetForCurrentUserAsync<string>("profile"));

        Assert.Equal("made", await Cache.GetOrCreateForCurrentUserAsync("profile", () => Task.FromResult<string?>("made")));
        Assert.Equal("made", await Cache.GetOrCreateForCurrentUserAsync("profile", () => Task.FromResult<string?>("again")));
    }

    [Fact]
    public async Task ForCurrentUser_WithASignedInUser_KeysByTheOpenIdClaim()
    {
        // The change runs after AddBackEnd, so this SignedInUser is the last
        // AuthenticationStateProvider registered and the one resolved.
        var services = TestHost.Services(s => s.AddSingleton<AuthenticationStateProvider>(new SignedInUser("claim-openid")));
        var cache = services.GetRequiredService<ICacheService>();
        var storage = services.GetRequiredService<LocalStorageService>();
        await storage.SetOpenIdAsync("stored-openid");
        await cache.SetForCurrentUserAsync("profile", "p");
        // Changing the stored openId after the Set still finds the entry, so the key came from the
        // claim, not from local storage.
        await storage.SetOpenIdAsync("someone-else");

        Assert.Equal("claim-openid", await cache.GetCurrentUserIdAsync());
        Assert.Equal("p", await cache.GetForCurrentUserAsync<string>("profile"));
    }

    [Fact]
    public void Remove_RemovesARawKey_AndClearLeavesTheCache()
    {
        var memory = _services.GetRequiredService<IMemoryCache>();
        memory.Set("raw", 1);
        // Clear is expected to leave an entry written straight to IMemoryCache, while Remove
        // deletes it by the exact key given.
        Cache.Clear();
        Assert.True(memory.TryGetValue("raw", out _));

        Cache.Remove("raw");
        Assert.False(memory.TryGetValue("raw", out _));
    }
}
