// 替身：浏览器。一个 IJSRuntime，只提供 LocalStorageService 调用的
// localStorage / sessionStorage 的 setItem、getItem、removeItem，存于内存。
using Microsoft.JSInterop;

namespace Bio.Shared.Stubs;

/// <summary>
/// 浏览器替身：内存中的 localStorage 与 sessionStorage
/// </summary>
public class BrowserStorage : IJSRuntime
{
    private readonly Dictionary<string, Dictionary<string, string>> _stores = new()
    {
        ["localStorage"] = new(),
        ["sessionStorage"] = new()
    };

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    /// <summary>
    /// The cancellation token is ignored and every call completes at once, whereas Blazor's runtime
    /// can cancel a pending JS call through it.
    /// </summary>
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        var dot = identifier.IndexOf('.');
        if (dot < 0 || !_stores.TryGetValue(identifier[..dot], out var store))
        {
            throw new JSException($"{identifier} is not defined");
        }
        var key = (string)args![0]!;
        string? result = null;
        switch (identifier[(dot + 1)..])
        {
            case "setItem": store[key] = args[1]?.ToString() ?? "null"; break;
            case "getItem": result = store.GetValueOrDefault(key); break; // 浏览器对缺少的键返回 null
            case "removeItem": store.Remove(key); break;
            default: throw new JSException($"{identifier} is not a function");
        }
        return ValueTask.FromResult((TValue)(object?)result!);
    }
}
