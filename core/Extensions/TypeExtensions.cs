using System;
using System.Reflection;

namespace ELROLIN.Core.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// 只查找类型自身声明的属性（不含继承的）
        /// </summary>
        public static PropertyInfo GetDeclaredProperty(this Type type, string name)
        {
            return type.GetProperty(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.DeclaredOnly);
        }
    }
}
