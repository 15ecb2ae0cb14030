/*
 * Status icon that shows one of four glyphs chosen by its Kind string and uses SourceText as its
 * tooltip. Construction and any change to either dependency property call Refresh, which works out
 * the visibility of every glyph again.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrasaVan.CarbonMapping.Views
{
    public partial class MappingStatusGlyph : UserControl
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(string), typeof(MappingStatusGlyph),
                new PropertyMetadata("none", (d, _) => ((MappingStatusGlyph)d).Refresh()));

        public static readonly DependencyProperty SourceTextProperty =
            DependencyProperty.Register(nameof(SourceText), typeof(string), typeof(MappingStatusGlyph),
                new PropertyMetadata(null, (d, _) => ((MappingStatusGlyph)d).Refresh()));

        public string Kind
        {
            get => (string)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>Text shown as this glyph's tooltip.</summary>
        public string SourceText
        {
            get => (string)GetValue(SourceTextProperty);
            set => SetValue(SourceTextProperty, value);
        }

        public MappingStatusGlyph()
        {
            InitializeComponent();
            // Refresh is called once here because WPF does not run property-changed callbacks for
            // default values, so the defaults would otherwise never be applied.
            Refresh();
        }

        // Show only the glyph that matches Kind; the source text becomes the tooltip.
        private void Refresh()
        {
            // Guards against calls made before the named glyph elements exist.
            if (MatchGlyph == null) return;
            // The comparisons are exact and case-sensitive, so any other Kind, null included,
            // leaves all four glyphs collapsed.
            MatchGlyph.Visibility = Kind == "match" ? Visibility.Visible : Visibility.Collapsed;
            OverrideGlyph.Visibility = Kind == "override" ? Visibility.Visible : Visibility.Collapsed;
            EstimateGlyph.Visibility = Kind == "estimate" ? Visibility.Visible : Visibility.Collapsed;
            NoneGlyph.Visibility = Kind == "none" ? Visibility.Visible : Visibility.Collapsed;
            ToolTip = SourceText;
        }
    }
}
