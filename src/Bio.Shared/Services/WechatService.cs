/*
 * Wraps the WeChat server APIs this program calls: access tokens, template, subscription and
 * customer-service messages, mini-program login, phone-number and unionId lookups, QR codes, and
 * mini-program scheme links and URL links. App ids and secrets are read once from the
 * WeChatAppKeys configuration section into a static dictionary, and GetWeChatAppKeys looks them up
 * by enum name. Most calls first get a token from GetAccessTokenAsync. It returns a per-instance
 * cached token until that token expires, and otherwise calls the token endpoint, retrying once on
 * any exception. Each method uses either the injected HttpClient or a fresh client from the
 * factory. Some methods report failures as result objects with errcode set, while others throw a
 * plain Exception with a prefixed message.
 */
using System.Net.Http.Json;
using Bio.Shared.Interfaces;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.IO;

namespace Bio.Shared.Services
{
    /// <summary>
    /// 微信服务
    /// </summary>
    public class WechatService : IWechatService
    {        
        #region 字段
        /// <summary>
        /// The injected client. Methods that do not ask for a fresh client use it, and
        /// GetAccessTokenAsync uses it for the token request when newClient is false.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Supplies fresh HttpClient instances for the template, subscription and URL-link posts,
        /// and for token requests made with newClient set.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Token cache keyed by the AccessTokenEnum name, e.g. "Mini". Each entry holds the token
        /// and the local time after which it is refetched. Unlike the app keys this field is not
        /// static, so every instance of the service starts with an empty cache.
        /// </summary>
        private Dictionary<string, (string Token, DateTime ExpiresAt)> _accessTokenCache = new();
        /// <summary>
        /// Static, so all instances share it. It is filled only by the first constructor call that
        /// finds it null and has a configuration, and it is read only through GetWeChatAppKeys.
        /// </summary>
        private static Dictionary<string, string> _WeChatAppKeys;
        private Microsoft.Extensions.Logging.ILogger<WechatService> _logger;
        #endregion

        #region 静态配置
        /// <summary>
        /// Static base address of the token endpoint. _GetAccessTokenAsync appends the query string
        /// itself, so a replacement from CustomWeChatTokenService must be a URL without its own
        /// query part. Any constructor call that has that setting overwrites this value for every
        /// instance.
        /// </summary>
        private static string WeChatTokenHost = "https://api.weixin.qq.com/cgi-bin/token";
        #endregion    

        #region 方法
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="httpClientFactory"></param>
        /// <param name="httpClient"></param>
        /// <param name="logger"></param>
        /// <param name="configuration"></param>
        public WechatService(
            IHttpClientFactory httpClientFactory,
            HttpClient httpClient,
            Microsoft.Extensions.Logging.ILogger<WechatService> logger,
            IConfiguration configuration)
        {
            _httpClient = httpClient;
            _httpClientFactory = httpClientFactory;
            _logger = logger;

            // A null configuration leaves both static settings untouched. In that case a later
            // GetWeChatAppKeys throws unless another instance has already loaded the keys.
            if (configuration is not null)
            {
                // The keys are loaded only once. Later instances reuse the first dictionary even
                // when their configuration holds different values.
                if(_WeChatAppKeys is null)
                {
                    _WeChatAppKeys = configuration.GetSection("WeChatAppKeys").Get<Dictionary<string, string>>();
                }
                var customWeChatTokenService = configuration.GetSection("CustomWeChatTokenService").Get<string>();
                // A blank or missing setting keeps the current host.
                if (!string.IsNullOrWhiteSpace(customWeChatTokenService))
                {
                    WeChatTokenHost = customWeChatTokenService;
                }
            }
        }

        /// <summary>
        /// 获取密钥信息
        /// </summary>
        /// <param name="en"></param>
        /// <returns></returns>
        public string GetWeChatAppKeys(EnumsWeChatAppKeys en)
        {
            // Keys are looked up by the enum member's name, so EnumsWeChatAppKeys.MiniAppId reads
            // the "MiniAppId" entry. A missing dictionary or a missing entry throws instead of
            // returning an empty value.
            if (_WeChatAppKeys is null || !_WeChatAppKeys.ContainsKey(en.ToString()))
                throw new Exception($"微信配置参数{en.ToString()}未设置");
            return _WeChatAppKeys[en.ToString()];
        }        
        /// <summary>
        /// 获取AccessToken
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<string> GetAccessTokenAsync(AccessTokenEnum type = AccessTokenEnum.Mini, bool newClient = false)
        {
            // Any exception from the first attempt is logged, whether it comes from HTTP, JSON or
            // a missing key, and the whole fetch runs once more with the same arguments. If the
            // second attempt also fails, its exception reaches the caller.
            try
            {
                return await _GetAccessTokenAsync(type, newClient);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"获取Access Token时发生错误，启动2次调用");
                return await _GetAccessTokenAsync(type, newClient);
            }
        }

        /// <summary>
        /// Returns the cached token while it is still valid. Otherwise it builds the token URL for
        /// the chosen app, fetches and parses the reply, stores the token with its expiry and
        /// returns it. It throws when the reply has no access_token.
        /// </summary>
        private async Task<string> _GetAccessTokenAsync(AccessTokenEnum type = AccessTokenEnum.Mini, bool newClient = false)
        {
            // An entry is used only while its expiry is strictly later than the local time. An
            // expired entry stays in the dictionary until the store below overwrites it.
            if (_accessTokenCache.TryGetValue(type.ToString(), out var cachedToken) && cachedToken.ExpiresAt > DateTime.Now)
            {
                return cachedToken.Token;
            }

            string hostUrl = WeChatTokenHost + "?grant_type=client_credential&appid=";
            string url = "";

            // Each app type reads its own id and secret pair from configuration; for example,
            // XuanWu uses XWAppId and XWAppSecret.
            if (type == AccessTokenEnum.Bio)
            {
                url = hostUrl + GetWeChatAppKeys(EnumsWeChatAppKeys.AppId) + "&secret=" + GetWeChatAppKeys(EnumsWeChatAppKeys.AppSecret);
            }
            else if (type == AccessTokenEnum.XuanWu)
            {
                url = hostUrl + GetWeChatAppKeys(EnumsWeChatAppKeys.XWAppId) + "&secret=" + GetWeChatAppKeys(EnumsWeChatAppKeys.XWAppSecret);
            }
            else if (type == AccessTokenEnum.Mini)
            {
                url = hostUrl + GetWeChatAppKeys(EnumsWeChatAppKeys.MiniAppId) + "&secret=" + GetWeChatAppKeys(EnumsWeChatAppKeys.MiniAppSecret);
            }
            else if (type == AccessTokenEnum.Pririvel)
            {
                url = hostUrl + GetWeChatAppKeys(EnumsWeChatAppKeys.PririvelAppId) + "&secret=" + GetWeChatAppKeys(EnumsWeChatAppKeys.PririvelAppSecret);
            }
            _logger.LogDebug("【In WechatService.GetAccessTokenAsync before】");
            string responseContent;
            // newClient chooses between a fresh factory client and the shared injected one. The
            // methods that post through a factory client also pass true here.
            if (newClient)
            {
                // 函数也会抛出异常，在GetAccessTokenAsync中处理
                responseContent = await _httpClientFactory.CreateClient().GetStringAsync(url);
            }
            else
            {
                // 函数也会抛出异常，在GetAccessTokenAsync中处理
                responseContent = await _httpClient.GetStringAsync(url);
            }
            _logger.LogDebug("【In WechatService.GetAccessTokenAsync after】");

            var tokenResponse = JsonSerializer.Deserialize<AccessTokenResponse>(responseContent);

            // A reply without access_token skips caching and ends in the exception below, which
            // makes GetAccessTokenAsync run its single retry. A WeChat error body carrying only
            // errcode and errmsg is one such reply.
            if (tokenResponse?.AccessToken is not null)
            {
                DateTime expirationTime;
                
                // 优先使用微信返回的expires_at字段
                if (!string.IsNullOrWhiteSpace(tokenResponse.ExpiresAt))
                {
                    // TryParse uses the current culture, and the parsed value is later compared
                    // directly with DateTime.Now in the cache check.
                    if (DateTime.TryParse(tokenResponse.ExpiresAt, out expirationTime))
                    {
                        _logger.LogDebug("【WechatService.GetAccessTokenAsync】使用expires_at时间: " + tokenResponse.ExpiresAt);
                    }
                    else
                    {
                        // 如果解析失败，使用expires_in计算
                        expirationTime = DateTime.Now.AddSeconds(tokenResponse.ExpiresIn);
                        _logger.LogWarning($"【WechatService.GetAccessTokenAsync】expires_at解析失败，使用expires_in: {tokenResponse.ExpiresIn}秒");
                    }
                }
                else
                {
                    // 如果没有expires_at字段，使用expires_in计算
                    expirationTime = DateTime.Now.AddSeconds(tokenResponse.ExpiresIn);
                    // Example: a token stored at 10:00 local time with expires_in 7200 stays
                    // cached until 12:00.
                    _logger.LogDebug($"【WechatService.GetAccessTokenAsync】使用expires_in计算过期时间: {tokenResponse.ExpiresIn}秒");
                }
                
                // This overwrites any older entry for the same app type, so a refetch after expiry
                // replaces the stale token.
                _accessTokenCache[type.ToString()] = (tokenResponse.AccessToken, expirationTime);
                return tokenResponse.AccessToken;
            }

            throw new Exception("获取微信access_token失败");
        }

        /// <summary>
        /// 提交微信模板消息
        /// </summary>
        /// <param name="jsonData">JSON格式的微信模板消息</param>
        /// <returns>微信API响应</returns>
        public async Task<string> PostWechatTemplate(string jsonData, AccessTokenEnum accessTokenEnum = AccessTokenEnum.Bio)
        {
            // A token failure, a failed post or a non-success status all end in the catch. The
            // catch rethrows a plain Exception carrying only the original message after a prefix.
            try
            {
                // 获取AccessToken
                var accessToken = await GetAccessTokenAsync(accessTokenEnum, true);
                
                // 调用微信模板消息接口
                var url = $"https://api.weixin.qq.com/cgi-bin/message/template/send?access_token={accessToken}";
                var content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
                var client = _httpClientFactory.CreateClient();
                var response = await client.PostAsync(url, content);
                // A non-2xx status throws here. A 2xx body that carries a WeChat errcode is
                // returned unchanged, so callers must inspect the returned JSON themselves.
                response.EnsureSuccessStatusCode();
                
                // 返回微信API的响应
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // No inner exception is attached; only the original message survives, after the
                // prefix.
                throw new Exception("提交公众号模板消息失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 提交微信小程序订阅消息
        /// </summary>
        /// <param name="jsonData">JSON格式的微信订阅消息</param>
        /// <returns>微信API响应</returns>
        public async Task<string> PostWechatSubscribe(string jsonData)
        {
            // Follows the same steps as PostWechatTemplate, but always with the Mini app's token
            // fetched through a fresh client.
            try
            {
                // 获取AccessToken
                var accessToken = await GetAccessTokenAsync(AccessTokenEnum.Mini, true);
                
                // 调用微信订阅消息接口
                var url = $"https://api.weixin.qq.com/cgi-bin/message/subscribe/send?access_token={accessToken}";
                var content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
                var client = _httpClientFactory.CreateClient();
                var response = await client.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                
                // 返回微信API的响应
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                throw new Exception("提交小程序订阅消息失败: " + ex.Message);
            }
        }
        /// <summary>
        /// 微信登录
        /// </summary>
        public async Task<LoginResponse> WxLogin(string jsCode)
        {
            try
            {
                // The id and secret come from GetWeChatAppKeys. If either is missing, the thrown
                // exception is caught below and returned as a SYSTEM_ERROR result.
                var url = $"https://api.weixin.qq.com/sns/jscode2session?appid={GetWeChatAppKeys(EnumsWeChatAppKeys.MiniAppId)}&secret={GetWeChatAppKeys(EnumsWeChatAppKeys.MiniAppSecret)}&js_code={jsCode}&grant_type=authorization_code";
                var response = await _httpClient.GetAsync(url);
                
                var responseContent = await response.Content.ReadAsStringAsync();
                // Parsing runs before the status check. A non-JSON body therefore makes
                // Deserialize throw, and the method returns the SYSTEM_ERROR result instead of the
                // HTTP-error one.
                var loginResponse = JsonSerializer.Deserialize<LoginResponse>(responseContent);
                
                // 如果HTTP状态码不是成功状态码，则返回错误信息
                if (!response.IsSuccessStatusCode)
                {
                    // errcode holds the status name; for example, a 400 reply gives "BadRequest".
                    return new LoginResponse
                    {
                        errcode = response.StatusCode.ToString(),
                        errmsg = $"HTTP错误: {response.StatusCode}"
                    };
                }
                
                // 如果响应内容中包含errcode且不为0，则表示API调用失败
                if (responseContent.Contains("errcode") && !responseContent.Contains("\"errcode\":0"))
                {
                    // A body counts as a failure when it mentions errcode with any text other than
                    // exactly "errcode":0. The parsed object already carries WeChat's errcode and
                    // errmsg, so it is returned as is.
                    return loginResponse ?? new LoginResponse
                    {
                        errcode = "-1",
                        errmsg = "解析响应失败"
                    };
                }
                // On success the parsed session data is returned. Only a null parse result, for
                // example from the body "null", becomes the -1 response.
                return loginResponse ?? new LoginResponse
                {
                    errcode = "-1",
                    errmsg = "解析响应失败"
                };
            }
            catch (Exception ex)
            {
                // WxLogin never throws: every exception becomes a LoginResponse with errcode
                // SYSTEM_ERROR and the exception message.
                return new LoginResponse
                {
                    errcode = "SYSTEM_ERROR",
                    errmsg = "系统错误: " + ex.Message
                };
            }
        }
        #region 获取小程序短链微信接口
        /// <summary>
        /// 获取微信小程序链接
        /// </summary>
        /// <param name="path">小程序页面路径，必须以pages/开始</param>
        /// <param name="query">查询参数字符串，长度限制1024字符</param>
        /// <param name="time">重试次数</param>
        /// <param name="env_version">环境版本，默认release</param>
        /// <returns>小程序链接</returns>
        public async Task<string> GetWxAppUrlAsync(string path, string query, int time = 0, string env_version = "release")
        {
            // The argument checks throw inside this try, so callers receive them from the last
            // catch as a plain Exception with the generic failure prefix, not as
            // ArgumentException.
            try
            {
                // 参数验证
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new ArgumentException("页面路径不能为空", nameof(path));
                }

                // 验证路径格式
                if (!path.StartsWith("pages/"))
                {
                    throw new ArgumentException("页面路径应该以'pages/'开头", nameof(path));
                }

                // A null or empty query passes. Only a length above 1024 fails, so a query of
                // exactly 1024 characters is accepted.
                if (!string.IsNullOrEmpty(query) && query.Length > 1024)
                {
                    throw new ArgumentException("查询参数长度不能超过1024个字符", nameof(query));
                }

                // 验证env_version参数
                var validEnvVersions = new[] { "release", "trial", "develop" };
                // The comparison is case-sensitive, so "Release" is rejected.
                if (!validEnvVersions.Contains(env_version))
                {
                    throw new ArgumentException("环境版本必须是以下值之一: " + string.Join(", ", validEnvVersions), nameof(env_version));
                }

                _logger.LogInformation("开始生成微信小程序链接: Path={Path}, Query={Query}, EnvVersion={EnvVersion}, RetryCount={RetryCount}", 
                    path, query, env_version, time);

                // 获取access_token
                var accessToken = await GetAccessTokenAsync(AccessTokenEnum.Mini, false);
                // 构建请求URL
                var url = $"https://api.weixin.qq.com/wxa/generatescheme?access_token={accessToken}";

                // 构建请求内容 - 根据官方API要求，jump_wxa直接是对象，不是数组
                var postContent = new
                {
                    jump_wxa = new
                    {
                        path = path,
                        query = query ?? "",
                        env_version = env_version
                    }
                };
                // Example body:
                // {"jump_wxa":{"path":"pages/home/index","query":"id=1","env_version":"release"}}.
                // A null query has already been replaced by "" above.
                var jsonRequest = Newtonsoft.Json.JsonConvert.SerializeObject(postContent);
                _logger.LogDebug("发送给微信API的请求: {JsonRequest}", jsonRequest);
                var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");
                // 发送请求
                var response = await _httpClient.PostAsync(url, content);
                // The HTTP status is not checked. The outcome is decided from the errcode in the
                // body alone.
                var responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("微信API响应: {ResponseContent}", responseContent);
                // 解析响应
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<GetWxAppUrlResult>(responseContent);

                // errcode is compared as a string. Any other value goes to the error branch, and
                // so does a null result from a body that parses to null.
                if (result?.errcode == "0")
                {
                    _logger.LogInformation("微信小程序链接生成成功: {Link}", result.openlink);
                    // Returns an empty string when the reply has no openlink.
                    return result.openlink ?? "";
                }
                else if (result?.errcode == "40001")
                {// access_token无效，重试一次
                    _logger.LogWarning("Access Token错误，准备重试: errcode={ErrCode}, errmsg={ErrMsg}, RetryCount={RetryCount}",
                        result.errcode, result.errmsg, time);
                    // time counts attempts. The first call passes 0 and retries once with 1, and
                    // that second call throws on another 40001, so at most two requests are sent.
                    // This throw is caught by the final catch below and rethrown with one more
                    // prefix.
                    if (time < 1)
                    {
                        // Exceptions from the recursive call arrive already wrapped and are
                        // wrapped again by the final catch.
                        return await GetWxAppUrlAsync(path, query, time + 1, env_version);
                    }
                    else
                    {
                        throw new Exception("获取微信小程序链接失败，Access Token错误且重试失败: " + (result.errmsg ?? "未知错误"));
                    }
                }
                else
                {
                    _logger.LogError("微信API返回错误: errcode={ErrCode}, errmsg={ErrMsg}, Request={JsonRequest}",
                        result?.errcode, result?.errmsg, jsonRequest);
                    // This exception is caught by the final catch below and rethrown with a second
                    // prefix in front of this message.
                    throw new Exception("获取微信小程序链接失败: errcode=" + result?.errcode + ", errmsg=" + (result?.errmsg ?? "未知错误"));
                }
            }
            catch (System.Text.Json.JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "解析微信API响应JSON失败");
                throw new Exception("解析微信API响应失败: " + jsonEx.Message);
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "调用微信API网络请求失败");
                // Network failures from either the token fetch or the post land here, and only the
                // HttpRequestException message is kept.
                throw new Exception("网络请求失败: " + httpEx.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取微信小程序链接时发生未知错误");
                throw new Exception("获取微信小程序链接失败: " + ex.Message);
            }
        }
        #endregion
        #region 获取手机号
        /// <summary>
        /// 获取手机号
        /// </summary>
        /// <param name="code">手机号获取凭证</param>
        /// <returns>用户手机号信息</returns>
        public async Task<GetPhoneNumResult> GetPhoneNum(string code)
        {
            // Returns WeChat's reply as parsed, without checking the HTTP status or errcode, so
            // callers decide success from the returned errcode. Token and network errors are
            // rethrown with a prefix.
            try
            {
                // 获取access_token
                var accessToken = await GetAccessTokenAsync(AccessTokenEnum.Mini, false);

                // 构建请求URL
                var url = $"https://api.weixin.qq.com/wxa/business/getuserphonenumber?access_token={accessToken}";

                // 构建请求内容
                var postContent = new
                {
                    code = code
                };

                // The body is {"code": ...} with the caller's code passed through unchanged.
                var jsonRequest = System.Text.Json.JsonSerializer.Serialize(postContent);
                var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

                // 发送请求
                var response = await _httpClient.PostAsync(url, content);
                var responseContent = await response.Content.ReadAsStringAsync();
                // 解析响应
                var result = System.Text.Json.JsonSerializer.Deserialize<GetPhoneNumResult>(responseContent);
                return result ?? new GetPhoneNumResult 
                { 
                    errcode = -1, 
                    errmsg = "解析响应失败" 
                };
            }
            catch (Exception ex)
            {
                throw new Exception("获取手机号失败: " + ex.Message);
            }
        }
        #endregion

        #region 生成微信公众号二维码
        /// <summary>
        /// 使用微信官方API生成二维码并返回ticket
        /// </summary>
        /// <param name="key">业务标识</param>
        /// <param name="id">业务ID</param>
        /// <param name="isXuanWuProject">是否为XuanWu项目</param>
        /// <returns>二维码ticket</returns>
        public async Task<QrCodeResponse> CreateQrCodeAsync(string key, string id, bool isXuanWuProject)
        {
            try
            {
                // Picks the XuanWu or Bio app's token. newClient keeps its default of false, so a
                // token fetch goes through the injected client.
                AccessTokenEnum accessTokenEnum = isXuanWuProject ? AccessTokenEnum.XuanWu : AccessTokenEnum.Bio;
                // 1. 获取AccessToken
                string accessToken = await GetAccessTokenAsync(accessTokenEnum);

                // 2. 构建二维码参数
                string url = $"https://api.weixin.qq.com/cgi-bin/qrcode/create?access_token={accessToken}";

                // scene_str joins key and id with a colon; for example, key "visit" and id "42"
                // give "visit:42".
                var requestBody = new
                {
                    action_name = "QR_LIMIT_STR_SCENE", // 永久二维码
                    action_info = new
                    {
                        scene = new
                        {
                            scene_str = key + ":" + id
                        }
                    }
                };

                // 转换为JSON字符串
                string jsonBody = System.Text.Json.JsonSerializer.Serialize(requestBody);
                var content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

                // 3. 调用微信API生成二维码
                var response = await _httpClient.PostAsync(url, content);

                // 检查HTTP状态码
                if (!response.IsSuccessStatusCode)
                {
                    // A non-2xx status throws with both the status and the raw body in the
                    // message.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"微信接口返回错误: {response.StatusCode}, {errorContent}");
                }

                // 读取响应内容
                var responseContent = await response.Content.ReadAsStringAsync();
                // 尝试解析JSON响应
                var qrCodeResponse = System.Text.Json.JsonSerializer.Deserialize<QrCodeResponse>(responseContent);

                // 检查微信错误码
                if (responseContent.Contains("errcode") && !responseContent.Contains("\"errcode\":0"))
                {
                    // Reached when the body mentions errcode with anything other than exactly
                    // "errcode":0. The body is parsed again as a raw document so errcode can be
                    // read as text whatever its JSON type, and both fields go into the thrown
                    // message.
                    using var document = System.Text.Json.JsonDocument.Parse(responseContent);
                    var root = document.RootElement;
                    var errcode = root.TryGetProperty("errcode", out var errcodeElement) ? errcodeElement.ToString() : "unknown";
                    var errmsg = root.TryGetProperty("errmsg", out var errmsgElement) ? errmsgElement.GetString() : "unknown error";
                    throw new Exception($"微信API错误: {errcode}, {errmsg}");
                }

                // 验证响应对象
                return qrCodeResponse ?? new QrCodeResponse();
            }
            catch (Exception ex)
            {
                // Unlike most methods here, this catch keeps the original exception as the inner
                // exception.
                throw new Exception("创建二维码失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取二维码图片并保存到本地
        /// </summary>
        /// <param name="ticket">二维码ticket</param>
        /// <param name="fileName">保存的文件名</param>
        /// <returns>保存的文件路径</returns>
        public async Task<string> GetQrCodeAndSaveAsync(string ticket, string fileName)
        {
            // The ticket is URL-escaped before it goes into the query string. The image is
            // downloaded in full with the injected client and then written under wwwroot/qrcodes
            // relative to the process's current working directory.
            try
            {
                // 构建获取二维码URL
                string url = $"https://mp.weixin.qq.com/cgi-bin/showqrcode?ticket={Uri.EscapeDataString(ticket)}";

                // 获取二维码图片
                var qrCodeBytes = await _httpClient.GetByteArrayAsync(url);
                
                // 确保保存目录存在
                var qrCodesDirectory = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "qrcodes");
                if (!Directory.Exists(qrCodesDirectory))
                {
                    Directory.CreateDirectory(qrCodesDirectory);
                }
                
                // 保存文件，统一使用.png扩展名
                var safeFileName = Path.GetFileNameWithoutExtension(fileName) + ".png";
                // Folders and extension are stripped from the given name; for example,
                // "uploads/code.jpg" becomes "code.png". WriteAllBytesAsync overwrites any
                // existing file with that name.
                var filePath = Path.Combine(qrCodesDirectory, safeFileName);
                await System.IO.File.WriteAllBytesAsync(filePath, qrCodeBytes);
                
                // 返回相对于web根目录的路径
                return $"qrcodes/{safeFileName}";
            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception.
                throw new Exception("保存二维码图片失败: " + ex.Message, ex);
            }
        }
        #endregion

        #region 生成小程序跳转链接
        #region 获取微信返回在公众号对应跳转小程序链接
        /// <summary>
        /// 获取微信返回在公众号对应跳转小程序链接
        /// </summary>
        /// <param name="scanMsg">完整的扫描消息</param>
        /// <param name="linkMsg"></param>
        /// <param name="hospitalId"></param>
        /// <param name="departmentId"></param>
        /// <param name="projectId"></param>
        /// <param name="doctorId"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public string GetLinkMessage(string scanMsg, string linkMsg, string hospitalId, string departmentId, string projectId, string doctorId, DateTime? dateTime)
        {
            // 替换回复模板
            var linkMessage = "<a href=\"http://www.qq.com\" data-miniprogram-appid=\"" + GetWeChatAppKeys(EnumsWeChatAppKeys.MiniAppId) + "\" ";
            // A label outside the five cases leaves fromWhere empty unless one of the ids below
            // sets it.
            var fromWhere = "";
            switch (linkMsg)
            {
                case "门诊报到": fromWhere = "outpatient"; break;
                case "门诊签到": fromWhere = "checkin"; break;
                case "点击完善患者信息": fromWhere = "beHospitalized"; break;
                case "点击完善出院患者信息": fromWhere = "discharge"; break;
                case "点击申请排床": fromWhere = "bedQueue"; break;
                default: break;
            }
            // A hospital id overrides both the label mapping and the department id. For example,
            // hospitalId "12" yields "dpt_@hid12", and with only departmentId "7" the value is
            // "dpt_@did7".
            if (!string.IsNullOrEmpty(hospitalId))
            {
                fromWhere = "dpt_@hid" + hospitalId;
            }
            else if (!string.IsNullOrEmpty(departmentId))
            {
                fromWhere = "dpt_@did" + departmentId;
            }
            // ScanTime uses DateTime's default ToString in the current culture and is empty when
            // dateTime is null.
            var path = $"pages/patientLogin/patientLogin?fromWhere={fromWhere}&ProjectId={projectId}&DoctorId={doctorId}&ScanTime={dateTime}";
            // The anchor's visible text is linkMsg. Its mini-program attributes carry the
            // MiniAppId value and the path built above.
            linkMessage += $"data-miniprogram-path=\"{path}\">{linkMsg}</a>";
            // 拼接链接
            scanMsg = scanMsg.Replace(linkMsg, linkMessage);
            // Every occurrence of linkMsg in scanMsg is replaced by the anchor, and scanMsg comes
            // back unchanged when linkMsg does not occur. An empty linkMsg makes string.Replace
            // throw ArgumentException.
            _logger.LogDebug("[GetLinkMessage] 替换后的消息: " + scanMsg);
            return scanMsg;
        }
        #endregion
        #endregion

        #region 微信公众号发送成功后返回消息给微信用户
        /// <summary>
        /// 发送客服消息
        /// </summary>
        /// <param name="wxopenId">微信用户openId</param>
        /// <param name="sendMsg">发送的文本内容</param>
        /// <returns>微信API响应</returns>
        public async Task<WechatBaseResult> SendCustomMessage(string wxopenId, string sendMsg, AccessTokenEnum accessTokenEnum = AccessTokenEnum.Bio)
        {
            // Returns WeChat's reply as parsed, whatever the HTTP status. Token and network errors
            // are rethrown as a plain Exception with a prefix.
            try
            {
                // 获取access_token
                var accessToken = await GetAccessTokenAsync(accessTokenEnum, false);
                // 构建请求URL
                var url = $"https://api.weixin.qq.com/cgi-bin/message/custom/send?access_token={accessToken}";
                // 构建请求内容
                var postContent = new
                {
                    touser = wxopenId,
                    msgtype = "text",
                    text = new
                    {
                        content = sendMsg
                    }
                };
                var jsonRequest = System.Text.Json.JsonSerializer.Serialize(postContent, new JsonSerializerOptions
                {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                var content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");
                // 发送请求
                var response = await _httpClient.PostAsync(url, content);
                var responseContent = await response.Content.ReadAsStringAsync();
                // 解析响应
                var result = System.Text.Json.JsonSerializer.Deserialize<SendMsgResut>(responseContent);
                // SendMsgResut is returned through its WechatBaseResult base type. A null parse
                // result becomes errcode -1.
                return result ?? new SendMsgResut
                {
                    errcode = -1,
                    errmsg = "解析响应失败"
                };
            }
            catch (Exception ex)
            {
                throw new Exception("发送客服消息失败: " + ex.Message);
            }
        }
        #endregion
        #endregion

        #region 微信openId换unionId
        /// <summary>
        /// 根据openId获取用户unionId
        /// </summary>
        /// <param name="wxOpenId">用户openId</param>
        /// <returns>包含unionId的响应结果</returns>
        public async Task<GetUnionIdResult> GetUnionIdByOpenId(string wxOpenId, AccessTokenEnum type = AccessTokenEnum.Bio)
        {
            // This method never throws. HTTP failures and caught exceptions both come back as
            // errcode 500 results carrying a message.
            try
            {
                // 获取access_token
                var accessToken = await GetAccessTokenAsync(type, false);

                // 构建请求URL
                var url = $"https://api.weixin.qq.com/cgi-bin/user/info?access_token={accessToken}&openid={wxOpenId}&lang=zh_CN";

                // As in WxLogin, the body is parsed before the status check, so a non-JSON error
                // body ends in the catch below.
                var response = await _httpClient.GetAsync(url);
                var responseContent = await response.Content.ReadAsStringAsync();
                // 解析响应
                var result = System.Text.Json.JsonSerializer.Deserialize<GetUnionIdResult>(responseContent);

                // 如果HTTP状态码表示错误，则返回错误信息
                if (!response.IsSuccessStatusCode)
                {
                    return new GetUnionIdResult
                    {
                        errcode = 500,
                        errmsg = $"HTTP错误: {response.StatusCode}"
                    };
                }

                // 微信API返回的成功响应中，errcode为0或者不存在
                if (responseContent.Contains("errcode") && !responseContent.Contains("\"errcode\":0"))
                {
                    // An error body already holds WeChat's errcode and errmsg, so the parsed
                    // result is returned as is.
                    return result ?? new GetUnionIdResult
                    {
                        errcode = -1,
                        errmsg = "解析响应失败"
                    };
                }

                return result ?? new GetUnionIdResult
                {
                    errcode = -1,
                    errmsg = "解析响应失败"
                };
            }
            catch (Exception ex)
            {
                return new GetUnionIdResult
                {
                    errcode = 500,
                    errmsg = "系统错误: " + ex.Message
                };
            }
        }
        #endregion

        #region 生成URL Link小程序跳转链接
        /// <summary>
        /// 生成URL Link小程序跳转链接
        /// </summary>
        /// <param name="path">小程序页面路径</param>
        /// <param name="query">小程序跳转链接的参数</param>
        /// <param name="expireType">失效类型，0表示指定失效时间，1表示自定义天数有效（最长30天）</param>
        /// <param name="expireTime">到期失效时的Unix时间戳，expireType为0时必填</param>
        /// <param name="expireInterval">到期失效的天数，expireType为1时必填，最长30天</param>
        /// <param name="envVersion">要打开的小程序版本：release（正式版）、trial（体验版）、develop（开发版）</param>
        /// <returns>URL Link生成结果</returns>
        public async Task<UrlLinkGenerationResult> GenerateUrlLinkAsync(
            string? path = null,
            string? query = null,
            int expireType = 0, 
            long? expireTime = null,
            int? expireInterval = null,
            string? envVersion = "release")
        {
            // A null path or query appears as empty text in this log line.
            _logger.LogDebug($"[GenerateUrlLinkAsync] Initiating URL Link generation. Path: {path}, Query: {query}, ExpireType: {expireType}");

            try
            {
                // On a cache miss a fresh factory client fetches the token. A failure there is
                // caught at the end and returned as errcode -3.
                var accessToken = await GetAccessTokenAsync(AccessTokenEnum.Mini, true);
                // GetAccessTokenAsync throws instead of returning null, so this branch is reached
                // only with an empty token string.
                if (string.IsNullOrEmpty(accessToken))
                {
                    _logger.LogWarning("[GenerateUrlLinkAsync] Failed to get Access Token.");
                    return new UrlLinkGenerationResult { errcode = -1, errmsg = "获取Access Token失败" };
                }

                var apiUrl = $"https://api.weixin.qq.com/wxa/generate_urllink?access_token={accessToken}";

                var requestPayload = new WeChatUrlLinkRequestParams
                {
                    Path = path,
                    Query = query,
                    ExpireType = expireType,
                    EnvVersion = envVersion
                };

                // Adjust parameters based on expireType
                if (expireType == 0) // Expires at a given time
                {
                    if (!expireTime.HasValue)
                    {
                        _logger.LogWarning("[GenerateUrlLinkAsync] expireTime is required when expireType is 0. Defaulting to 30 days expiry.");
                        // Example: with expireType 0 and no expireTime, the link expires thirty
                        // days from now, given as UTC Unix seconds.
                        requestPayload.ExpireTime = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
                    }
                    else
                    {
                        requestPayload.ExpireTime = expireTime.Value;
                    }
                    // The serializer options below drop null properties, so only the field that
                    // matches the expire type is sent.
                    requestPayload.ExpireInterval = null; // Ensure not sent for expireType 0
                }
                else if (expireType == 1) // Custom validity duration
                {
                    if (!expireInterval.HasValue)
                    {
                        _logger.LogWarning("[GenerateUrlLinkAsync] expireInterval is required when expireType is 1. Defaulting to 1 day expiry.");
                        // Example: expireType 1 without expireInterval sends an interval of one
                        // day and no expire time.
                        requestPayload.ExpireInterval = 1; 
                    }
                    else
                    {
                        requestPayload.ExpireInterval = expireInterval.Value;
                    }
                    requestPayload.ExpireTime = null; // Ensure not sent for expireType 1
                }
                else // 无效的expireType
                {
                    _logger.LogWarning($"[GenerateUrlLinkAsync] Invalid expireType: {expireType}. Defaulting to expireType 0 with 30 days expiry.");
                    // Any value other than 0 or 1, such as 5, is rewritten to type 0 with a
                    // thirty-day expiry.
                    requestPayload.ExpireType = 0;
                    requestPayload.ExpireTime = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
                    requestPayload.ExpireInterval = null;
                }


                // WhenWritingNull omits every null property, including a null path, query or
                // envVersion.
                var jsonPayload = JsonSerializer.Serialize(requestPayload, new JsonSerializerOptions { 
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                _logger.LogDebug("[GenerateUrlLinkAsync] Request Payload: " + jsonPayload);

                var httpContent = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                 var client = _httpClientFactory.CreateClient(); // 创建一个HTTP客户端
                // The HTTP status is not checked, and the result is decided from the parsed body.
                var httpResponse = await client.PostAsync(apiUrl, httpContent);
                var responseContent = await httpResponse.Content.ReadAsStringAsync();

                _logger.LogDebug("[GenerateUrlLinkAsync] Response Content: " + responseContent);

                var weChatApiResponse = JsonSerializer.Deserialize<WeChatUrlLinkApiResponse>(responseContent);

                if (weChatApiResponse != null)
                {
                    // Success needs both errcode 0 and a non-empty url_link. A reply with errcode
                    // 0 and no link falls to the error branch, which returns errcode 0 without
                    // url_link.
                    if (weChatApiResponse.errcode == 0 && !string.IsNullOrEmpty(weChatApiResponse.url_link))
                    {
                        _logger.LogInformation("[GenerateUrlLinkAsync] Successfully generated URL Link: " + weChatApiResponse.url_link);
                        return new UrlLinkGenerationResult
                        {
                            errcode = 0,
                            errmsg = "ok",
                            url_link = weChatApiResponse.url_link
                        };
                    }
                    else
                    {
                        _logger.LogError($"[GenerateUrlLinkAsync] Failed to generate URL Link. ErrorCode: {weChatApiResponse.errcode}, ErrorMessage: {weChatApiResponse.errmsg}");
                        return new UrlLinkGenerationResult
                        {
                            errcode = weChatApiResponse.errcode,
                            errmsg = weChatApiResponse.errmsg ?? "生成URL Link失败，微信API未返回详细错误信息。"
                        };
                    }
                }
                else
                {
                     _logger.LogError("[GenerateUrlLinkAsync] Failed to deserialize WeChat API response.");
                     // -2 marks a body that parses to null, such as the literal "null".
                     return new UrlLinkGenerationResult
                     {
                         errcode = -2, // 自定义错误码，表示解析失败
                         errmsg = "解析微信API响应失败"
                     };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[GenerateUrlLinkAsync] Exception occurred while generating URL Link.");
                // -3 marks any exception, including a token failure or invalid JSON, so
                // GenerateUrlLinkAsync never throws to its caller.
                return new UrlLinkGenerationResult
                {
                    errcode = -3, // 自定义错误码，表示发生异常
                    errmsg = "生成URL Link时发生异常: " + ex.Message
                };
            }
        }
        #endregion
    }
}
