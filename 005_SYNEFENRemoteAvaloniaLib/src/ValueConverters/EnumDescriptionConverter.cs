using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using SYNEFEN.Remote.Lib.Ui;

namespace SYNEFEN.Remote.Avalonia.Lib.ValueConverters;
public class EnumDescriptionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // The description lookup is Lib's, shared with the MSRA view model.
        return value is Enum e ? EnumHelpers.GetEnumDescription(e) : value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// One-way converter; DoNothing leaves the source value unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return
          BindingOperations.DoNothing;
    }
}
