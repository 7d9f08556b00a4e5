/*
 * Keeps per-user entries in an IMemoryCache by prefixing each key with a user identifier, using
 * one of two schemes. The "ForUser" methods take the user id from browser local storage, and the
 * CurrentSystem key also gets a project id read from session storage. The "ForCurrentUser" methods
 * take an openId or unionId claim from the authentication state, or the stored openid when that is
 * unavailable. When no identifier resolves, reads return default, writes and removals do nothing,
 * and get-or-create runs the factory without caching. For CurrentSystem, SetForUserAsync writes
 * the project id to session storage before deriving the key, so later reads build the same
 * project-specific key.
 */
using Microsoft.Extensions.Caching.Memory;
using Bio.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using System.Text.Json;

namespace Bio.Shared.Services;

/// <summary>
/// 基于用户隔离的内存缓存服务
/// 所有缓存项都与当前登录用户关联，确保不同用户之间的数据隔离
/// </summary>
public class MemoryCacheService : ICacheService
{
    private readonly IMemoryCache _memoryCache;
    private readonly LocalStorageService _localStorageService;
    /// <summary>
    /// Optional; when null, the current-user key scheme always falls back to the openid in local
    /// storage.
    /// </summary>
    private readonly AuthenticationStateProvider? _authStateProvider;
    private readonly ILogger<MemoryCacheService> _logger;
    /// <summary>
    /// The only key whose user-scoped cache key can carry a project id suffix.
    /// </summary>
    private const string CurrentSystemCacheKey = "CurrentSystem";
    /// <summary>
    /// Written by SetForUserAsync from the cached value's project_id and read back when building
    /// the CurrentSystem cache key.
    /// </summary>
    private const string CurrentProjectIdSessionKey = "current_project_id"; // Key for session storage
    /// <summary>
    /// Applied as an absolute expiry whenever a caller passes no expiration, so an entry lapses
    /// eight hours after it is written, however often it is read.
    /// </summary>
    private readonly TimeSpan _defaultExpiry = TimeSpan.FromHours(8);

    public MemoryCacheService(
        IMemoryCache memoryCache, 
        LocalStorageService localStorageService,
        ILogger<MemoryCacheService> logger,
        AuthenticationStateProvider? authStateProvider = null)
    {
        _memoryCache = memoryCache;
        _localStorageService = localStorageService;
        _authStateProvider = authStateProvider;
        _logger = logger;
    }

    /// <summary>
    /// 为键添加用户ID前缀，实现基于用户的缓存隔离
    /// </summary>
    private async Task<string?> GetCacheKeyForUserAsync(string key)
    {
        // 从LocalStorage获取真实UserId
        var userId = await _localStorageService.GetUserIdAsync();

        // 如果用户ID无效，返回null
        if (string.IsNullOrEmpty(userId))
        {
            _logger.LogWarning("无法获取用户ID，无法生成用户缓存键。");
            // A null key makes every ForUser caller skip the cache rather than store entries under
            // a shared, user-less key.
            return null;
        }

        // 特别处理 CurrentSystemCacheKey 键
        if (key == CurrentSystemCacheKey)
        { 
            var projectId = await _localStorageService.GetSessionItemAsync(CurrentProjectIdSessionKey);

            // Example: user id "42" and project id "p1" give "User_42_CurrentSystem_p1"; with no
            // project id the result is "User_42_CurrentSystem", so entries for different projects
            // stay apart.
            if (!string.IsNullOrEmpty(projectId))
            {
                // 返回包含项目 ID 的特定缓存键格式
                return $"User_{userId}_{key}_{projectId}";
            }
            
            else
            {
                // 如果项目 ID 丢失，记录日志并回退到通用键
                _logger.LogDebug("请求CurrentSystem缓存，但SessionStorage中没有找到projectId，将使用通用键。");
                // Fall through to the generic key format below
            }
        }
        // For other keys or if CurrentSystemCacheKey lacks projectId, use the generic format
        return $"User_{userId}_{key}";
    }



    /// <summary>
    /// 为键添加用户ID前缀，实现基于当前用户的缓存隔离
    /// </summary>

    private async Task<string?> GetCacheKeyForCurrentUserAsync(string key)
    {
        var openId = await GetOpenIdAsync();

        // 如果openId无效，返回null
        if (string.IsNullOrEmpty(openId))
        {
            _logger.LogWarning("无法获取openId，无法生成当前用户缓存键。");
            return null;
        }

        // Example: openId "o1" and key "Cart" give "User_o1_Cart"; both schemes share the "User_"
        // prefix, so entries are separated only by the identifier value.
        return $"User_{openId}_{key}";
    }



    /// <summary>
    /// 从JWT token获取当前用户的OpenId或UnionId
    /// 至少需要其中一个来标识用户
    /// </summary>
    private async Task<string?> GetOpenIdAsync()
    {
        // 优先从认证状态获取（JWT token）
        if (_authStateProvider != null)
        {
            // Any exception from the authentication provider is logged and handled as if no claim
            // were found, so lookup continues with local storage.
            try
            {
                var authState = await _authStateProvider.GetAuthenticationStateAsync();
                if (authState?.User?.Identity?.IsAuthenticated == true)
                {
                    // 优先使用 OpenId，如果没有则使用 UnionId
                    var openId = authState.User.FindFirst("openId")?.Value 
                                ?? authState.User.FindFirst("unionId")?.Value;
                    // An empty claim value counts as missing, so an authenticated user with
                    // neither claim still falls through to the local storage openid.
                    if (!string.IsNullOrEmpty(openId))
                    {
                        return openId;
                    }
                    // 如果token中没有，回退到LocalStorage
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "从JWT token获取OpenId失败，回退到LocalStorage");
            }
        }

        // 回退：从LocalStorage获取
        return await _localStorageService.GetOpenIdAsync();
    }


    /// <summary>
    /// 移除指定的缓存键
    /// </summary>
    /// <param name="key">The key of the cache entry to remove.</param>
    public void Remove(string key)
    {
        // Removes the key exactly as given, with no user prefix, so it only reaches user-scoped
        // entries if the caller passes the full prefixed key.
        _memoryCache.Remove(key);
    }

    /// <summary>
    /// 清空所有缓存
    /// </summary>
    public void Clear()
    {
        // Removes nothing; the call only logs a warning.
        _logger.LogWarning("ICacheService.Clear() is not efficiently implemented by MemoryCacheService and was not executed.");
    }

    #region 按用户隔离的方法（推荐使用）

    /// <summary>
    /// 获取缓存值（按用户隔离）
    /// </summary>
    public async Task<T?> GetForUserAsync<T>(string key)
    {
        var cacheKey = await GetCacheKeyForUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            // A missing user id returns the same default as a cache miss; TryGetValueForUserAsync
            // lets callers tell these cases apart.
            return default(T?);
        }
        return _memoryCache.Get<T?>(cacheKey);
    }

    /// <summary>
    /// 设置缓存值（按用户隔离）
    /// </summary>
    public async Task SetForUserAsync<T>(string key, T? value, TimeSpan? expiration = null)
    {
        // Extract projectId (reflection) and save to sessionStorage
        // Do this *before* potentially skipping memoryCache.Set
        if (key == CurrentSystemCacheKey)
        {
            if (value != null)
            {
                try
                {
                    // Use reflection to get the "project_id" property 
                    var valueType = value.GetType();
                    // The property is found by the exact name "project_id" and must be declared as
                    // Guid?; a plain Guid property fails the type check below and clears the
                    // session item.
                    var projectIdProperty = valueType.GetProperty("project_id");
                    if (projectIdProperty != null && projectIdProperty.PropertyType == typeof(Guid?))
                    {
                        Guid? projectId = (Guid?)projectIdProperty.GetValue(value);
                        if (projectId != null)
                        {
                            // SetSessionItemAsync removes the item instead when handed an empty
                            // string, but a Guid's string form is never empty.
                            await _localStorageService.SetSessionItemAsync(CurrentProjectIdSessionKey, projectId.Value.ToString());
                        }
                        else
                        {
                            await _localStorageService.RemoveSessionItemAsync(CurrentProjectIdSessionKey); // Clear if ID is null
                        }
                    }
                    else
                    {
                        _logger.LogWarning("The provided value for 'CurrentSystem' does not have a 'project_id' property of type Guid?.");
                        await _localStorageService.RemoveSessionItemAsync(CurrentProjectIdSessionKey); // Clear session item on error
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "从'CurrentSystem'缓存值中通过反射提取'project_id'失败。");
                    await _localStorageService.RemoveSessionItemAsync(CurrentProjectIdSessionKey); // Clear session item on error
                }
            }
            else
            {
                // A null CurrentSystem value clears the project id, so the key derived below takes
                // the generic form.
                await _localStorageService.RemoveSessionItemAsync(CurrentProjectIdSessionKey); // Clear if value is null
            }
        }
        // Set in-memory cache
        var cacheKeyToSet = await GetCacheKeyForUserAsync(key); // Re-evaluate key after potential session save
        // The key is derived after the session update, so a value whose project_id is "p2" for
        // user "42" is stored as "User_42_CurrentSystem_p2".
        if (string.IsNullOrEmpty(cacheKeyToSet))
        {
            return;
        }

        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = expiration ?? _defaultExpiry
        };

        _memoryCache.Set(cacheKeyToSet, value, options);
    }

    /// <summary>
    /// 移除缓存项（按用户隔离）
    /// </summary>
    public async Task RemoveForUserAsync(string key)
    {
        if (key == CurrentSystemCacheKey)
        {
            // The project id is cleared before the key is derived, so this key and any
            // CurrentSystem key built later take the generic form until a new value is set.
            await _localStorageService.RemoveSessionItemAsync(CurrentProjectIdSessionKey);
        }

        var cacheKey = await GetCacheKeyForUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey)) 
        {
            return;
        }
        _memoryCache.Remove(cacheKey);
    }

    /// <summary>
    /// 尝试获取缓存值（按用户隔离）
    /// </summary>
    public async Task<(bool Found, T? Value)> TryGetValueForUserAsync<T>(string key)
    {
        var cacheKey = await GetCacheKeyForUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            // A missing user id reports not-found rather than a cached default.
            return (false, default(T));
        }
        // The found flag separates a stored null or default value from a key that is absent.
        var found = _memoryCache.TryGetValue<T?>(cacheKey, out var value);
        return (found, value);
    }

    /// <summary>
    /// 获取缓存项，如果不存在则使用提供的工厂方法创建（按用户隔离）
    /// </summary>
    public async Task<T?> GetOrCreateForUserAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiration = null)
    {
        var cacheKey = await GetCacheKeyForUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            // Without a user id the factory runs on every call and its result is never cached.
            return await factory();
        }
        
        return await _memoryCache.GetOrCreateAsync<T?>(cacheKey, async entry =>
        {
            // The expiry is set on the entry before the factory is awaited, so it applies to
            // whatever value the factory returns.
            entry.AbsoluteExpirationRelativeToNow = expiration ?? _defaultExpiry;
            return await factory();
        });
    }

    /// <summary>
    /// Gets the OpenId or UnionId of the current logged-in user.
    /// </summary>
    public async Task<string> GetCurrentUserIdAsync()
    {
        // Calls the existing private helper which reads from the auth state or LocalStorage
        var openId = await GetOpenIdAsync();
        
        // Return the retrieved OpenId, or empty string if null/not found
        return openId ?? string.Empty;
    }

    #endregion

    #region 当前用户缓存方法
    /// <summary>
    /// 使用基于OpenId的键从缓存中获取指定类型的对象,使用基于当前用户的缓存键，支持可空值类型
    /// </summary>
    /// <typeparam name="T">缓存值的类型</typeparam>
    public async Task<T?> GetForCurrentUserAsync<T>(string key)
    {
        var cacheKey = await GetCacheKeyForCurrentUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            return default(T?);
        }
        
        // The untyped TryGetValue returns an object, which is matched against T below instead of
        // being cast directly.
        if (_memoryCache.TryGetValue(cacheKey, out var cachedValue))
        {
            // 如果缓存的值已经是期望的类型，直接返回
            if (cachedValue is T value)
            {
                return value;
            }
            
            // 如果缓存的值是 JsonElement（来自System.Text.Json序列化），尝试反序列化
            if (cachedValue is JsonElement jsonElement)
            {
                try
                {
                    // A JsonElement is turned back into raw JSON text and deserialized as T; on
                    // failure the error is logged and default is returned.
                    return JsonSerializer.Deserialize<T>(jsonElement.GetRawText());
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "反序列化缓存失败: Key={CacheKey}", cacheKey);
                    return default(T?);
                }
            }
        }
        
        // A cached value that is neither T nor a JsonElement yields default, the same as a miss.
        return default(T);
    }

    /// <summary>
    /// 设置缓存，使用基于当前用户的缓存键
    /// </summary>
    /// <typeparam name="T">缓存值的类型</typeparam>
    public async Task SetForCurrentUserAsync<T>(string key, T value, TimeSpan? expiration = null)
    {
        var cacheKey = await GetCacheKeyForCurrentUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            // Without an openId the value is not stored, and no error is raised.
            return;
        }
        
        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = expiration ?? _defaultExpiry
        };

        _memoryCache.Set(cacheKey, value, options);
    }

    /// <summary>
    /// 移除指定的缓存项，使用基于当前用户的缓存键
    /// </summary>
    public async Task RemoveForCurrentUserAsync(string key)
    {
        var cacheKey = await GetCacheKeyForCurrentUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            return;
        }
        
        // Removes only the entry under the current openId prefix; entries under the user-id scheme
        // stay cached.
        _memoryCache.Remove(cacheKey);
    }



    /// <summary>
    /// 获取或创建缓存值，使用基于当前用户的缓存键
    /// </summary>
    public async Task<T?> GetOrCreateForCurrentUserAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiration = null)
    {
        var cacheKey = await GetCacheKeyForCurrentUserAsync(key);
        if (string.IsNullOrEmpty(cacheKey))
        {
            // 如果无法生成缓存键，直接执行工厂方法
            return await factory();
        }
        
        return await _memoryCache.GetOrCreateAsync<T?>(cacheKey, async (entry) =>
        {
            // Uses the same absolute-expiry rule as SetForCurrentUserAsync: the given expiration,
            // or eight hours.
            entry.AbsoluteExpirationRelativeToNow = expiration ?? _defaultExpiry;
            return await factory();
        });
    }

    #endregion


}
