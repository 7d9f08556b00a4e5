using Bio.Shared.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bio.Shared.Tests;

public class WechatServiceTests
{
    [Fact]
    public void GetLinkMessage_TurnsTheLinkTextIntoAMiniProgramLink()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["WeChatAppKeys:MiniAppId"] = "wx-mini" })
            .Build();
        var wechat = new WechatService(null!, new HttpClient(), NullLogger<WechatService>.Instance, configuration);

        var reply = wechat.GetLinkMessage("欢迎，请点击门诊报到", "门诊报到", "", "", "p1", "d1", null);

        Assert.StartsWith("欢迎，请点击<a href=", reply);
        Assert.Contains("data-miniprogram-appid=\"wx-mini\"", reply);
        Assert.Contains("data-miniprogram-path=\"pages/patientLogin/patientLogin?fromWhere=outpatient&ProjectId=p1", reply);
        Assert.EndsWith(">门诊报到</a>", reply);
    }
}
