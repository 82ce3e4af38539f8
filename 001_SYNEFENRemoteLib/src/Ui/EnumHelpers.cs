using System.ComponentModel;

namespace SYNEFEN.Remote.Lib.Ui;

/// <summary>
/// The one lookup of an enum value's [Description] text, for view models and converters alike.
/// </summary>
public static class EnumHelpers
{
    /// <summary>The [Description] text, else the value's name (or number, when it names none).</summary>
    public static string GetEnumDescription(Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        // GetField returns null when the value is not a named member, such as a combined flags
        // value or an undefined number.
        return field?.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] { Length: > 0 } attributes
            ? attributes[0].Description
            : value.ToString();
    }
}
