using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using ELROLIN.Core.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELROLIN.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 客户ID、商城用户与权益授权码
    /// </summary>
    public class CustomerTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient _client;
        private readonly TokenValidationParameters _tokenValidation;

        public CustomerTests(WebApplicationFactory<Program> factory)
        {
            _client = factory.CreateClient();
            _tokenValidation = factory.Services.GetRequiredService<TokenValidationParameters>();
        }

        /// <summary>
        /// 以示例宿主的密钥签名的商城用户令牌
        /// </summary>
        private string MallToken(string jti)
        {
            var credentials = new SigningCredentials(_tokenValidation.IssuerSigningKey, SecurityAlgorithms.HmacSha256);
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                claims: new[] { new Claim("jti", jti) }, expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: credentials));
        }

        /// <summary>
        /// 未签名的令牌（客户ID不校验签名）
        /// </summary>
        private static string Token(object payload)
        {
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
            return "e30." + Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
        }

        private async Task<(HttpStatusCode, CallResult<JObject>)> GetAsync(string url, string header, string value)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (header != null)
            {
                request.Headers.Add(header, value);
            }

            var response = await _client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, JsonConvert.DeserializeObject<CallResult<JObject>>(body));
        }

        [Fact]
        public async Task CustomerIdFromTokenHeaderOrCookie()
        {
            var token = "Bearer " + Token(new JObject { [ClaimTypes.GroupSid] = "from-token" });
            var (_, fromToken) = await GetAsync("api/demo/customer", "Authorization", token);
            var (_, fromHeader) = await GetAsync("api/demo/customer", "BRIVELIN-CUSTOMER-ID", "from-header");
            var (_, fromCookie) = await GetAsync("api/demo/customer", "Cookie", "BRIVELIN-CUSTOMER-ID=from-cookie");

            Assert.Equal("from-token", (string)fromToken.Data["customerId"]);
            Assert.Equal("from-header", (string)fromHeader.Data["customerId"]);
            Assert.Equal("from-cookie", (string)fromCookie.Data["customerId"]);
        }

        [Fact]
        public async Task NoCustomerIdIsUnauthorized()
        {
            var (status, result) = await GetAsync("api/demo/customer", null, null);

            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("未找到客户ID", result.Message);
        }

        [Fact]
        public async Task MallUserFromJtiAndShopId()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/demo/mall-user");
            request.Headers.Add("authori-zation", MallToken("{\"id\":42,\"realName\":\"张三\"}"));
            request.Headers.Add("shop-id", "7");
            request.Headers.Add("BL-AUTH-CODE", "biz-1");
            var response = await _client.SendAsync(request);
            var result = JsonConvert.DeserializeObject<CallResult<JObject>>(await response.Content.ReadAsStringAsync());

            Assert.Equal(42, (long)result.Data["userId"]);
            Assert.Equal(7, (long)result.Data["storeId"]);
            Assert.Equal("biz-1", (string)result.Data["bizAuthCode"]);
        }

        [Fact]
        public async Task MallUserWithoutSignedTokenIsUnauthorizedAndBizCodeIsNullWithoutHeader()
        {
            var (status, _) = await GetAsync("api/demo/mall-user", null, null);
            var (unsignedStatus, _) = await GetAsync("api/demo/mall-user", "authori-zation", Token(new { jti = "{\"id\":1}" }));
            var (_, noCode) = await GetAsync("api/demo/mall-user", "authori-zation", MallToken("{\"id\":1}"));

            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal(HttpStatusCode.Unauthorized, unsignedStatus);
            Assert.Equal(JTokenType.Null, noCode.Data["bizAuthCode"].Type);
        }
    }
}
