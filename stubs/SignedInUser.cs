// 替身：登录。一个 AuthenticationStateProvider，给出 JWT 登录所带的 openId / unionId 声明，
// 如同后端宿主交给 MemoryCacheService 的那样。
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace Bio.Shared.Stubs;

/// <summary>
/// 登录替身：已登录用户及其 openId、unionId 声明
/// </summary>
public class SignedInUser : AuthenticationStateProvider
{
    private readonly ClaimsPrincipal _user;

    public SignedInUser(string? openId, string? unionId = null)
    {
        var claims = new List<Claim>();
        if (openId is not null) claims.Add(new Claim("openId", openId));
        if (unionId is not null) claims.Add(new Claim("unionId", unionId));
        _user = new ClaimsPrincipal(new ClaimsIdentity(claims, "jwt"));
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
        => Task.FromResult(new AuthenticationState(_user));
}
