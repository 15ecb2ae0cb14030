/*
 * A Freezable that holds one Data value, so bindings outside the visual tree can reach it through
 * a resource instance.
 */
using System.Windows;

namespace BrasaVan.CarbonMapping.Views
{
    public sealed class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new PropertyMetadata(null));

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// Freezable requires this override, and returning a BindingProxy means its clones stay the
        /// same type.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new BindingProxy();
    }
}
