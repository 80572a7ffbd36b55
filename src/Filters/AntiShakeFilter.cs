/*
 * Stops repeated JSON POST requests to configured paths: the first request with a given key runs
 * the action, and identical ones within LimitTime seconds get a cached placeholder response
 * instead. OnActionExecutionAsync builds a RequestData from the URL (minus ignored query
 * parameters), the body and the client-id header. It stores that RequestData in HttpContext.Items
 * under "request-data-item" and sets two memory-cache entries, "request:"+ToMd5() and "running:"
 * plus that key. OnResultExecutionAsync reads the same item and deletes both entries when the
 * action returned a failed result, so a retry can run at once. Both lists come from JSON files,
 * loaded lazily into static fields that all instances share under _lockObj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELROLIN.AspNetCore.Mvc.Attrs;
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Core;
using ELROLIN.Core.Data;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;

namespace ELROLIN.AspNetCore.Mvc.Filters
{
    /// <summary>
    /// 防抖动
    /// </summary>
    public class AntiShakeFilter : ActionFilterAttribute
    {
        /// <summary>
        /// Holds the per-request keys; GlobalExceptionFilter removes the same keys on exceptions,
        /// so the key format must stay in step with it.
        /// </summary>
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// One lock for all instances, guarding the lazy loading of both lists and the
        /// check-and-set of the running key.
        /// </summary>
        private static object _lockObj = new object();
        /// <summary>
        /// Path regex patterns from antishake_check.json; stays null while the file is missing or
        /// unreadable, so loading is tried again on later requests.
        /// </summary>
        private static List<string> _checkList = null;
        /// <summary>
        /// Query parameter names from antishake_queryparam_ignore.json; it is set to an empty list
        /// before reading, so a missing or bad file leaves it empty and is not read again.
        /// </summary>
        private static List<string> _ignoreQueryParamList = null;
        /// <summary>
        /// 限流时长(数据结果缓存时间)，单位：秒,默认30秒
        /// </summary>
        public int LimitTime { get; set; } = 30;

        /// <summary>
        /// There is no parameterless constructor, so the filter has to be built by the DI container
        /// rather than applied as a bare attribute.
        /// </summary>
        public AntiShakeFilter(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// Only POST requests with a JSON content type and a positive Content-Length are checked;
        /// anything else, including a body of unknown length, goes straight to the action at the
        /// end.
        /// </summary>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var httpContext = context.HttpContext;
            var request = httpContext.Request;
            if (request.Method.ToLower() == "post" && request.ContentType != null &&
                request.ContentType.ToLower().Contains("application/json") && request.ContentLength > 0)
            {
                // Double-checked loading: the outer test skips the lock once the list exists, and
                // the inner test stops a thread that waited on the lock from loading it a second
                // time.
                if (_checkList == null)
                {
                    lock (_lockObj)
                    {
                        if (_checkList == null)
                        {
                            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                "Content", "json", "antishake_check.json");
                            if (File.Exists(file))
                            {
                                try
                                {
                                    _checkList =
                                        JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(file,
                                            System.Text.Encoding.UTF8));
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("读取防抖动验证请求参数出错：" + e.Message);
                                }
                            }
                        }
                    }
                }

                // The request passes unchecked when no list is loaded, when no pattern matches the
                // path (case-insensitive, anywhere in it unless the pattern is anchored), or when
                // the endpoint carries NoAntiShakeAttribute.
                if (_checkList == null || !_checkList.Exists(paramName =>
                        System.Text.RegularExpressions.Regex.Match(
                            request.Path.Value,
                            paramName, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success) ||
                    _checkList.Count == 0 ||
                    context.ActionDescriptor.EndpointMetadata.Any(t => t is Attrs.NoAntiShakeAttribute))
                {
                    await base.OnActionExecutionAsync(context, next);
                    return;
                }

                var isNextStep = false;
                try
                {
                    // Setting Position needs a seekable (buffered) body stream; the finally block
                    // rewinds again so the action's model binding reads the body from the start.
                    request.Body.Position = 0;
                    var body = new StreamReader(request.Body);

                    var requestData = new RequestData()
                    {
                        Url = request.GetUrlPath(),
                        Body = await body.ReadToEndAsync(),
                        ClientId = httpContext.Request.Headers
                            .FirstOrDefault(t => t.Key.ToLower() == "anti-shake-client-id").Value
                    };

                    #region 移除部分参数，然后再计算防抖动(如时间戳参数)

                    if (_ignoreQueryParamList == null)
                    {
                        lock (_lockObj)
                        {
                            if (_ignoreQueryParamList == null)
                            {
                                _ignoreQueryParamList = new List<string>();
                                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "Content", "json", "antishake_queryparam_ignore.json");
                                if (File.Exists(file))
                                {
                                    try
                                    {
                                        _ignoreQueryParamList =
                                            JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(file,
                                                System.Text.Encoding.UTF8));
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine("读取防抖动忽略请求参数出错：" + e.Message);
                                    }
                                }
                            }
                        }
                    }

                    // Removes volatile query parameters such as timestamps so resends of the same
                    // request hash to the same key. Example: with "t" ignored, "/a?t=1&x=2"
                    // becomes "/a?&x=2".
                    _ignoreQueryParamList.ForEach(paramName =>
                    {
                        // The pattern needs a non-empty value, so a bare "t=" stays in the URL;
                        // only the first match per name is found, but Replace removes every
                        // identical copy of that text.
                        var m =
                            System.Text.RegularExpressions.Regex.Match(requestData.Url, @$"[\?\&]+{paramName}=[^&]+");
                        if (m.Success)
                        {
                            // A leading "?" is kept in the URL; a leading "&" is cut out with the
                            // "name=value" part.
                            var replaceValue = m.Value.TrimStart('?');
                            requestData.Url = requestData.Url.Replace(replaceValue, "");
                        }
                    });

                    #endregion

                    //保存请求数据
                    var key = "request:" + requestData.ToMd5();
                    // Stored before the cache check so that OnResultExecutionAsync and
                    // GlobalExceptionFilter.OnExceptionAsync can rebuild the same key.
                    context.HttpContext.Items["request-data-item"] = requestData;
                    // A hit means an identical request arrived within LimitTime seconds;
                    // callResult then holds the placeholder stored by that first request and
                    // becomes the response.
                    if (!_memoryCache.TryGetValue(key, out CallResult callResult))
                    {
                        //随机延迟一定时长(0~100)，尽可能再减少防抖动失效风险
                        var milliseconds = new Random((int) DateTime.Now.Ticks).Next(0, 100);
                        if (milliseconds > 0)
                        {
                            System.Threading.Thread.Sleep(milliseconds);
                        }

                        callResult = CallResult.Ok(null, "请求正在处理，请稍后重试");
                        // Duplicates receive this placeholder, not the action's real result; it
                        // expires after LimitTime seconds, as does the running key.
                        _memoryCache.Set(key, callResult, TimeSpan.FromSeconds(LimitTime));

                        //标识该请求正在处理中
                        var runningKey = "running:" + key;
                        // Two identical requests can both miss the cache above; only the one that
                        // creates the running key under the lock goes on. Example: A and B arrive
                        // together, both sleep, A takes the lock first and sets the running key,
                        // and B then finds it and is answered with its own placeholder.
                        lock (_lockObj)
                        {
                            if (!_memoryCache.TryGetValue(runningKey, out _))
                            {
                                _memoryCache.Set(runningKey, new object(), TimeSpan.FromSeconds(LimitTime));
                                isNextStep = true;
                            }
                        }
                    }

                    if (!isNextStep)
                    {
                        context.Result = new JsonResult(callResult);
                    }
                }
                finally
                {
                    request.Body.Position = 0;
                }

                if (isNextStep)
                {
                    await base.OnActionExecutionAsync(context, next);
                }
                else
                {
                    // With context.Result set and next not called, the action is skipped and the
                    // placeholder JSON is sent.
                    return;
                }
            }

            await base.OnActionExecutionAsync(context, next);
        }

        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            var requestData = (context.HttpContext.Items.ContainsKey("request-data-item")
                ? context.HttpContext.Items["request-data-item"]
                : null) as RequestData;

            if (requestData != null)
            {
                // A missing StatusCode counts as 200; the value is serialized and read back as
                // CallResultBase only to get Success. Entries for non-200 results stay until they
                // expire.
                if (context.Result is JsonResult jsonResult && (jsonResult.StatusCode ?? 200) == 200)
                {
                    //判断响应结果是否成功
                    var result = JsonConvert
                        .DeserializeObject<CallResultBase>(JsonConvert.SerializeObject(jsonResult.Value));
                    // Only a failed result frees the key for an immediate retry; after a
                    // successful one, repeats stay blocked until LimitTime runs out.
                    if (result != null && !result.Success)
                    {
                        //移除缓存
                        var key = "request:" + requestData.ToMd5();
                        _memoryCache.Remove(key);
                        //移除请求状态
                        var runningKey = "running:" + key;
                        _memoryCache.Remove(runningKey);
                    }
                }
                else if (context.Result is ContentResult contentResult && !string.IsNullOrEmpty(contentResult.Content) &&
                         (contentResult.StatusCode ?? 200) == 200)
                {
                    //判断响应结果是否成功
                    CallResultBase result = null;
                    // Content that is not JSON is not a failure result and is left as it is.
                    try
                    {
                        result = JsonConvert.DeserializeObject<CallResultBase>(contentResult.Content);
                    }
                    catch (JsonException)
                    {
                    }
                    if (result != null && !result.Success)
                    {
                        //移除缓存
                        var key = "request:" + requestData.ToMd5();
                        _memoryCache.Remove(key);
                        //移除请求状态
                        var runningKey = "running:" + key;
                        _memoryCache.Remove(runningKey);
                    }
                }
            }

            await base.OnResultExecutionAsync(context, next);
        }
    }
}
