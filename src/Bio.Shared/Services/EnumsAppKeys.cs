using System.Net.Http;
namespace Bio.Shared.Services
{
    /// <summary>
    /// 微信AppKey和AppSecret
    /// </summary>
    public enum EnumsWeChatAppKeys
    {
        /// <summary>
        /// 微信公众号AppId
        /// </summary>
        AppId,
        /// <summary>
        /// 微信公众号AppSecret
        /// </summary>
        AppSecret,
        /// <summary>
        /// 微信小程序AppId
        /// </summary>
        MiniAppId,
        /// <summary>
        /// 微信小程序AppSecret
        /// </summary>
        MiniAppSecret,
        /// <summary>
        /// 小微AppId
        /// </summary>
        XWAppId,
        /// <summary>
        /// 小微AppSecret
        /// </summary>
        XWAppSecret,
        /// <summary>
        /// 小微微信项目Id
        /// </summary>
        WXWechatProjectId,
        /// <summary>
        /// 合作方AppId
        /// </summary>
        PririvelAppId,
        /// <summary>
        /// 合作方AppSecret
        /// </summary>
        PririvelAppSecret
    }
}
