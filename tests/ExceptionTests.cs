using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Extensions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Xunit;

namespace ELROLIN.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 全局异常处理
    /// </summary>
    public class ExceptionTests
    {
        [Fact]
        public async Task ELROLINExceptionGivesItsCodeMessageAndStatus()
        {
            using var factory = new WebApplicationFactory<Program>();
            var response = await factory.CreateClient().GetAsync("api/demo/error?message=bad&code=1001&status=418");

            Assert.Equal((HttpStatusCode)418, response.StatusCode);
            var result = JsonConvert.DeserializeObject<CallResult>(await response.Content.ReadAsStringAsync());
            Assert.False(result.Success);
            Assert.Equal(EnumStateCode.data_state_apply_error, result.Code);
            Assert.Equal("bad", result.Message);
        }

        [Fact]
        public async Task PlainExceptionGivesGenericMessageAndMaskedLog()
        {
            var sink = new LogSink();
            using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
                b.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(sink)));
            var request = new HttpRequestMessage(HttpMethod.Get, "api/demo/crash");
            request.Headers.Add("Authorization", "Bearer secret-token");
            request.Headers.Add("Cookie", "session=secret-cookie");
            request.Headers.Add("BL-AUTH-CODE", "secret-code");
            var response = await factory.CreateClient().SendAsync(request);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = JsonConvert.DeserializeObject<CallResult>(await response.Content.ReadAsStringAsync());
            Assert.Equal(EnumStateCode.着急请稍后重试, result.Code);
            Assert.Equal(EnumStateCode.着急请稍后重试.ToDescription(), result.Message);
            var log = Assert.Single(sink.Messages, m => m.Contains("unexpected failure"));
            Assert.Contains("Authorization:***", log);
            Assert.Contains("Cookie:***", log);
            Assert.Contains("BL-AUTH-CODE:***", log);
            Assert.DoesNotContain("secret", log);
        }
    }
}
