extern alias AvaloniaLib;
using System;
using System.Globalization;
using AvaloniaLib::SYNEFEN.Remote.Avalonia.Lib.ValueConverters;

namespace SYNEFEN.Remote.MSRA.Helpers;

/// <summary>
/// The MSRA screens' description lookup: it answers through SYNEFEN.Remote.Avalonia.Lib's EnumDescriptionConverter.
/// </summary>
public static class EnumHelpers
{
    private static readonly EnumDescriptionConverter converter = new();

    public static string GetEnumDescription(Enum value) => (string)converter.Convert(value, typeof(string), null, CultureInfo.InvariantCulture);
}
