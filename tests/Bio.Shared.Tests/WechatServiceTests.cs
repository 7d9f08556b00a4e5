/*
 * Tests WechatService against the test WeChat server registered by the example back end, with a
 * fresh host for each test instance. The tests cover app keys read from configuration, per-account
 * access-token caching and a rejected secret, messages, login and phone lookups, and mini-program
 * links with their argument checks. They also cover QR codes saved as PNG files under wwwroot and
 * how a reply's link text is rewritten into a mini-program anchor.
 */
using Bio.Shared.Example;
using Bio.Shared.Interfaces;
using Bio.Shared.Services;
using Bio.Shared.Stubs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Shared.Tests;

public class WechatServiceTests
{
    private readonly IWechatService _wechat = TestHost.Services().GetRequiredService<IWechatService>();

    [Fact]
    public void GetWeChatAppKeys_ReadsTheConfiguration_AndAnUnsetKeyThrowsNamingIt()
    {
        Assert.Equal("wx-example-mini", _wechat.GetWeChatAppKeys(EnumsWeChatAppKeys.MiniAppId));
        // WXWechatProjectId has no value in the example configuration, and the error must name
        // that key.
        var error = Assert.Throws<Exception>(() => _wechat.GetWeChatAppKeys(EnumsWeChatAppKeys.WXWechatProjectId));
        Assert.Contains("WXWechatProjectId", error.Message);
    }

    [Fact]
    public async Task GetAccessTokenAsync_CachesATokenPerAccount()
    {
        var mini = await _wechat.GetAccessTokenAsync();
        // Mini with newClient true still returns the first Mini token, so that token came from the
        // cache; the Bio account has its own token.
        Assert.Equal(mini, await _wechat.GetAccessTokenAsync(AccessTokenEnum.Mini, true));
        Assert.NotEqual(mini, await _wechat.GetAccessTokenAsync(AccessTokenEnum.Bio));
    }

    [Fact]
    public async Task GetAccessTokenAsync_ThrowsWhenWeChatRejectsTheSecret()
    {
        // Later configuration sources win, so only MiniAppSecret changes and the other keys keep
        // their example values.
        var rotated = new ConfigurationBuilder()
            .AddConfiguration(BackEndHost.Configuration())
            .AddInMemoryCollection(new Dictionary<string, string?> { ["WeChatAppKeys:MiniAppSecret"] = "rotated" })
            .Build();
        // Only the replacement server sees the rotated secret; the service still sends the example
        // one, so the server rejects it.
        var wechat = TestHost.Services(s => s.AddSingleton(new WechatServer(rotated))).GetRequiredService<IWechatService>();
        await Assert.ThrowsAsync<Exception>(() => wechat.GetAccessTokenAsync());
    }

    [Fact]
    public async Task PostWechatTemplate_SendsTheTemplateMessage()
    {
        Assert.Contains("\"errcode\":0", await _wechat.PostWechatTemplate("{\"touser\":\"o1\",\"template_id\":\"t1\",\"data\":{}}"));
    }

    [Fact]
    public async Task PostWechatSubscribe_SendsTheSubscribeMessage()
    {
        Assert.Contains("\"errcode\":0", await _wechat.PostWechatSubscribe("{\"touser\":\"o1\",\"template_id\":\"t1\",\"data\":{}}"));
    }

    [Fact]
    public async Task WxLogin_GivesTheOpenIdSessionKeyAndUnionId()
    {
        var login = await _wechat.WxLogin("code-1");
        Assert.Null(login.errcode);
        Assert.NotNull(login.openid);
        Assert.NotNull(login.session_key);
        Assert.NotNull(login.unionid);
    }

    [Fact]
    public async Task WxLogin_OnARejectedCode_ReturnsWeChatsErrcodeAndErrmsg()
    {
        // An empty code is refused, and WeChat's error code comes back as a string with its
        // message instead of as an exception.
        var login = await _wechat.WxLogin("");
        Assert.Equal("40029", login.errcode);
        Assert.Equal("invalid code", login.errmsg);
    }

    [Fact]
    public async Task GetWxAppUrlAsync_GivesAnOpenlink()
    {
        Assert.StartsWith("weixin://dl/business/?t=", await _wechat.GetWxAppUrlAsync("pages/index/index", "a=1"));
    }

    [Fact]
    public async Task GetWxAppUrlAsync_RejectsAPathOutsidePagesAndAnUnknownEnvVersion()
    {
        // A path without the pages/ prefix and an env_version of beta each throw, with a message
        // naming the rule that was broken.
        var path = await Assert.ThrowsAsync<Exception>(() => _wechat.GetWxAppUrlAsync("index/index", ""));
        Assert.Contains("pages/", path.Message);
        var env = await Assert.ThrowsAsync<Exception>(() => _wechat.GetWxAppUrlAsync("pages/index/index", "", 0, "beta"));
        Assert.Contains("env_version", env.Message);
    }

    [Fact]
    public async Task GetPhoneNum_GivesThePhoneInfo()
    {
        var result = await _wechat.GetPhoneNum("phone-code");
        Assert.Equal(0, result.errcode);
        Assert.Equal(11, result.phone_info?.purePhoneNumber?.Length);
    }

    [Fact]
    public async Task CreateQrCodeAsync_GivesATicket_WhoseImageGetQrCodeAndSaveAsyncSavesAsPng()
    {
        var qrCode = await _wechat.CreateQrCodeAsync("patient", "42", true);
        Assert.NotNull(qrCode.url);

        // The .jpg name is saved as a .png, and the returned path is relative to the wwwroot
        // folder read below.
        Assert.Equal("qrcodes/patient-42.png", await _wechat.GetQrCodeAndSaveAsync(qrCode.ticket!, "patient-42.jpg"));
        var saved = await File.ReadAllBytesAsync(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "qrcodes", "patient-42.png"));
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, saved[..4]); // PNG
    }

    [Fact]
    public async Task GetQrCodeAndSaveAsync_ThrowsForATicketNeverIssued()
    {
        await Assert.ThrowsAsync<Exception>(() => _wechat.GetQrCodeAndSaveAsync("unknown", "x"));
    }

    [Fact]
    public void GetLinkMessage_TurnsTheLinkTextIntoAMiniProgramLink()
    {
        // With empty hospital and department ids, fromWhere is outpatient. The text before the
        // link text is kept, and the link text becomes the anchor body.
        var reply = _wechat.GetLinkMessage("欢迎，请点击门诊报到", "门诊报到", "", "", "p1", "d1", null);

        Assert.StartsWith("欢迎，请点击<a href=", reply);
        Assert.Contains("data-miniprogram-appid=\"wx-example-mini\"", reply);
        Assert.Contains("data-miniprogram-path=\"pages/patientLogin/patientLogin?fromWhere=outpatient&ProjectId=p1", reply);
        Assert.EndsWith(">门诊报到</a>", reply);
        // With hospital id 7, the fromWhere value takes the dpt_@hid form carrying that id.
        Assert.Contains("fromWhere=dpt_@hid7&", _wechat.GetLinkMessage("门诊报到", "门诊报到", "7", "9", "p1", "d1", null));
    }

    [Fact]
    public async Task SendCustomMessage_SendsTheText()
    {
        Assert.Equal(0, (await _wechat.SendCustomMessage("o1", "已收到")).errcode);
    }

    [Fact]
    public async Task GetUnionIdByOpenId_GivesTheUnionIdOfTheLogin()
    {
        var login = await _wechat.WxLogin("code-1");
        // The union id looked up on the default Bio account matches the one the login returned for
        // the same openId.
        Assert.Equal(login.unionid, (await _wechat.GetUnionIdByOpenId(login.openid!)).unionid);
    }

    [Fact]
    public async Task GenerateUrlLinkAsync_FillsTheExpiryThatEachExpireTypeNeeds()
    {
        // No expireTime or expireInterval is passed, so each of these expire types must still
        // yield a link with whatever expiry the service fills in.
        foreach (var expireType in new[] { 0, 1, 7 })
        {
            var link = await _wechat.GenerateUrlLinkAsync("pages/index/index", "a=1", expireType);
            Assert.StartsWith("https://wxaurl.cn/", link.url_link);
        }
    }
}
