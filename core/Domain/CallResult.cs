namespace ELROLIN.Core.Domain
{
    /// <summary>
    /// 调用结果基类，只判断是否成功
    /// </summary>
    public class CallResultBase
    {
        public bool Success { get; set; }
    }

    /// <summary>
    /// 带数据的调用结果
    /// </summary>
    public class CallResult<T> : CallResultBase
    {
        public EnumStateCode Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// 调用结果
    /// </summary>
    public class CallResult : CallResult<object>
    {
        /// <summary>
        /// 成功结果
        /// </summary>
        public static CallResult Ok(object data, string message)
        {
            return new CallResult { Success = true, Data = data, Message = message };
        }
    }
}
