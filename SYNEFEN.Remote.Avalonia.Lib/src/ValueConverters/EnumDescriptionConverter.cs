/*
 * Turns an enum value into the text of its DescriptionAttribute for display in bindings, falling
 * back to the value's own name. Converting back is not supported.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace SYNEFEN.Remote.Avalonia.Lib.ValueConverters;
public class EnumDescriptionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
        {
            return string.Empty;
        }

        Type type = value.GetType();
        // When no field has that name, for example a flags combination whose ToString is "A, B",
        // field is null and the name is returned.
        System.Reflection.FieldInfo field = type.GetField(value.ToString());
        DescriptionAttribute[] attributes = field?.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
        if ((attributes != null) && (attributes.Length > 0))
        {
            return attributes[0].Description;
        } else
        {
            return value.ToString() ?? string.Empty;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // DoNothing tells the binding to leave the source value unchanged.
        return
          BindingOperations.DoNothing;
    }
}
