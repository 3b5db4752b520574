using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace RenbeRel.EnumHelpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// The EnumMember value of an enum member, else its name.
        /// </summary>
        public static string ToEnumString<T>(T value) where T : Enum
        {
            string name = value.ToString();
            return typeof(T).GetField(name)?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? name;
        }
    }
}
