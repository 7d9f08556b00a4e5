using Microsoft.JSInterop;

namespace Bio.Shared.Services;

/// <summary>
/// Wraps browser localStorage and sessionStorage through JS interop. localStorage holds the user_id
/// and openid keys across sessions. sessionStorage items live only as long as the browser tab's
/// session.
/// </summary>
public class LocalStorageService
{
    private readonly IJSRuntime _jsRuntime;
    private const string UserIdKey = "user_id";
    private const string OpenIdKey = "openid";

    public LocalStorageService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// 设置 Local Storage 项
    /// </summary>
    /// <param name="key">键</param>
    /// <param name="value">值</param>
    private async Task SetLocalStorageItemAsync(string key, string value)
    {
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, value);
    }
    private async Task<string> GetLocalStorageItemAsync(string key)
    {
        // Web Storage getItem returns null for a missing key, so this can yield null despite the
        // non-nullable string signature.
        return await _jsRuntime.InvokeAsync<string>("localStorage.getItem", key);
    }
    private async Task RemoveLocalStorageItemAsync(string key)
    {
        await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
    }
    /// <summary>
    /// 设置 Session Storage 项
    /// </summary>
    public async Task SetSessionItemAsync(string key, string value)
    {
        // A null or empty value is removed rather than stored, so a later GetSessionItemAsync
        // returns null instead of an empty string.
        if (string.IsNullOrEmpty(value))
        {
            await RemoveSessionItemAsync(key); // If value is null or empty, remove it
        }
        else
        {
            await _jsRuntime.InvokeVoidAsync("sessionStorage.setItem", key, value);
        }
    }
    /// <summary>
    /// 获取 Session Storage 项
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>值</returns>
    public async Task<string?> GetSessionItemAsync(string key)
    {
        return await _jsRuntime.InvokeAsync<string>("sessionStorage.getItem", key);
    }
    /// <summary>
    /// 移除 Session Storage 项
    /// </summary>
    /// <param name="key">键</param>
    public async Task RemoveSessionItemAsync(string key)
    {
        await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", key);
    }
    //--user id
    /// <summary>
    /// 设置用户 ID 到 Local Storage
    /// </summary>
    /// <param name="userId">用户 ID</param>
    public async Task SetUserIdAsync(string userId)
    {
        // Unlike SetSessionItemAsync, an empty value is stored as is rather than removed.
        await SetLocalStorageItemAsync(UserIdKey, userId);
    }

    /// <summary>
    /// 获取用户 ID
    /// </summary>
    /// <returns>用户 ID</returns>
    public async Task<string?> GetUserIdAsync()
    {
        return await GetLocalStorageItemAsync(UserIdKey);
    }
    //--openid
    /// <summary>
    /// 设置 OpenId 到 Local Storage
    /// </summary>
    /// <param name="openId">OpenId</param>
    public async Task SetOpenIdAsync(string openId)
    {
        await SetLocalStorageItemAsync(OpenIdKey, openId);
    }

    /// <summary>
    /// 获取 OpenId
    /// </summary>
    /// <returns>OpenId</returns>
    public async Task<string?> GetOpenIdAsync()
    {
        return await GetLocalStorageItemAsync(OpenIdKey);
    }

    /// <summary>
    /// 清空所有与本应用相关的 Local Storage 项。
    /// 注意：此方法只清除应用自己管理的 key，不会清空整个 Local Storage。
    /// 这样可以避免影响同源下的其他应用。
    /// </summary>
    public async Task ClearAsync()
    {
        // Session storage items, such as a current project id kept by callers, are left in place.
        await RemoveLocalStorageItemAsync(UserIdKey);
        await RemoveLocalStorageItemAsync(OpenIdKey);
    }
}
