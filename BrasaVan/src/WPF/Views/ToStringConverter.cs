using System;
using System.Globalization;
using System.Windows.Data;

namespace BrasaVan.WPF.Views
{
    /// <summary>Passes a bound value on as its invariant text (an element id as the string a command takes).</summary>
    public sealed class ToStringConverter : IValueConverter
    {
        public static readonly ToStringConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Convert.ToString(value, CultureInfo.InvariantCulture);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
