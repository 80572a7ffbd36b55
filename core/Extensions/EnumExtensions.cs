using System;
using System.ComponentModel;
using System.Reflection;

namespace ELROLIN.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// 枚举数值
        /// </summary>
        public static int ToInt(this Enum value)
        {
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// 枚举的 Description，没有时为其名称
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
