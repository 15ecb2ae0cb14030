using System.Windows;
using System.Windows.Controls;
using BrasaVan.CarbonMapping.ViewModels;

namespace BrasaVan.CarbonMapping.Views
{
    // The values filter for a column; drop this one element into the column's header template.
    public partial class ColumnFilterButton : UserControl
    {
        /// <summary>
        /// The filter goes to Host's DataContext, not this control's, so bindings on this element,
        /// such as Filter itself, still resolve against the header's inherited context.
        /// </summary>
        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register(nameof(Filter), typeof(ColumnFilter), typeof(ColumnFilterButton),
                new PropertyMetadata(null, (d, e) =>
                {
                    // The inner Host grid carries the filter as its DataContext.
                    ((ColumnFilterButton)d).Host.DataContext = e.NewValue;
                }));

        public ColumnFilter Filter
        {
            get => (ColumnFilter)GetValue(FilterProperty);
            set => SetValue(FilterProperty, value);
        }

        public ColumnFilterButton() => InitializeComponent();
    }
}
