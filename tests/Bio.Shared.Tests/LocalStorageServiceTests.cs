/*
 * Tests LocalStorageService against the test host's browser. Session items are set, read and
 * removed, and an empty value removes an item. The user id and openId are kept in local storage,
 * where ClearAsync drops them but leaves keys the service did not write.
 */
using Bio.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Bio.Shared.Tests;

public class LocalStorageServiceTests
{
    private readonly IServiceProvider _services = TestHost.Services();
    private LocalStorageService Storage => _services.GetRequiredService<LocalStorageService>();

    [Fact]
    public async Task SessionItems_AreSetReadAndRemoved()
    {
        await Storage.SetSessionItemAsync("tab", "orders");
        Assert.Equal("orders", await Storage.GetSessionItemAsync("tab"));

        await Storage.RemoveSessionItemAsync("tab");
        Assert.Null(await Storage.GetSessionItemAsync("tab"));
    }

    [Fact]
    public async Task SetSessionItem_WithAnEmptyValue_RemovesTheItem()
    {
        await Storage.SetSessionItemAsync("tab", "orders");
        // Setting an empty string counts as removal, so the read gives null rather than an empty
        // string.
        await Storage.SetSessionItemAsync("tab", "");
        Assert.Null(await Storage.GetSessionItemAsync("tab"));
    }

    [Fact]
    public async Task SignedInUser_IsKeptInLocalStorage_AndClearRemovesOnlyItsKeys()
    {
        // The raw IJSRuntime writes a theme key past the service, so the last assertion can show
        // that ClearAsync leaves it.
        var browser = _services.GetRequiredService<IJSRuntime>();
        await browser.InvokeVoidAsync("localStorage.setItem", "theme", "dark");
        await Storage.SetUserIdAsync("u1");
        await Storage.SetOpenIdAsync("o1");
        Assert.Equal("u1", await Storage.GetUserIdAsync());
        Assert.Equal("o1", await Storage.GetOpenIdAsync());

        await Storage.ClearAsync();

        Assert.Null(await Storage.GetUserIdAsync());
        Assert.Null(await Storage.GetOpenIdAsync());
        Assert.Equal("dark", await browser.InvokeAsync<string>("localStorage.getItem", "theme"));
    }
}
