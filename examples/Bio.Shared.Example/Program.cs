// Bio.Shared 的示例：做后端宿主的那一份，再以命令行给的 js_code 走一遍登录、按用户缓存、unionId 与 URL Link。
using Bio.Shared.Example;
using Bio.Shared.Interfaces;
using Bio.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

using var provider = new ServiceCollection().AddBackEnd(BackEndHost.Configuration()).BuildServiceProvider();
// LocalStorageService and ICacheService are registered as scoped, so all three services are
// resolved from this scope and are disposed when it ends.
using var scope = provider.CreateScope();
var wechat = scope.ServiceProvider.GetRequiredService<IWechatService>();
var storage = scope.ServiceProvider.GetRequiredService<LocalStorageService>();
var cache = scope.ServiceProvider.GetRequiredService<ICacheService>();

// A missing argument is sent as an empty js_code. Any reply without an openid ends the run below
// with exit code 1.
var login = await wechat.WxLogin(args.FirstOrDefault() ?? "");
if (string.IsNullOrEmpty(login.openid))
{
    Console.WriteLine($"WxLogin: errcode={login.errcode}, errmsg={login.errmsg}");
    return 1;
}
Console.WriteLine($"WxLogin: openid={login.openid}");

await storage.SetUserIdAsync(login.openid);
await storage.SetOpenIdAsync(login.openid);
await cache.SetForUserAsync("greeting", $"你好，{login.openid}");
Console.WriteLine($"Cache: {await cache.GetForUserAsync<string>("greeting")}");

var user = await wechat.GetUnionIdByOpenId(login.openid);
Console.WriteLine($"GetUnionIdByOpenId: unionid={user.unionid}");

// Expire type 1 asks for a link that lapses after expireInterval days. WechatServer accepts 1 to
// 30 days for this type, so 7 passes; otherwise the errcode and errmsg are printed instead of
// url_link.
var link = await wechat.GenerateUrlLinkAsync("pages/index/index", "from=example", expireType: 1, expireInterval: 7);
Console.WriteLine($"GenerateUrlLinkAsync: {link.url_link ?? $"errcode={link.errcode}, errmsg={link.errmsg}"}");
return 0;
