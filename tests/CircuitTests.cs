using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ELROLIN.AspNetCore.Mvc.Filters;
using ELROLIN.Core.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace ELROLIN.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 数据库超时熔断
    /// </summary>
    public class CircuitTests
    {
        private const string CircuitMessage = "当前查询由于耗时过长，在高峰期已触发自动保护，请于30分钟后重试（紧急请联系管理员）";
        private const string Blocked = "接口处于熔断保护";

        /// <summary>
        /// 高峰期覆盖全天每一天
        /// </summary>
        private static Dictionary<string, string> Settings(bool enabled = true, int peakEnd = 24)
        {
            var settings = new Dictionary<string, string>
            {
                ["AppSettings:IsEnableCircuit"] = enabled.ToString(),
                ["DataBase:PeakStart"] = "0",
                ["DataBase:PeakEnd"] = peakEnd.ToString()
            };
            for (var day = 0; day < 7; day++)
            {
                settings[$"DataBase:PeakWeekDays:{day}"] = day.ToString();
            }

            return settings;
        }

        private static (HttpClient, LogSink) Start(Dictionary<string, string> settings)
        {
            var sink = new LogSink();
            var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(settings))
                .ConfigureServices(s => s.AddSingleton<ILoggerProvider>(sink)));
            return (factory.CreateClient(), sink);
        }

        private static async Task<string> MessageAsync(Task<HttpResponseMessage> response)
        {
            var body = await (await response).Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<CallResult>(body).Message;
        }

        private static int BlockedCount(LogSink sink) => sink.Messages.Count(m => m.Contains(Blocked));

        [Fact]
        public async Task TimeoutInPeakBlocksTheSameGet()
        {
            var (client, sink) = Start(Settings());

            Assert.Equal(CircuitMessage, await MessageAsync(client.GetAsync("api/demo/report?days=90")));
            Assert.Equal(CircuitMessage, await MessageAsync(client.GetAsync("api/demo/report?days=90")));
            Assert.Equal(1, BlockedCount(sink));
            Assert.Equal(CircuitMessage,
                await MessageAsync(client.GetAsync("api/demo/report?days=90&_=1&r=2&t=1700000000&ms=1700000000000")));
            Assert.Equal(2, BlockedCount(sink));
            Assert.Equal("查询成功", await MessageAsync(client.GetAsync("api/demo/report?days=7")));
        }

        [Fact]
        public async Task TimeoutInPeakBlocksTheSamePostBodyOnly()
        {
            var (client, sink) = Start(Settings());
            StringContent Body(int days) =>
                new StringContent($"{{\"days\":{days}}}", Encoding.UTF8, "application/json");

            Assert.Equal(CircuitMessage, await MessageAsync(client.PostAsync("api/demo/report", Body(60))));
            Assert.Equal(CircuitMessage, await MessageAsync(client.PostAsync("api/demo/report", Body(60))));
            Assert.Equal(1, BlockedCount(sink));
            Assert.Equal("查询成功", await MessageAsync(client.PostAsync("api/demo/report", Body(5))));
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 24)]
        public async Task NothingIsHeldOutsideTheWindowOrWithTheSwitchOff(bool enabled, int peakEnd)
        {
            var (client, sink) = Start(Settings(enabled, peakEnd));

            var first = await MessageAsync(client.GetAsync("api/demo/report?days=90"));
            await client.GetAsync("api/demo/report?days=90");

            Assert.NotEqual(CircuitMessage, first);
            Assert.Equal(0, BlockedCount(sink));
        }

        private class FakeSqlException : Exception
        {
            public int Number { get; set; }
        }

        private class FakeMySqlException : Exception
        {
            public int ErrorCode { get; set; }
        }

        /// <summary>
        /// 异常是否被识别为数据库超时（由是否触发熔断判断）
        /// </summary>
        private static async Task<bool> TripsAsync(Exception exception)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(Settings()).Build();
            var filter = new GlobalExceptionFilter(NullLogger<GlobalExceptionFilter>.Instance,
                new MemoryCache(new MemoryCacheOptions()), configuration);
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Path = "/api/demo/report";
            var context = new ExceptionContext(
                new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>())
            {
                Exception = exception
            };

            await filter.OnExceptionAsync(context);
            return ((ContentResult)context.Result).Content.Contains(CircuitMessage);
        }

        [Fact]
        public async Task DatabaseTimeoutRecognition()
        {
            Assert.True(await TripsAsync(new Exception("wrapped", new TimeoutException())));
            Assert.True(await TripsAsync(new FakeSqlException { Number = -2 }));
            Assert.True(await TripsAsync(new FakeMySqlException { ErrorCode = 129 }));
            Assert.False(await TripsAsync(new FakeSqlException { Number = 1205 }));
            Assert.False(await TripsAsync(new FakeMySqlException { ErrorCode = 1205 }));
        }
    }
}
