/*
 * Generic WPF value converter that maps a bool to one of two configured values and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace ModbusTool.ViewModels
{
    public class BooleanConverter<T> : IValueConverter
    {
        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }
        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-bool value maps to False.
            return value is bool boolValue && boolValue ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Gives true only for a T equal to True; anything else, including a value of another
            // type, gives false.
            return value is T typedValue && EqualityComparer<T>.Default.Equals(typedValue, True);
        }
    }
}
