using System;

namespace SYNEFEN.Remote.MSRA.Helpers;

/// <summary>
/// The MSRA screens' name for Lib's description lookup, which 005's EnumDescriptionConverter
/// uses too.
/// </summary>
public static class EnumHelpers
{
    public static string GetEnumDescription(Enum value) => Lib.Ui.EnumHelpers.GetEnumDescription(value);
}
