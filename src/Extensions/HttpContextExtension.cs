using Microsoft.AspNetCore.Http;

namespace ELROLIN.AspNetCore.Mvc.Extensions
{
    public static class HttpContextExtension
    {
        /// <summary>
        /// 客户端IP
        /// </summary>
        public static string GetClientIp(this HttpContext context)
        {
            return context.Connection.RemoteIpAddress?.ToString();
        }

        /// <summary>
        /// 请求路径（含查询字符串）
        /// </summary>
        public static string GetUrlPath(this HttpRequest request)
        {
            return request.PathBase.Add(request.Path).Value + request.QueryString.Value;
        }
    }
}
