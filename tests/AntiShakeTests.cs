using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ELROLIN.Core.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Xunit;

namespace ELROLIN.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 防抖动
    /// </summary>
    public class AntiShakeTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string Placeholder = "请求正在处理，请稍后重试";
        private readonly HttpClient _client;

        public AntiShakeTests(WebApplicationFactory<Program> factory)
        {
            _client = factory.CreateClient();
        }

        private async Task<CallResult> PostAsync(string url, string json)
        {
            var response = await _client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            return JsonConvert.DeserializeObject<CallResult>(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RepeatedPostGetsPlaceholderAndRunsOnce()
        {
            var first = await PostAsync("api/demo/orders", "{\"productId\":1,\"quantity\":2}");
            var second = await PostAsync("api/demo/orders", "{\"productId\":1,\"quantity\":2}");

            Assert.Equal("下单成功", first.Message);
            Assert.Equal(Placeholder, second.Message);
            Assert.Null(second.Data);
        }

        [Fact]
        public async Task FailedResultLetsTheSamePostRunAgain()
        {
            var first = await PostAsync("api/demo/orders", "{\"productId\":2,\"quantity\":0}");
            var second = await PostAsync("api/demo/orders", "{\"productId\":2,\"quantity\":0}");

            Assert.False(first.Success);
            Assert.Equal("数量必须大于0", second.Message);
        }

        [Fact]
        public async Task NoAntiShakeActionIsNeverHeld()
        {
            var first = await PostAsync("api/demo/quotes", "{\"productId\":3,\"quantity\":1}");
            var second = await PostAsync("api/demo/quotes", "{\"productId\":3,\"quantity\":1}");

            Assert.Equal("询价成功", second.Message);
            Assert.NotEqual(first.Data.ToString(), second.Data.ToString());
        }

        [Fact]
        public async Task IgnoredQueryParamDoesNotMakeANewRequest()
        {
            var first = await PostAsync("api/demo/orders?timestamp=1", "{\"productId\":4,\"quantity\":1}");
            var second = await PostAsync("api/demo/orders?timestamp=2", "{\"productId\":4,\"quantity\":1}");

            Assert.Equal("下单成功", first.Message);
            Assert.Equal(Placeholder, second.Message);
        }
    }
}
