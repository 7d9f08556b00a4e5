using Bio.Shared.Services;

namespace Bio.Shared.Interfaces;

/// <summary>
/// 微信服务：公众号与小程序接口
/// </summary>
public interface IWechatService
{
    /// <summary>
    /// 获取密钥信息
    /// </summary>
    string GetWeChatAppKeys(EnumsWeChatAppKeys en);

    /// <summary>
    /// 获取AccessToken
    /// </summary>
    Task<string> GetAccessTokenAsync(AccessTokenEnum type = AccessTokenEnum.Mini, bool newClient = false);

    /// <summary>
    /// 提交微信模板消息
    /// </summary>
    Task<string> PostWechatTemplate(string jsonData, AccessTokenEnum accessTokenEnum = AccessTokenEnum.Bio);

    /// <summary>
    /// 提交微信小程序订阅消息
    /// </summary>
    Task<string> PostWechatSubscribe(string jsonData);

    /// <summary>
    /// 微信登录
    /// </summary>
    Task<LoginResponse> WxLogin(string jsCode);

    /// <summary>
    /// 获取微信小程序链接
    /// </summary>
    Task<string> GetWxAppUrlAsync(string path, string query, int time = 0, string env_version = "release");

    /// <summary>
    /// 获取手机号
    /// </summary>
    Task<GetPhoneNumResult> GetPhoneNum(string code);

    /// <summary>
    /// 使用微信官方API生成二维码并返回ticket
    /// </summary>
    Task<QrCodeResponse> CreateQrCodeAsync(string key, string id, bool isXuanWuProject);

    /// <summary>
    /// 获取二维码图片并保存到本地
    /// </summary>
    Task<string> GetQrCodeAndSaveAsync(string ticket, string fileName);

    /// <summary>
    /// 获取微信返回在公众号对应跳转小程序链接
    /// </summary>
    string GetLinkMessage(string scanMsg, string linkMsg, string hospitalId, string departmentId, string projectId, string doctorId, DateTime? dateTime);

    /// <summary>
    /// 发送客服消息
    /// </summary>
    Task<WechatBaseResult> SendCustomMessage(string wxopenId, string sendMsg, AccessTokenEnum accessTokenEnum = AccessTokenEnum.Bio);

    /// <summary>
    /// 根据openId获取用户unionId
    /// </summary>
    Task<GetUnionIdResult> GetUnionIdByOpenId(string wxOpenId, AccessTokenEnum type = AccessTokenEnum.Bio);

    /// <summary>
    /// 生成URL Link小程序跳转链接
    /// </summary>
    Task<UrlLinkGenerationResult> GenerateUrlLinkAsync(
        string? path = null,
        string? query = null,
        int expireType = 0,
        long? expireTime = null,
        int? expireInterval = null,
        string? envVersion = "release");
}
