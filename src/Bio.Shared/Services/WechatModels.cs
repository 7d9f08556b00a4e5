/*
 * Holds the types that System.Text.Json reads WeChat API replies into, plus one request body for
 * URL Link generation. Most types match JSON names through their lowercase property names.
 * AccessTokenResponse and WeChatUrlLinkRequestParams map snake_case names onto PascalCase
 * properties with JsonPropertyName. Several replies derive from WechatBaseResult, which has a
 * numeric errcode. LoginResponse and GetWxAppUrlResult hold errcode as a string instead, and
 * LoginResponse reads it through ErrcodeStringConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bio.Shared.Services;

/// <summary>
/// 获取AccessToken的响应
/// </summary>
public class AccessTokenResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    /// <summary>
    /// 过期时间（CustomWeChatTokenService所指的令牌服务返回）
    /// </summary>
    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// 小程序登录（jscode2session）的响应
/// </summary>
public class LoginResponse
{
    /// <summary>
    /// 错误码：微信以数字返回，这里读为字符串
    /// </summary>
    [JsonConverter(typeof(ErrcodeStringConverter))]
    public string? errcode { get; set; }
    public string? errmsg { get; set; }
    public string? openid { get; set; }
    public string? session_key { get; set; }
    public string? unionid { get; set; }
}

/// <summary>
/// 把数字或字符串的errcode读为字符串
/// </summary>
public class ErrcodeStringConverter : JsonConverter<string>
{
    /// <summary>
    /// A numeric token such as 40029 is read with GetInt64 and becomes "40029". A string token is
    /// returned as it is, and a JSON null leaves errcode null. A fractional number such as 1.5
    /// makes GetInt64 throw.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Number ? reader.GetInt64().ToString() : reader.GetString();

    /// <summary>
    /// This always writes a JSON string, so a serialized LoginResponse carries errcode as "40029",
    /// not as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}

/// <summary>
/// 获取小程序链接（generatescheme）的响应
/// </summary>
public class GetWxAppUrlResult
{
    public string? errcode { get; set; }
    public string? errmsg { get; set; }
    public string? openlink { get; set; }
}

/// <summary>
/// 获取手机号的响应
/// </summary>
public class GetPhoneNumResult : WechatBaseResult
{
    public PhoneInfo? phone_info { get; set; }
}

/// <summary>
/// 手机号信息
/// </summary>
public class PhoneInfo
{
    public string? phoneNumber { get; set; }
    public string? purePhoneNumber { get; set; }
    public string? countryCode { get; set; }
}

/// <summary>
/// 生成二维码的响应
/// </summary>
public class QrCodeResponse
{
    public string? ticket { get; set; }
    public int expire_seconds { get; set; }
    public string? url { get; set; }
}

/// <summary>
/// 微信接口的基本响应
/// </summary>
public class WechatBaseResult
{
    /// <summary>
    /// errcode is an int here, so a reply with no errcode deserializes as 0, the value WeChat uses
    /// for success.
    /// </summary>
    public int errcode { get; set; }
    public string? errmsg { get; set; }
}

/// <summary>
/// 发送消息的响应
/// </summary>
public class SendMsgResut : WechatBaseResult
{
}

/// <summary>
/// 获取用户信息（unionId）的响应
/// </summary>
public class GetUnionIdResult : WechatBaseResult
{
    public string? openid { get; set; }
    public string? unionid { get; set; }
}

/// <summary>
/// 生成URL Link的请求参数
/// </summary>
public class WeChatUrlLinkRequestParams
{
    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("query")]
    public string? Query { get; set; }

    /// <summary>
    /// This is not nullable, so an unset ExpireType is written as 0.
    /// </summary>
    [JsonPropertyName("expire_type")]
    public int ExpireType { get; set; }

    /// <summary>
    /// ExpireTime and ExpireInterval are nullable so only the one that matches ExpireType needs a
    /// value. When left null they are still written as JSON null, unless the serializer options
    /// skip nulls.
    /// </summary>
    [JsonPropertyName("expire_time")]
    public long? ExpireTime { get; set; }

    [JsonPropertyName("expire_interval")]
    public int? ExpireInterval { get; set; }

    [JsonPropertyName("env_version")]
    public string? EnvVersion { get; set; }
}

/// <summary>
/// 微信生成URL Link接口的响应
/// </summary>
public class WeChatUrlLinkApiResponse : WechatBaseResult
{
    public string? url_link { get; set; }
}

/// <summary>
/// URL Link生成结果
/// </summary>
public class UrlLinkGenerationResult : WeChatUrlLinkApiResponse
{
}
