namespace Bio.Shared.Interfaces;

/// <summary>
/// 缓存服务：按用户隔离的缓存
/// </summary>
public interface ICacheService
{
    /// <summary>
    /// 移除指定的缓存键
    /// </summary>
    void Remove(string key);

    /// <summary>
    /// 清空所有缓存
    /// </summary>
    void Clear();

    /// <summary>
    /// 获取缓存值（按用户隔离）
    /// </summary>
    Task<T?> GetForUserAsync<T>(string key);

    /// <summary>
    /// 设置缓存值（按用户隔离）
    /// </summary>
    Task SetForUserAsync<T>(string key, T? value, TimeSpan? expiration = null);

    /// <summary>
    /// 移除缓存项（按用户隔离）
    /// </summary>
    Task RemoveForUserAsync(string key);

    /// <summary>
    /// 尝试获取缓存值（按用户隔离）
    /// </summary>
    Task<(bool Found, T? Value)> TryGetValueForUserAsync<T>(string key);

    /// <summary>
    /// 获取缓存项，如果不存在则使用提供的工厂方法创建（按用户隔离）
    /// </summary>
    Task<T?> GetOrCreateForUserAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiration = null);

    /// <summary>
    /// 获取当前用户的OpenId或UnionId
    /// </summary>
    Task<string> GetCurrentUserIdAsync();

    /// <summary>
    /// 获取缓存值，使用基于当前用户的缓存键
    /// </summary>
    Task<T?> GetForCurrentUserAsync<T>(string key);

    /// <summary>
    /// 设置缓存，使用基于当前用户的缓存键
    /// </summary>
    Task SetForCurrentUserAsync<T>(string key, T value, TimeSpan? expiration = null);

    /// <summary>
    /// 移除缓存项，使用基于当前用户的缓存键
    /// </summary>
    Task RemoveForCurrentUserAsync(string key);

    /// <summary>
    /// 获取或创建缓存值，使用基于当前用户的缓存键
    /// </summary>
    Task<T?> GetOrCreateForCurrentUserAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiration = null);
}
