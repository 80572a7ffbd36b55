/*
 * Carries one request's log data, filled by GlobalExceptionFilter before the action and completed
 * when an exception is handled, and renders it as multi-line text. ToString writes the exception
 * messages first, then the response and request details with the elapsed milliseconds. After those
 * come the stack traces, the request body and every header, with Authorization, Cookie and the
 * auth-code header shown as "***".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELROLIN.AspNetCore.Mvc.Models
{
    public class RequestResponseLog
    {
        /// <summary>
        /// Compared without regard to case, so "cookie" is masked as well as "Cookie".
        /// </summary>
        private static readonly string[] SensitiveHeaders =
            { "Authorization", "Cookie", RequestHeaderDefines.AUTH_CODE_HEADER };

        public string Url { get; set; }
        public string ClientIP { get; set; }
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public string Method { get; set; }
        public string RequestBody { get; set; }
        public string ResponseBody { get; set; }
        public DateTime ExcuteStartTime { get; set; }
        public DateTime ExcuteEndTime { get; set; }
        public Exception Exception { get; set; }

        public override string ToString()
        {
            var sbText = new StringBuilder();
            if (Exception != null)
            {
                sbText.AppendLine("异常消息：" + Exception.Message);
                var e = Exception.InnerException;
                while (e != null)
                {
                    sbText.AppendLine("内部异常消息：" + e.Message);
                    e = e.InnerException;
                }
            }

            sbText.AppendLine("响应内容: " + ResponseBody);
            // Elapsed time is end minus start; if ExcuteEndTime was never set it is
            // DateTime.MinValue and the figure comes out negative.
            sbText.AppendLine(
                $"请求地址: {Url}\r\n客户端IP: {ClientIP}\r\n开始时间: {ExcuteStartTime:yyyy-MM-dd HH:mm:ss.fff}\r\n结束时间: {ExcuteEndTime:yyyy-MM-dd HH:mm:ss.fff}\r\n" +
                $"耗时: {(ExcuteEndTime - ExcuteStartTime).TotalMilliseconds}毫秒\r\n请求类型: {Method}");
            if (Exception != null)
            {
                sbText.AppendLine("异常堆栈：" + Exception.StackTrace);
                var e = Exception.InnerException;
                while (e != null)
                {
                    sbText.AppendLine("内部异常堆栈：" + e.StackTrace);
                    e = e.InnerException;
                }
            }

            sbText.AppendLine("请求内容: " + RequestBody);
            sbText.AppendLine("请求头:");
            // Only the value is masked; the header name is still written.
            Headers.ToList().ForEach(header =>
            {
                var value = SensitiveHeaders.Any(h => string.Equals(h, header.Key, StringComparison.OrdinalIgnoreCase))
                    ? "***"
                    : header.Value;
                sbText.AppendLine(header.Key + ":" + value);
            });

            return sbText.ToString();
        }
    }
}
