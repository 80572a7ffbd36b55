/*
 * Logs each request, turns unhandled action exceptions into a JSON CallResult response, and, when
 * AppSettings:IsEnableCircuit is true, blocks requests whose key tripped a database-timeout
 * circuit. OnActionExecutionAsync first looks up the circuit key in IMemoryCache and
 * short-circuits with a fixed failure body on a hit. Otherwise it records URL, headers, method and
 * POST body in a RequestResponseLog under HttpContext.Items. OnExceptionAsync sets the circuit key
 * for 30 minutes when the exception chain shows a database timeout during peak hours, drops the
 * AntiShakeFilter cache entries and builds the error response. It logs the response through the
 * stored RequestResponseLog. NormalizeCircuitKeyAsync gives the same key in both places and may
 * leave the body text in Items for the log to reuse.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.AspNetCore.Mvc.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;
using System.IO;
using System.Linq;
using System;
using System.Threading.Tasks;
using ELROLIN.Core;
using Newtonsoft.Json;
using ELROLIN.Core.Data;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using ELROLIN.Core.Extensions;
using System.Security.Cryptography;

namespace ELROLIN.AspNetCore.Mvc.Filters
{
    /// <summary>
    /// Being both an action filter and an exception filter lets the log stored before the action be
    /// completed when an exception is handled.
    /// </summary>
    public class GlobalExceptionFilter : ActionFilterAttribute, IAsyncExceptionFilter
    {
        private readonly ILogger<GlobalExceptionFilter> _logger;
        private readonly IMemoryCache _memoryCache;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Read once in the constructor; the peak-hour settings, by contrast, are read from
        /// configuration on every call.
        /// </summary>
        private readonly bool _circuitEnabled;
        private const string LogInfoItemName = "GlobalException";
        private const string CircuitPrefix = "circuit:";
        private const string CircuitBodyItem = "GlobalException:CircuitBody";
        /// <summary>
        /// Says 30 minutes to match CircuitTtl; keep the two in step.
        /// </summary>
        private const string CircuitMessage = "当前查询由于耗时过长，在高峰期已触发自动保护，请于30分钟后重试（紧急请联系管理员）";
        /// <summary>
        /// POST bodies larger than 1,048,576 bytes are left out of the circuit key.
        /// </summary>
        private const long MaxBodyMd5Bytes = 1024 * 1024;
        private static readonly TimeSpan CircuitTtl = TimeSpan.FromMinutes(30);
        // 数据库超时：SqlException.Number 及 MySqlException.ErrorCode 中视为超时的错误号
        private static readonly int[] SqlTimeoutNumbers = { -2, 53, 10060 };
        /// <summary>
        /// Compared with the ErrorCode property of exceptions whose type name contains
        /// MySqlException.
        /// </summary>
        private static readonly int[] MySqlTimeoutCodes = { 129, 6037 };

        public GlobalExceptionFilter(ILogger<GlobalExceptionFilter> logger, IMemoryCache memoryCache,
            IConfiguration configuration)
        {
            _logger = logger;
            _memoryCache = memoryCache;
            _configuration = configuration;
            // Only an explicit true enables the circuit; a missing setting gives null, which is
            // not equal to true.
            _circuitEnabled = configuration.GetValue<bool?>("AppSettings:IsEnableCircuit") == true;
        }

        /// <summary>
        /// 记录请求数据（注：请求执行最先执行的方法）
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // The circuit check comes before logging, so a blocked request gets no
            // RequestResponseLog.
            if (_circuitEnabled)
            {
                // 熔断拦截：对已触发熔断（高峰期内曾出现数据库超时）的接口，直接返回统一错误体
                var key = await NormalizeCircuitKeyAsync(context.HttpContext);
                // A key equal to the bare prefix (empty path with nothing appended) is never
                // looked up here, and OnExceptionAsync never sets it.
                if (!string.IsNullOrEmpty(key) && key != CircuitPrefix &&
                    _memoryCache.TryGetValue(key, out _))
                {
                    var callResult = new CallResult
                    {
                        Code = EnumStateCode.着急请稍后重试,
                        Message = CircuitMessage,
                        Success = false
                    };
                    // Sent with HTTP 200 and Success=false, so the failure is read from the body;
                    // the action does not run.
                    context.Result = new ContentResult
                    {
                        StatusCode = 200,
                        ContentType = "application/json",
                        Content = JsonConvert.SerializeObject(callResult)
                    };
                    _logger.LogWarning($"接口处于熔断保护：{key}");
                    return;
                }
            }

            var logInfo = new RequestResponseLog();
            var clientIp = context.HttpContext.GetClientIp();
            var request = context.HttpContext.Request;
            logInfo.Url =
                new StringBuilder().Append(request.Scheme).Append("://").Append(request.Host)
                    .Append(request.PathBase)
                    .Append(request.Path)
                    .Append(request.QueryString).ToString();
            logInfo.ClientIP = clientIp;
            // Multi-valued headers are joined with ';'; sensitive ones are masked only later, in
            // RequestResponseLog.ToString.
            logInfo.Headers =
                request.Headers.ToDictionary(k => k.Key, v => string.Join(";", v.Value.ToList()));
            logInfo.Method = request.Method;
            logInfo.ExcuteStartTime = DateTime.Now;
            if (request.Method.ToLower().Equals("post"))
            {
                // 若计算熔断 Key 时已读过请求 Body 并缓存其文本，则复用，避免重复读流
                if (context.HttpContext.Items.TryGetValue(CircuitBodyItem, out var cachedBody)
                    && cachedBody is string cachedBodyText)
                {
                    logInfo.RequestBody = cachedBodyText;
                }
                else
                {
                    // Reads from the start and rewinds afterwards so model binding still sees the
                    // whole body; Seek needs a seekable stream. The reader is not disposed, which
                    // leaves the request stream open.
                    var reader = new StreamReader(request.Body);
                    request.Body.Seek(0, SeekOrigin.Begin);
                    logInfo.RequestBody = await reader.ReadToEndAsync();
                    request.Body.Seek(0, SeekOrigin.Begin);
                }
            }

            // OnExceptionAsync finds this under the same item name to add the end time, response
            // and exception.
            context.HttpContext.Items[LogInfoItemName] = logInfo;
            await base.OnActionExecutionAsync(context, next);
        }


        /// <summary>
        /// 全局异常拦截
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task OnExceptionAsync(ExceptionContext context)
        {
            var circuitBreakerTriggered = false;
            // Both are needed: a timeout outside peak hours, or with the circuit off, trips
            // nothing and gets the ordinary error response.
            if (IsDatabaseTimeout(context.Exception) && ShouldCircuitBreak())
            {
                // 数据库超时且处于熔断时间段：主动将该路由（含 body 指纹）加入熔断列表
                var key = await NormalizeCircuitKeyAsync(context.HttpContext);
                if (!string.IsNullOrEmpty(key) && key != CircuitPrefix)
                {
                    // Only the key's presence matters to OnActionExecutionAsync. The absolute
                    // expiry lifts the block 30 minutes after this timeout, however many blocked
                    // requests arrive meanwhile.
                    _memoryCache.Set(key, DateTime.Now, new MemoryCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = CircuitTtl
                    });
                    circuitBreakerTriggered = true;
                    _logger.LogWarning($"数据库超时，触发接口熔断：{key}");
                }
            }

            //接口响应异常则移除防抖动缓存
            var requestData =
                (context.HttpContext.Items.ContainsKey("request-data-item")
                    ? context.HttpContext.Items["request-data-item"]
                    : null) as RequestData;
            // Uses the item name and key format set by AntiShakeFilter, so a request that threw
            // can be sent again at once instead of waiting out LimitTime.
            if (requestData != null)
            {
                //移除缓存
                var key = "request:" + requestData.ToMd5();
                _memoryCache.Remove(key);
                //移除请求状态
                var runningKey = "running:" + key;
                _memoryCache.Remove(runningKey);
                _logger.LogInformation("清除缓存：" + key);
            }

            //未被处理则全局拦截额外的异常处理
            if (!context.ExceptionHandled)
            {
                // Built only when no other filter marked the exception handled.
                var contentResult = new ContentResult();
                contentResult.StatusCode = 500;
                contentResult.Content = context.Exception.Message;

                // Only ELROLINException supplies its own code, message and HTTP status; any other
                // type gets the generic code and its description, so the raw exception message set
                // above is replaced before sending.
                var ex = context.Exception as ELROLINException;
                var callResult = new CallResult();
                // Unknown exceptions return 200 with a generic message; only ELROLINException may
                // set a different HTTP status.
                var httpStatusCode = 200;
                // A circuit trip overrides the message even when the exception is an
                // ELROLINException.
                if (circuitBreakerTriggered)
                {
                    callResult.Code = EnumStateCode.着急请稍后重试;
                    callResult.Message = CircuitMessage;
                }
                else if (ex == null)
                {
                    callResult.Code = EnumStateCode.着急请稍后重试;
                    callResult.Message = EnumStateCode.着急请稍后重试.ToDescription();
                }
                else
                {
                    callResult.Code = ex.Code;
                    callResult.Message = ex.Message;
                    httpStatusCode = ex.HttpStatusCode;
                    // An empty exception message falls back to the description of its code.
                    if (string.IsNullOrEmpty(callResult.Message))
                    {
                        callResult.Message = ex.Code.ToDescription();
                    }
                }

                contentResult.StatusCode = httpStatusCode;
                contentResult.Content = JsonConvert.SerializeObject(callResult);
                context.Result = contentResult;

                //记录错误日志
                var logInfoItem = context.HttpContext.Items.TryGetValue(LogInfoItemName, out var item) ? item : null;
                // The stored log exists whenever OnActionExecutionAsync got past the circuit
                // check; otherwise a message is built from route values and the exception chain.
                if (logInfoItem != null && logInfoItem is RequestResponseLog requestResponse)
                {
                    requestResponse.ExcuteEndTime = DateTime.Now;
                    requestResponse.ResponseBody = contentResult.Content;
                    requestResponse.Exception = context.Exception;
                    _logger.LogError(requestResponse.ToString());
                }
                else
                {
                    var errorMsg = new StringBuilder();
                    errorMsg.Append("[ControllerName：")
                        .Append(context.RouteData.Values["controller"]);
                    errorMsg.Append("=>ActionName：")
                        .Append(context.RouteData.Values["action"])
                        .Append("]");

                    errorMsg.Append("[Exception.Message=>")
                        .Append(context.Exception.Message)
                        .Append("]");
                    // Walks the inner exceptions to the end of the chain, messages first and stack
                    // traces in a second pass.
                    var innerErr = context.Exception.InnerException;
                    while (innerErr != null)
                    {
                        errorMsg.Append("[InnerException.Message=>")
                            .Append(innerErr.Message)
                            .Append("]");
                        innerErr = innerErr.InnerException;
                    }

                    errorMsg.Append("[Exception.StackTrace=>")
                        .Append(context.Exception.StackTrace)
                        .Append("]");
                    var innerErr1 = context.Exception.InnerException;
                    while (innerErr1 != null)
                    {
                        errorMsg.Append("[InnerException.StackTrace=>")
                            .Append(innerErr1.StackTrace)
                            .Append("]");
                        innerErr1 = innerErr1.InnerException;
                    }

                    _logger.LogError(errorMsg.ToString());
                }
            }

            // Set even when the block above was skipped, so the exception goes no further.
            context.ExceptionHandled = true;
        }

        /// <summary>
        /// 判断是否为数据库超时引起的异常（沿异常链检索）
        /// 通过异常链中的 TimeoutException 类型，或 SqlException.Number 比对已知超时号（-2/53/10060）。
        /// </summary>
        private static bool IsDatabaseTimeout(Exception ex)
        {
            // Checks from the outermost exception inward and stops at the first match; a
            // TimeoutException anywhere in the chain counts.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is TimeoutException)
                {
                    return true;
                }
                var typeName = current.GetType().FullName ?? string.Empty;
                // Matched by type name and reflection rather than by type; "MySqlException" also
                // contains "SqlException", so such exceptions are tested in this branch as well.
                if (typeName.Contains("SqlException"))
                {
                    // A null property or value skips the number test and falls through to the
                    // message test.
                    var numberProp = current.GetType().GetDeclaredProperty("Number");
                    var numberVal = numberProp?.GetValue(current);
                    if (numberVal != null && Array.IndexOf(SqlTimeoutNumbers, Convert.ToInt32(numberVal)) >= 0)
                    {
                        return true;
                    }
                    if ((current.Message ?? string.Empty).IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                if (typeName.Contains("MySqlException"))
                {
                    // 按错误码数值或消息识别
                    var codeProp = current.GetType().GetDeclaredProperty("ErrorCode");
                    var codeVal = codeProp?.GetValue(current);
                    if (codeVal != null && Array.IndexOf(MySqlTimeoutCodes, Convert.ToInt32(codeVal)) >= 0)
                    {
                        return true;
                    }
                    if ((current.Message ?? string.Empty).IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 当前是否处于数据库执行时间较高的时间段（可配置，默认每周六日 10:00-21:00）
        /// 高峰期“每次操作”均可触发熔断，非高峰期正常执行
        /// </summary>
        private bool IsPeakTime()
        {
            var now = DateTime.Now;
            // Hours are local clock hours, start inclusive and end exclusive. Example with
            // defaults: Saturday 10:00 and 20:59 are peak, Saturday 21:00 is not.
            var peakStart = _configuration.GetValue<int?>("DataBase:PeakStart") ?? 10;
            var peakEnd = _configuration.GetValue<int?>("DataBase:PeakEnd") ?? 21;
            // Day numbers follow DayOfWeek (Sunday = 0, Saturday = 6); a missing or empty list
            // falls back to Saturday and Sunday.
            var weekDays = _configuration.GetSection("DataBase:PeakWeekDays").Get<int[]>() ?? new[] { 6, 0 };
            if (weekDays.Length == 0)
            {
                weekDays = new[] { 6, 0 };
            }

            if (Array.IndexOf(weekDays, (int)now.DayOfWeek) < 0)
            {
                return false;
            }

            return now.Hour >= peakStart && now.Hour < peakEnd;
        }

        /// <summary>
        /// 是否应触发数据库超时熔断（开关开启且当前处于保护时段）
        /// </summary>
        private bool ShouldCircuitBreak()
        {
            if (!_circuitEnabled)
            {
                return false;
            }

            return IsPeakTime();
        }

        /// <summary>
        /// 规范化的熔断 Key（熔断路径 + 请求指纹），
        /// POST 请求对 body 做 MD5 指纹，以区分同一路由下不同参数的请求
        /// </summary>
        private static async Task<string> NormalizeCircuitKeyAsync(HttpContext httpContext)
        {
            var request = httpContext.Request;
            // Lower-cased so path case does not split the key; query keys and values keep their
            // case.
            var path = (request.Path.Value ?? string.Empty).ToLower();
            if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // An unseekable body cannot be rewound, so it is not read and the key is the path
                // alone.
                if (request.Body.CanSeek)
                {
                    // 小 body 则参与指纹（大 body 跳过，避免影响性能）
                    if ((request.ContentLength ?? request.Body.Length) <= MaxBodyMd5Bytes)
                    {
                        // When Content-Length is absent, the stream's own length is compared
                        // instead. The body is rewound before and after copying so the log and
                        // model binding read it from the start.
                        request.Body.Position = 0;
                        using var ms = new MemoryStream();
                        await request.Body.CopyToAsync(ms);
                        request.Body.Position = 0;
                        var bytes = ms.ToArray();
                        // 对 body 做 MD5 指纹
                        using var md5 = MD5.Create();
                        // Lower-case hex of the 16-byte hash, 32 characters. Example: POST
                        // /api/Order gives "circuit:/api/order:body=" followed by those
                        // characters.
                        var fp = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLower();
                        path = $"{path}:body={fp}";

                        // 缓存 body 文本，供后续请求日志复用，避免重复读取请求流
                        httpContext.Items[CircuitBodyItem] = Encoding.UTF8.GetString(bytes);
                    }
                }

                // POST keys never include the query string.
                return CircuitPrefix + path;
            }

            // 非 POST：忽略时间戳等易漂移参数，避免参数一漂移就绕开熔断
            var filtered = request.Query
                .Where(kv => kv.Key != "_" && kv.Key != "r" && !IsTimestampValue(kv.Value.ToString()))
                .Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value.ToString())}")
                .ToArray();
            // The query pairs kept here exclude "_", "r" and any timestamp-like value, each
            // escaped. Example: GET /list?_=1&id=5&t=1234567890 gives "circuit:/list?id=5".
            if (filtered.Length > 0)
            {
                path = $"{path}?{string.Join("&", filtered)}";
            }

            return CircuitPrefix + path;
        }

        /// <summary>
        /// Only values of exactly 10 or 13 characters, all digits, count; "12345" or "123456789a"
        /// do not. char.IsDigit also accepts non-ASCII decimal digits.
        /// </summary>
        private static bool IsTimestampValue(string value)
        {
            // 时间戳特征：纯数字且长度为 10（秒）或 13（毫秒）
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (value.Length != 10 && value.Length != 13)
            {
                return false;
            }

            for (var i = 0; i < value.Length; i++)
            {
                if (!char.IsDigit(value[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
