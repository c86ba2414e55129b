/*
 * Turns a binding value into a boolean, either by whether its string form is non-empty or through
 * System.Convert, optionally inverts it, and returns Visibility when the target expects one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SnapSwitch
{
    public class VisibilityConverter : IValueConverter
    {
        public bool Inverse { get; set; }

        public bool NonemptyString { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool result;
            if (NonemptyString)
            {
                result = value != null && value.ToString().Length > 0;
            }
            else
            {
                result = System.Convert.ToBoolean(value);
            }

            // XOR flips the result only when Inverse is true: true becomes false and false becomes
            // true.
            result ^= Inverse;

            if (targetType == typeof(Visibility))
            {
                return result ? Visibility.Visible : Visibility.Collapsed;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
