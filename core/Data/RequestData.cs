using System;
using System.Security.Cryptography;
using System.Text;

namespace ELROLIN.Core.Data
{
    /// <summary>
    /// 请求数据，其 MD5 为防抖动的缓存键
    /// </summary>
    public class RequestData
    {
        public string Url { get; set; }
        public string Body { get; set; }
        public string ClientId { get; set; }

        /// <summary>
        /// 地址、内容与客户端标识的 MD5（小写十六进制）
        /// </summary>
        public string ToMd5()
        {
            var bytes = Encoding.UTF8.GetBytes($"{Url}\n{Body}\n{ClientId}");
            return Convert.ToHexString(MD5.HashData(bytes)).ToLower();
        }
    }
}
