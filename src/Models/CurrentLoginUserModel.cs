using System;

namespace ELROLIN.AspNetCore.Mvc.Models
{
    /// <summary>
    /// 当前登录用户信息
    /// </summary>
    public class CurrentLoginUserModel
    {
        /// <summary>
        /// sid
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        /// 登录客户端类型
        /// </summary>
        public EnumLoginClientType ClientType { get; set; }
        /// <summary>
        /// 用户
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// UserName and LoginAccount are separate fields; nothing here ties one to the other.
        /// </summary>
        public string UserName { get; set; }
        public string LoginAccount { get; set; }
        /// <summary>
        /// 门店
        /// </summary>
        public long? StoreId { get; set; }
        /// <summary>
        /// PosNo is independent of StoreId and may be set while StoreId is null.
        /// </summary>
        public string PosNo { get; set; }
        /// <summary>
        /// 组织架构ID
        /// </summary>
        public Guid OrgId { get; set; }

        #region 淘汰

        /// <summary>
        /// 请先改用Sid
        /// </summary>
        [Obsolete("请先改用Sid")]
        public string Token { get; set; }
        /// <summary>
        /// 请先改用Sid
        /// </summary>
        [Obsolete("请先改用Sid")]
        public int LimitUseQty { get; set; }

        #endregion
    }
}
