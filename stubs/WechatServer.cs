// 替身：微信服务器（api.weixin.qq.com、mp.weixin.qq.com，以及 CustomWeChatTokenService 所指的令牌服务）。
// 一个 HttpMessageHandler，不联网：按路径由请求本身算出答案，只认它自己发出的 access_token 与 ticket。
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Configuration;

namespace Bio.Shared.Stubs;

/// <summary>
/// 微信服务器替身：认得配置 WeChatAppKeys 中的 AppId 与 AppSecret
/// </summary>
public class WechatServer : HttpMessageHandler
{
    // 1x1 的空白 PNG，作二维码图片的占位
    private static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");
    private readonly Dictionary<string, string> _secrets = new(); // AppId -> AppSecret
    /// <summary>
    /// Issued tokens are never removed, so a token stays valid for the life of this object even
    /// though the reply says expires_in 7200. WeChat rejects a token once those 7200 seconds have
    /// passed.
    /// </summary>
    private readonly HashSet<string> _tokens = new();
    private readonly HashSet<string> _tickets = new();
    private int _messages;

    public WechatServer(IConfiguration configuration)
    {
        var keys = configuration.GetSection("WeChatAppKeys").Get<Dictionary<string, string>>() ?? new();
        foreach (var (name, appId) in keys)
        {
            if (name.EndsWith("AppId") && keys.TryGetValue(name[..^2] + "Secret", out var secret))
            {
                _secrets[appId] = secret;
            }
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var query = HttpUtility.ParseQueryString(uri.Query);
        var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken)).RootElement;
        lock (_tokens)
        {
            if (query["grant_type"] == "client_credential") // 令牌服务，不论其主机
            {
                if (!Known(query["appid"], query["secret"])) return Error(40125, "invalid appsecret");
                var token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                return Json(new { access_token = token, expires_in = 7200 });
            }
            switch (uri.AbsolutePath)
            {
                case "/sns/jscode2session":
                    if (!Known(query["appid"], query["secret"])) return Error(40125, "invalid appsecret");
                    var jsCode = query["js_code"];
                    if (string.IsNullOrEmpty(jsCode)) return Error(40029, "invalid code");
                    // Any non-empty js_code is accepted again and again and always yields the same
                    // openid and session_key. WeChat accepts a login code only once and only for a
                    // few minutes.
                    var openid = "o" + Hash("openid:" + jsCode)[..27];
                    return Json(new { openid, session_key = Hash("session:" + jsCode)[..24], unionid = UnionId(openid) });
                case "/cgi-bin/showqrcode":
                    return _tickets.Contains(query["ticket"] ?? "")
                        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(BlankPng) }
                        : new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            if (!_tokens.Contains(query["access_token"] ?? ""))
            {
                return Error(40001, "invalid credential, access_token is invalid or not latest");
            }
            switch (uri.AbsolutePath)
            {
                case "/cgi-bin/message/template/send":
                case "/cgi-bin/message/subscribe/send":
                case "/cgi-bin/message/custom/send":
                    if (string.IsNullOrEmpty(Text(body, "touser"))) return Error(40003, "invalid openid");
                    return Json(new { errcode = 0, errmsg = "ok", msgid = ++_messages });
                case "/wxa/generatescheme":
                    var jump = body.GetProperty("jump_wxa");
                    return Json(new { errcode = 0, errmsg = "ok", openlink = "weixin://dl/business/?t=" + Hash(Text(jump, "path") + "?" + Text(jump, "query"))[..12] });
                case "/wxa/generate_urllink":
                    var expireType = body.TryGetProperty("expire_type", out var type) ? type.GetInt32() : 0;
                    var expiresRight = expireType switch
                    {
                        0 => body.TryGetProperty("expire_time", out var time) && time.GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        1 => body.TryGetProperty("expire_interval", out var days) && days.GetInt32() is >= 1 and <= 30,
                        _ => false
                    };
                    if (!expiresRight) return Error(40097, "invalid args");
                    return Json(new { errcode = 0, errmsg = "ok", url_link = "https://wxaurl.cn/" + Hash(Text(body, "path") + "?" + Text(body, "query"))[..12] });
                case "/wxa/business/getuserphonenumber":
                    var phoneCode = Text(body, "code");
                    if (string.IsNullOrEmpty(phoneCode)) return Error(40029, "invalid code");
                    // The number is a hash of the code, so repeating a code repeats the number.
                    // WeChat lets a phone-number code be used only once.
                    var phone = "13" + (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(phoneCode))) % 1_000_000_000).ToString("D9");
                    return Json(new { errcode = 0, errmsg = "ok", phone_info = new { phoneNumber = phone, purePhoneNumber = phone, countryCode = "86" } });
                case "/cgi-bin/qrcode/create":
                    var scene = body.GetProperty("action_info").GetProperty("scene").GetProperty("scene_str").GetString();
                    var ticket = "gQ" + Hash("ticket:" + scene)[..30];
                    _tickets.Add(ticket);
                    return Json(new { ticket, url = "http://weixin.qq.com/q/" + Hash(scene!)[..22] });
                case "/cgi-bin/user/info":
                    var userOpenId = query["openid"];
                    if (string.IsNullOrEmpty(userOpenId)) return Error(40003, "invalid openid");
                    // Any non-empty openid is reported as a subscribed user, while WeChat answers
                    // an openid it does not know with an error.
                    return Json(new { subscribe = 1, openid = userOpenId, unionid = UnionId(userOpenId) });
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }

    private bool Known(string? appId, string? secret) => _secrets.TryGetValue(appId ?? "", out var known) && known == secret;

    private static string UnionId(string openid) => "u" + Hash("unionid:" + openid)[..27];

    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static HttpResponseMessage Error(int errcode, string errmsg) => Json(new { errcode, errmsg });

    private static HttpResponseMessage Json(object value)
        => new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}
