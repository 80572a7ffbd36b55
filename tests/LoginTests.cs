/*
 * Runs the demo login endpoints end to end on the in-memory test server and parses every reply as
 * a CallResult holding a JObject. The login tests post JSON credentials, read access_token from
 * the reply, and send it back either as a Bearer header or as an auth query parameter. One test
 * deletes the Redis session key and checks that the same token then fails. Other tests cover a
 * wrong password, a per-account use limit, the operation client type, and the WeChat open platform
 * flow, which fetches a state first and then submits a code with it.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CSRedis;
using ELROLIN.AspNetCore.Mvc.Models;
using ELROLIN.Core.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELROLIN.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 登录、当前用户与微信开放平台登录。需要 Redis 与 stubs/AuthGateway
    /// </summary>
    public class LoginTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string OrgId = "6f1c2a4e-8b0d-4c3e-9a57-2d4b6e8f0a11";
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public LoginTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // xUnit makes a new instance for each test, but the factory fixture is shared by every
            // test in the class. The server and its Redis data are shared the same way.
            _client = factory.CreateClient();
        }

        private static async Task<(HttpStatusCode, CallResult<JObject>)> ReadAsync(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            // Returns the status code next to the parsed body, so tests can assert on the status
            // even when the reply has no useful data.
            return (response.StatusCode, JsonConvert.DeserializeObject<CallResult<JObject>>(body));
        }

        private async Task<(HttpStatusCode, CallResult<JObject>)> LoginAsync(string path, string userName, string password)
        {
            // Every login sends the same orgId and storeId 3; only the path, user name and
            // password change.
            var json = JsonConvert.SerializeObject(new { orgId = OrgId, userName, password, storeId = 3 });
            return await ReadAsync(await _client.PostAsync(path,
                new StringContent(json, Encoding.UTF8, "application/json")));
        }

        private async Task<(HttpStatusCode, CallResult<JObject>)> GetAsync(string url, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Without a token the request has no Authorization header, which is how the
            // missing-token case is tested.
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }

            return await ReadAsync(await _client.SendAsync(request));
        }

        [Fact]
        public async Task LoginThenCurrentUserUntilTheSessionIsGone()
        {
            var (_, login) = await LoginAsync("api/demo/login", "alice", "alice-pass");
            var token = (string)login.Data["token"]["access_token"];
            var sid = (string)login.Data["user"]["sid"];

            var (_, me) = await GetAsync("api/demo/me", token);
            Assert.Equal("alice", (string)me.Data["userName"]);
            Assert.Equal(sid, (string)me.Data["sid"]);
            // Sending the same token in the auth query parameter must resolve to the same sid.
            var (_, byQuery) = await GetAsync("api/demo/me?auth=" + token);
            Assert.Equal(sid, (string)byQuery.Data["sid"]);

            // Deleting the u-login:{sid} key in Redis removes the session, so the unchanged token
            // is then refused with 401.
            _factory.Services.GetRequiredService<CSRedisClient>().Del("u-login:" + sid);
            var (status, _) = await GetAsync("api/demo/me", token);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Fact]
        public async Task RefusedLoginAndMissingTokenFail()
        {
            var (_, refused) = await LoginAsync("api/demo/login", "alice", "wrong");
            // Carries no token at all, so 401 is expected.
            var (status, _) = await GetAsync("api/demo/me");

            Assert.False(refused.Success);
            // The refusal comes back as a CallResult with Success false and this exact message.
            Assert.Equal("用户名或密码错误", refused.Message);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Fact]
        public async Task UseBeyondLimitUseQtyIsAConflict()
        {
            var (_, login) = await LoginAsync("api/demo/login", "limited", "limited-pass");
            var token = (string)login.Data["token"]["access_token"];

            // The limited account allows two authenticated calls with its token; the third call
            // returns 409 Conflict.
            Assert.Equal(HttpStatusCode.OK, (await GetAsync("api/demo/me", token)).Item1);
            Assert.Equal(HttpStatusCode.OK, (await GetAsync("api/demo/me", token)).Item1);
            Assert.Equal(HttpStatusCode.Conflict, (await GetAsync("api/demo/me", token)).Item1);
        }

        [Fact]
        public async Task OperationLoginThenOperationUser()
        {
            var (_, login) = await LoginAsync("api/demo/operation-login", "alice", "alice-pass");
            var token = (string)login.Data["token"]["access_token"];

            var (_, me) = await GetAsync("api/demo/operation-me", token);
            // Operation login for alice maps to userId 1001, and the client type is compared as
            // int.
            Assert.Equal(1001, (long)me.Data["userId"]);
            Assert.Equal((int)EnumLoginClientType.Operation, (int)me.Data["clientType"]);
        }

        [Fact]
        public async Task WxOpenLoginWithBoundAndUnboundCode()
        {
            // Requests a new state for each wx-login call and checks that the callback was placed
            // URL-encoded into the authorize URL as redirect_uri.
            async Task<string> StateAsync()
            {
                var (_, init) = await GetAsync("api/demo/wx-login-url?callbackUrl=http%3A%2F%2Fapp%2Fcb");
                Assert.Contains("redirect_uri=http%3A%2F%2Fapp%2Fcb", (string)init.Data["url"]);
                return (string)init.Data["state"];
            }

            // wx-code-alice is a code bound to alice, while unknown is bound to no user.
            var (_, bound) = await GetAsync($"api/demo/wx-login?code=wx-code-alice&state={await StateAsync()}");
            var (_, unbound) = await GetAsync($"api/demo/wx-login?code=unknown&state={await StateAsync()}");

            Assert.Equal("alice", (string)bound.Data["user"]["userName"]);
            // An unbound code still returns data, with is_bind false and a JSON null user.
            Assert.False((bool)unbound.Data["bind"]["is_bind"]);
            Assert.Equal(JTokenType.Null, unbound.Data["user"].Type);
        }
    }
}
