using System;

namespace ELROLIN.AspNetCore.Mvc.Example.Models
{
    /// <summary>
    /// 登录参数
    /// </summary>
    public class LoginModel
    {
        public Guid OrgId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int? StoreId { get; set; }
    }
}
