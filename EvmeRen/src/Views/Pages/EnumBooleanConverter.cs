using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// Binds a RadioButton to one enum value: ConverterParameter is the value's name.
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == parameter as string;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }
}
