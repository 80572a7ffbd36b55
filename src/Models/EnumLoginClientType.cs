namespace ELROLIN.AspNetCore.Mvc.Models
{
    /// <summary>
    /// 登录客户端类型
    /// </summary>
    public enum EnumLoginClientType
    {
        /// <summary>
        /// Web
        /// </summary>
        Web,

        /// <summary>
        /// 运维
        /// </summary>
        Operation
    }
}
