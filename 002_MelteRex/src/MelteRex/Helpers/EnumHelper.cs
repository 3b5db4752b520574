using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace MelteRex.Helpers;

public static class EnumHelper
{
    /// <summary>
    /// The attribute of the given type on an enum member, such as its EnumMember value; null when
    /// the member has none.
    /// </summary>
    public static TAttr GetAttributeOfType<TAttr>(Enum enumValue) where TAttr : Attribute
    {
        return enumValue.GetType().GetField(enumValue.ToString())?.GetCustomAttribute<TAttr>(false);
    }

    /// <summary>
    /// The member whose EnumMember value equals the text, such as "Resolving DNS"; null when no
    /// member matches.
    /// </summary>
    public static T? ParseEnumWithEnumMemberValue<T>(string value) where T : struct, Enum
    {
        return Enum.GetValues<T>().Cast<T?>()
            .FirstOrDefault(x => GetAttributeOfType<EnumMemberAttribute>(x.Value)?.Value == value);
    }
}
