using System;

namespace ELROLIN.AspNetCore.Mvc.Attrs
{
    /// <summary>
    /// 标记的接口不做防抖动检查
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class NoAntiShakeAttribute : Attribute
    {
    }
}
