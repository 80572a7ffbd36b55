/*
 * Extension methods that work out who is calling an ASP.NET Core request and that sign users in
 * through a remote gateway. The token comes from the Authorization header or from an auth query
 * parameter. Its payload is decoded into claims, and the sid claim picks a session record from
 * Redis stored under "u-login:{sid}". Sessions with a use limit are counted against a Redis
 * counter that expires along with the session. The login helpers post credentials or WeChat codes
 * to the gateway, read the sid from the returned access token and load the same Redis record, so
 * the login server must write that record before these reads.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ELROLIN.AspNetCore.Mvc.Models;
using ELROLIN.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using ELROLIN.Core.Extensions;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using ELROLIN.Core.Domain;
using CSRedis;

namespace ELROLIN.AspNetCore.Mvc.Extensions
{
    public static class ControllerBaseExtension
    {

        /// <summary>
        /// Header that carries the caller's IP address on requests sent to the gateway.
        /// </summary>
        const string ELROLIN_CIP = "ELROLIN-CIP";
        /// <summary>
        /// Header and cookie name for the customer id. It is read from incoming requests and sent
        /// on login calls to the gateway.
        /// </summary>
        const string ELROLIN_CUSTOMER_ID = "BRIVELIN-CUSTOMER-ID";

        /// <summary>
        /// Builds the Redis key of a session record. For example, sid "abc" gives "u-login:abc".
        /// The use counter key is built by appending ":use_qty".
        /// </summary>
        private static string GetLoginKey(string sid)
        {
            return $"u-login:{sid}";
        }

        /// <summary>
        /// Exposes the customer-id header name so callers can use the same header or cookie name.
        /// </summary>
        public static string CustomerIdName(this HttpContext httpContext) => ELROLIN_CUSTOMER_ID;
        /// <summary>
        /// 客户Id
        /// </summary>
        /// <returns></returns>
        public static string CurrentCustomerId(this HttpContext httpContext)
        {
            string customerId = null;

            // A customer id found in the token wins over the header and the cookie. A malformed
            // token throws here rather than falling through to the other sources.
            var token = httpContext.GetAuthorizationHeader();

            if (!string.IsNullOrEmpty(token))
            {
                var groupSid = ParseClaimsFromJwt(token).FirstOrDefault(x => x.Type == ClaimTypes.GroupSid)?.Value;

                if (!string.IsNullOrEmpty(groupSid))
                {
                    customerId = groupSid;
                }
            }

            // The header name is upper-cased before the compare, so any casing of the header
            // matches the upper-case constant. If the header repeats, its values come back joined
            // with commas.
            if (string.IsNullOrEmpty(customerId))
                customerId = httpContext.Request.Headers.FirstOrDefault(x => x.Key.ToUpper() == ELROLIN_CUSTOMER_ID).Value;

            if (string.IsNullOrEmpty(customerId))
            {
                // The cookie is looked up under the exact name first, then under its lower-case
                // form.
                if (httpContext.Request.Cookies.TryGetValue(ELROLIN_CUSTOMER_ID, out string value) ||
                    httpContext.Request.Cookies.TryGetValue(ELROLIN_CUSTOMER_ID.ToLower(), out value))
                {
                    customerId = value;
                }
            }

            // All three sources were empty, so the request is rejected with 401.
            if (string.IsNullOrEmpty(customerId))
                throw new ELROLINException("未找到客户ID", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            return customerId;
        }

        /// <summary>
        /// 解析
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="that"></param>
        /// <returns></returns>
        public static T Resolve<T>(this HttpContext that)
        {
            // GetRequiredService throws when T is not registered, so callers never get null back.
            return that.RequestServices.GetRequiredService<T>();
        }

        /// <summary>
        /// 从Controller 获取当前用户
        /// </summary>
        /// <param name="controllerBase"></param>
        /// <returns></returns>
        public static CurrentLoginUserModel CurrentUser(this ControllerBase controllerBase)
        {
            var currUser = controllerBase.HttpContext.User;

            // Needs an authenticated principal set by the authentication middleware. The user
            // record itself is then rebuilt from the raw token and Redis, not from these claims.
            if (currUser == null || currUser.Identity == null || !currUser.Identity.IsAuthenticated || currUser.Claims == null)
                throw new ELROLINException("当前未登录或登录凭证已过期", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            return controllerBase.HttpContext.CurrentUser();
        }

        private static IEnumerable<Claim> ParseClaimsFromJwt(string jwt)
        {
            // A JWT is header.payload.signature. Only the payload segment is decoded here, and the
            // signature is not checked.
            var parts = jwt.Split('.');

            // At least two segments are needed so that the payload index exists.
            if (parts.Length < 2)
                throw new ELROLINException("登录凭证无效", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            var payload = parts[1];
            var jsonBytes = ParseBase64WithoutPadding(payload);
            // The payload must be a flat JSON object. A payload of "null" yields a null
            // dictionary.
            var keyValuePairs = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(jsonBytes));
            // Each JSON property becomes a claim whose type is the raw property name. Null values
            // become empty strings, and nested objects or arrays become their JSON text. The
            // Select is deferred, so every enumeration creates new Claim objects.
            return keyValuePairs.Select(kvp => new Claim(kvp.Key, kvp.Value?.ToString() ?? string.Empty));
        }

        private static byte[] ParseBase64WithoutPadding(string input)
        {
            var base64 = input;
            // Base64url uses '-' and '_' where standard Base64 uses '+' and '/', and it drops the
            // '=' padding.
            base64 = base64.Replace('-', '+');
            base64 = base64.Replace('_', '/');
            // Restores the padding from the length mod 4. A 22-character segment gives 2, so "=="
            // is appended. A 23-character segment gives 3, so "=" is appended. A remainder of 1
            // can't come from valid Base64, so it throws.
            switch (base64.Length % 4)
            {
                case 0: break;
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), "Illegal base64url string!");
            }

            return Convert.FromBase64String(base64);
        }


        private static string GetAuthorizationHeader(this HttpContext context)
        {
            var token_str = string.Empty;

            // The header name is compared in lower case, so any casing of Authorization is found.
            var header = context.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "authorization");

            // The query string is consulted only when the header is absent. A header that is
            // present but empty yields an empty token.
            if (header.Key == null)
            {
                //从url获取
                if (context.Request.QueryString.HasValue)
                {
                    // QueryString.Value starts with '?', so the pattern matches auth as the first
                    // parameter or after '&'. For example, "?x=1&auth=Bearer%20abc" captures
                    // "Bearer%20abc", which URL-decodes to "Bearer abc".
                    var authMatch = Regex.Match(context.Request.QueryString.Value, "[\\&\\?]auth=([^&]+)");

                    if (authMatch.Success && authMatch.Groups != null && authMatch.Groups.Count > 1)
                    {
                        token_str = authMatch.Groups[1].Value;

                        token_str = System.Web.HttpUtility.UrlDecode(token_str);
                    }
                }
            }
            else
            {
                token_str = header.Value;
            }

            // "Bearer " is seven characters long. Removing it leaves the bare token, so "Bearer
            // abc" becomes "abc". A token without the prefix is returned as is.
            if (!string.IsNullOrEmpty(token_str) && token_str.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token_str = token_str.Substring(7);
            }

            return token_str;
        }

        /// <summary>
        /// 登录用户
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CurrentLoginUserModel CurrentUser(this HttpContext context)
        {
            // An empty token is rejected with 401 before any parsing.
            var token_str = GetAuthorizationHeader(context);

            if (string.IsNullOrEmpty(token_str))
                throw new ELROLINException("未找到授权信息", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            var claims = ParseClaimsFromJwt(token_str);

            // false selects the Redis client resolved from the request's services, not the static
            // RedisHelper instance.
            var currentUser = CurrentUser(context, claims, false);

            // The raw token is attached to the record loaded from Redis, so callers can forward
            // it.
            currentUser.Token = token_str;

            return currentUser;
        }

        /// <summary>
        /// 运维账号
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CurrentLoginUserModel CurrentOperationUser(this HttpContext context)
        {
            var token_str = GetAuthorizationHeader(context);

            if (string.IsNullOrEmpty(token_str))
                throw new ELROLINException("未找到授权信息", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            var claims = ParseClaimsFromJwt(token_str);

            // true selects the static RedisHelper instance, the same store that
            // OperationLoginAsync reads.
            var currentUser = CurrentUser(context, claims, true);

            currentUser.Token = token_str;

            return currentUser;
        }

        /// <summary>
        /// 获取权益授权码
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string GetBizAuthCode(this HttpContext context)
        {
            // Compares the upper-cased header name with the constant. A header with no entry gives
            // null, and repeated values come back joined with commas.
            var authModel = context.Request.Headers.FirstOrDefault(x => x.Key.ToUpper() == RequestHeaderDefines.AUTH_CODE_HEADER);

            if (authModel.Key == null)
            {
                return null;
            }

            return authModel.Value;
        }

        /// <summary>
        /// 获取当前登录商城用户信息
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CurrentLoginUserModel CurrentMallUser(this HttpContext context)
        {
            // The mall token is read from a separate "authori-zation" header, and it has no Bearer
            // prefix handling or query-string fallback.
            var authModel = context.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "authori-zation");

            if (authModel.Key == null)
                throw new ELROLINException("未找到授权信息", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            // Unlike the other user lookups, this one checks the token against the
            // TokenValidationParameters registered in DI. Signature, lifetime and format errors
            // are turned into a 401.
            try
            {
                // 校验令牌签名
                new JwtSecurityTokenHandler().ValidateToken(authModel.Value, context.Resolve<TokenValidationParameters>(), out _);
            }
            catch (Exception e) when (e is SecurityTokenException || e is ArgumentException)
            {
                throw new ELROLINException("登录凭证无效", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));
            }

            // The shop id is optional. It is read before the claims so it can be applied after the
            // user id.
            var shopIdModel = context.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "shop-id");

            var claims = ParseClaimsFromJwt(authModel.Value);

            // The jti claim is expected to hold JSON with id and realName. If the claim is
            // missing, "{}" is used and the user id stays 0.
            var user = JsonConvert.DeserializeAnonymousType(claims.FirstOrDefault(x => x.Type.ToLower() == "jti")?.Value ?? "{}", new { id = 0, realName = "" });


            var currentUser = new CurrentLoginUserModel();

            if (user != null)
            {
                currentUser.UserId = user.id;
            }

            // An absent or empty shop-id header leaves StoreId unset. A value that isn't a long,
            // such as "12a", gives 400.
            if (shopIdModel.Key != null && !string.IsNullOrEmpty(shopIdModel.Value))
            {
                if (!long.TryParse(shopIdModel.Value, out var shopId))
                    throw new ELROLINException("店铺ID无效", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.BadRequest));

                currentUser.StoreId = shopId;
            }

            return currentUser;
        }

        private static CurrentLoginUserModel CurrentUser(HttpContext context, IEnumerable<Claim> claims, bool isOperation)
        {
            // The sid is read under the full XML-schema claim URI. This matches only if the
            // payload uses that exact property name.
            var sid = claims.FirstOrDefault(x => x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid")?.Value;

            if (string.IsNullOrEmpty(sid))
                throw new ELROLINException("登录凭证无效:Sid不存在", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            var groupSid = claims.FirstOrDefault(x => x.Type == ClaimTypes.GroupSid)?.Value;

            if (string.IsNullOrEmpty(groupSid))
                throw new ELROLINException("登录凭证无效:GroupSid不存在", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            // Operation sessions and normal sessions live in different Redis clients. The lookup
            // must use the same store that the matching login method reads.
            var cache = isOperation ? RedisHelper.Instance : context.Resolve<CSRedisClient>();

            // A missing record means the session was never stored or has expired, so the call is
            // rejected with 401.
            var currentUser = cache.Get<CurrentLoginUserModel>(GetLoginKey(sid));

            if (currentUser == null)
                throw new ELROLINException("当前未登录或登录凭证已过期", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Unauthorized));

            currentUser.Sid = sid;

            // A limit of 0 or less turns off use counting.
            if (currentUser.LimitUseQty > 0)
            {
                var loginKey = GetLoginKey(sid);
                var useQtyKey = $"{loginKey}:use_qty";
                //使用数量
                long useQty = cache.IncrBy(useQtyKey, 1);

                // The first increment created the counter, so the counter gets the session's
                // remaining TTL and expires with it. If the session key has no expiry, the Ttl
                // value is not positive and the counter is left without one.
                if (useQty == 1)
                {
                    //计算剩余时间
                    var ttl = cache.Ttl(loginKey);

                    if (ttl > 0)
                    {
                        cache.Expire(useQtyKey, (int)ttl);
                    }
                }

                // The counter is incremented before this check, so rejected calls still add to it.
                // With LimitUseQty 3, calls 1 to 3 pass, and call 4 reads 4 and gets 409.
                if (useQty > currentUser.LimitUseQty)
                {
                    throw new ELROLINException("使用次数已达到上限", Core.Domain.EnumStateCode.data_state_apply_error, EnumExtensions.ToInt(HttpStatusCode.Conflict));
                }
            }

            return currentUser;
        }


        /// <summary>
        /// 内部执行登录方法
        /// </summary>
        /// <param name="that"></param>
        /// <param name="orgId"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="store_id"></param>
        /// <param name="clientType"></param>
        /// <returns></returns>
        private static async Task<Tuple<CallResult<object>, string>> InternalLoginAsync(this ControllerBase that, IConfiguration configuration, Guid orgId, string userName, string password, int? store_id = null, EnumLoginClientType clientType = EnumLoginClientType.Web)
        {
            // Each call creates and disposes its own HttpClient aimed at the gateway domain in
            // AppSettings:ServiceGateWayDomain.
            using (var httpClient = new HttpClient())
            {
                // If the setting is missing, its value is null and the Uri constructor throws
                // before any request is sent.
                httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:ServiceGateWayDomain").Value);

                // The caller's IP and the organisation id are forwarded as headers, so the gateway
                // can scope the login.
                httpClient.DefaultRequestHeaders.Add(ELROLIN_CIP, that.HttpContext.GetClientIp());
                httpClient.DefaultRequestHeaders.Add(ELROLIN_CUSTOMER_ID, orgId.ToString());

                var content = new StringContent(JsonConvert.SerializeObject(new { userName, password, store_id, clientType = (int)clientType }), Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync("auth/login", content);

                if (!response.IsSuccessStatusCode)
                    throw new ELROLINException("登录出错", EnumStateCode.data_state_apply_error, response.StatusCode.ToInt());

                var responseContent = await response.Content.ReadAsStringAsync();

                if (String.IsNullOrEmpty(responseContent))
                    throw new ELROLINException("响应为空", EnumStateCode.data_state_apply_error);


                // The gateway reply is a CallResult whose Data is dynamic. Failure flags and a
                // missing access_token become exceptions before any Redis read.
                var callResult = JsonConvert.DeserializeObject<CallResult<dynamic>>(responseContent);

                if (!callResult.Success)
                    throw new ELROLINException(callResult.Message, callResult.Code);

                if (callResult.Data == null || callResult.Data.access_token == null)
                    throw new ELROLINException("响应内容为空", EnumStateCode.data_state_apply_error);

                var accessToken = Convert.ToString(callResult.Data.access_token);

                var expiresIn = Convert.ToInt64(callResult.Data.expires_in);

                // ReadToken only parses the token and doesn't check its signature. The sid is
                // taken from the parsed claims to find the session record.
                var tokenResolve = new JwtSecurityTokenHandler().ReadToken(accessToken) as JwtSecurityToken;

                var sid = tokenResolve.Claims.FirstOrDefault(claim => claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid")?.Value;

                return new Tuple<CallResult<object>, string>(callResult, sid);
            }
        }

        /// <summary>
        /// Web登录
        /// </summary>
        /// <param name="that"></param>
        /// <param name="configuration"></param>
        /// <param name="orgId"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="store_id"></param>
        /// <param name="clientType"></param>
        /// <returns></returns>
        public static async Task<Tuple<CallResult<object>, CurrentLoginUserModel>> LoginAsync(this ControllerBase that, IConfiguration configuration, Guid orgId, string userName, string password, int? store_id = null, EnumLoginClientType clientType = EnumLoginClientType.Web)
        {
            var loginResult = await that.InternalLoginAsync(configuration, orgId, userName, password, store_id, clientType);

            // Reads the session that the gateway stored for the new sid from the DI Redis client.
            // It returns null if the record isn't there yet.
            var currentUser = that.HttpContext.Resolve<CSRedisClient>().Get<CurrentLoginUserModel>(GetLoginKey(loginResult.Item2));

            return new Tuple<CallResult<object>, CurrentLoginUserModel>(loginResult.Item1, currentUser);
        }

        /// <summary>
        /// 运维登录
        /// </summary>
        /// <param name="that"></param>
        /// <param name="configuration"></param>
        /// <param name="orgId"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="store_id"></param>
        /// <returns></returns>
        public static async Task<Tuple<CallResult<object>, CurrentLoginUserModel>> OperationLoginAsync(this ControllerBase that, IConfiguration configuration, Guid orgId, string userName, string password, int? store_id = null)
        {
            var loginResult = await that.InternalLoginAsync(configuration, orgId, userName, password, store_id, EnumLoginClientType.Operation);

            // Operation logins read from the static RedisHelper instance, matching
            // CurrentOperationUser.
            var currentUser = RedisHelper.Instance.Get<CurrentLoginUserModel>(GetLoginKey(loginResult.Item2));

            return new Tuple<CallResult<object>, CurrentLoginUserModel>(loginResult.Item1, currentUser);
        }

        /// <summary>
        /// 获取微信开放平台登录url
        /// </summary>
        /// <param name="that"></param>
        /// <param name="configuration"></param>
        /// <param name="callbackUrl"></param>
        /// <returns></returns>
        public static async Task<CallResult<object>> GetWxOpenLoginUrlAsync(this ControllerBase that, IConfiguration configuration, string callbackUrl)
        {
            // The caller's IP isn't sent here, and the gateway's CallResult is returned unchanged
            // after its Success flag is checked.
            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:ServiceGateWayDomain").Value);

                var content = new StringContent(JsonConvert.SerializeObject(new { callbackUrl }), Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync($"auth/wxopen/login/init", content);

                if (!response.IsSuccessStatusCode)
                    throw new ELROLINException("获取code url出错", EnumStateCode.data_state_apply_error, response.StatusCode.ToInt());

                var responseContent = await response.Content.ReadAsStringAsync();

                if (String.IsNullOrEmpty(responseContent))
                    throw new ELROLINException("响应为空", EnumStateCode.data_state_apply_error);


                var callResult = JsonConvert.DeserializeObject<CallResult<dynamic>>(responseContent);

                if (!callResult.Success)
                    throw new ELROLINException(callResult.Message, callResult.Code);

                return callResult;
            }
        }

        /// <summary>
        /// 微信登录（开放平台方式）
        /// </summary>
        /// <param name="that"></param>
        /// <param name="configuration"></param>
        /// <param name="state"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public static async Task<Tuple<CallResult<object>, CurrentLoginUserModel>> WxOpenLoginAsync(this ControllerBase that, IConfiguration configuration, string code, string state)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:ServiceGateWayDomain").Value);

                // The WeChat completion call forwards the client IP but no customer id.
                httpClient.DefaultRequestHeaders.Add(ELROLIN_CIP, that.HttpContext.GetClientIp());

                var content = new StringContent(JsonConvert.SerializeObject(new { code, state }), Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync($"auth/wxopen/login/complete", content);

                if (!response.IsSuccessStatusCode)
                    throw new ELROLINException("登录出错", EnumStateCode.data_state_apply_error, response.StatusCode.ToInt());

                var responseContent = await response.Content.ReadAsStringAsync();

                if (String.IsNullOrEmpty(responseContent))
                    throw new ELROLINException("响应为空", EnumStateCode.data_state_apply_error);


                var callResult = JsonConvert.DeserializeObject<CallResult<dynamic>>(responseContent);

                if (!callResult.Success)
                    throw new ELROLINException(callResult.Message, callResult.Code);

                if (callResult.Data == null)
                    throw new ELROLINException("响应内容为空", EnumStateCode.data_state_apply_error);

                CurrentLoginUserModel currentUser = null;

                // is_bind tells whether the WeChat account is linked to a user. Only then does
                // Data carry a token object whose sid is used for the session lookup.
                if (Convert.ToBoolean(callResult.Data.is_bind.ToString()))
                {
                    var accessToken = Convert.ToString(callResult.Data.token.access_token);

                    var expiresIn = Convert.ToInt64(callResult.Data.token.expires_in);

                    var tokenResolve = new JwtSecurityTokenHandler().ReadToken(accessToken) as JwtSecurityToken;

                    var sid = tokenResolve.Claims.FirstOrDefault(claim => claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid")?.Value;

                    currentUser = that.HttpContext.Resolve<CSRedisClient>().Get<CurrentLoginUserModel>(GetLoginKey(sid));
                }

                // For an unbound account the user is null. The caller decides what to do from the
                // CallResult data.
                return new Tuple<CallResult<object>, CurrentLoginUserModel>(callResult, currentUser);
            }
        }
    }
}
