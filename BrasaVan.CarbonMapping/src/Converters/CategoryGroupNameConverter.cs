using System;
using System.Globalization;
using System.Windows.Data;
using BrasaVan.CarbonMapping.ViewModels;

namespace BrasaVan.CarbonMapping.Converters
{
    /// <summary>
    /// Groups the mapping grid by the same category name the totals use, so a row and its
    /// category's totals share one group.
    /// </summary>
    public sealed class CategoryGroupNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            MappingCategoryTotals.CategoryName(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
