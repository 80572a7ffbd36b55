using System;
using ELROLIN.Core.Domain;

namespace ELROLIN.Core.Exceptions
{
    /// <summary>
    /// 业务异常：携带状态码及响应的 HTTP 状态码
    /// </summary>
    public class ELROLINException : Exception
    {
        public EnumStateCode Code { get; }
        public int HttpStatusCode { get; }

        public ELROLINException(string message, EnumStateCode code, int httpStatusCode = 200) : base(message)
        {
            Code = code;
            HttpStatusCode = httpStatusCode;
        }
    }
}
