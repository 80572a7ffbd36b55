using System.ComponentModel;

namespace ELROLIN.Core.Domain
{
    /// <summary>
    /// 状态码；HTTP 状态码与网关返回的代码也按数值转换为此类型
    /// </summary>
    public enum EnumStateCode
    {
        /// <summary>
        /// 数据处理失败
        /// </summary>
        [Description("数据处理失败")]
        data_state_apply_error = 1001,

        /// <summary>
        /// 系统繁忙，未知异常的统一提示
        /// </summary>
        [Description("系统繁忙，请稍后重试")]
        着急请稍后重试 = 1002
    }
}
