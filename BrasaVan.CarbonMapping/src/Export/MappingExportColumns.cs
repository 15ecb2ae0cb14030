/*
 * Defines the layout of the Material Mapping sheet: each column's key, header, legend text, width,
 * band and format kind, plus a delegate that reads the cell from a MappingExportRow. For builds
 * the list in sheet order for one export model. The only per-model input is the currency symbol,
 * which goes into the cost header. Columns are appended band by band: the local band variable is
 * switched before each run, and Add stamps whatever band is current on every column it creates.
 */
using System;
using System.Collections.Generic;
using BrasaVan.CarbonMapping.ViewModels;

namespace BrasaVan.CarbonMapping.Export
{
    /// <summary>The band a column sits under on the Material Mapping sheet.</summary>
    public enum MappingColumnGroup
    {
        Mapping,
        Quantities,
        Carbon,
        Cost
    }

    /// <summary>How a column's values are formatted.</summary>
    public enum MappingColumnKind
    {
        Text,
        Status,
        Date,
        Integer,
        /// <summary>
        /// The kind chooses a number format, not a meaning. Density and carbon totals share CostKg,
        /// and the GWP parts and both match scores share Carbon.
        /// </summary>
        CostKg,
        Volume,
        Carbon,
        Cost,
        Percent
    }

    /// <summary>One column of the Material Mapping sheet and the Legend's column list.</summary>
    public sealed class MappingExportColumn
    {
        /// <summary>
        /// The writer looks columns up by this name, so keys must stay unique within the list.
        /// Every key in For is distinct.
        /// </summary>
        public string Key { get; set; }
        public string Header { get; set; }
        public string Description { get; set; }
        public double Width { get; set; }
        public MappingColumnGroup Group { get; set; }
        public MappingColumnKind Kind { get; set; }
        /// <summary>
        /// Returns the boxed cell value. For nullable row properties such as the GWP parts, the
        /// match scores or the share, it can return null.
        /// </summary>
        public Func<MappingExportRow, object> Value { get; set; }
    }

    /// <summary>
    /// The sheet's columns in order, each band's columns side by side. The writer finds columns
    /// by key, and the unit column follows the ECI column.
    /// </summary>
    public static class MappingExportColumns
    {
        /// <summary>
        /// The model may be null, since only CurrencySymbol is read through a null-conditional. A
        /// missing or empty symbol gives "€", and a symbol "kr" gives the header "Cost (kr/m³)".
        /// </summary>
        public static IReadOnlyList<MappingExportColumn> For(MappingExportModel model)
        {
            string currency = string.IsNullOrEmpty(model?.CurrencySymbol) ? "€" : model.CurrencySymbol;
            // Add captures this variable rather than its value. Every column gets the band in
            // force when it is added, so a new column must be added after the assignment of its
            // band.
            var g = MappingColumnGroup.Mapping;
            var columns = new List<MappingExportColumn>();
            void Add(string key, string header, string description, double width, MappingColumnKind kind, Func<MappingExportRow, object> value) =>
                columns.Add(new MappingExportColumn { Key = key, Header = header, Description = description, Width = width, Group = g, Kind = kind, Value = value });

            // Builds the description from the builder's status constants, so the legend names
            // exactly the four states the status cells can hold.
            Add("status", "Status", "The carbon step's state: " + MappingExportBuilder.StatusDatabase + ", " + MappingExportBuilder.StatusOverride + ", " + MappingExportBuilder.StatusEstimate + " or " + MappingExportBuilder.StatusNoMatch + ".", 16, MappingColumnKind.Status, r => r.StatusText);
            Add("family", "Family", "The Revit family.", 24, MappingColumnKind.Text, r => r.Family);
            Add("type", "Type", "The Revit type.", 24, MappingColumnKind.Text, r => r.TypeName);
            Add("level", "Level", "Type, Instance or Layer row.", 9, MappingColumnKind.Text, r => r.Level);
            Add("layer", "Layer", "Which layer of the type, and its thickness.", 18, MappingColumnKind.Text, r => r.LayerLabel);
            Add("material", "Material", "The carbon record's name, else the Revit material.", 32, MappingColumnKind.Text, r => r.Material);
            Add("instanceMaterial", "Instance material", "The material an instance row carries.", 20, MappingColumnKind.Text, r => r.InstanceMaterial);
            Add("revitMaterial", "Revit material", "The material as authored in the model.", 20, MappingColumnKind.Text, r => r.RevitMaterial);
            Add("materialClass", "Material class", "The structural class the scan gave the material.", 14, MappingColumnKind.Text, r => r.MaterialClass);
            Add("category", "Category", "The Revit category, for filtering.", 14, MappingColumnKind.Text, r => r.Category);
            Add("estimate", "Estimate", "Which values rest on a class estimate.", 14, MappingColumnKind.Text, r => r.EstimateText);
            Add("needsReview", "Needs review", "Why the match should be checked.", 24, MappingColumnKind.Text, r => r.NeedsReview);
            // Only stale rows print the outdated tag; every other row gets an empty string, not
            // null.
            Add("outdated", "Outdated", MappingLabels.OutdatedLegend, 12, MappingColumnKind.Text, r => r.IsStale ? MappingLabels.OutdatedTag : string.Empty);
            Add("notes", "Notes", "How the row is counted, and anything to check.", 40, MappingColumnKind.Text, r => r.Notes);
            Add("mappedOn", "Mapped on", "The day the value was taken.", 12, MappingColumnKind.Date, r => r.MappedOn);

            g = MappingColumnGroup.Quantities;
            Add("elements", "Elements", "Elements counted on this row.", 10, MappingColumnKind.Integer, r => r.Elements);
            Add("volume", "Volume (m³)", "Volume counted on this row.", 12, MappingColumnKind.Volume, r => r.VolumeM3);
            Add("density", "Density (kg/m³)", "The density carbon per kg is counted with.", 12, MappingColumnKind.CostKg, r => r.Density);

            g = MappingColumnGroup.Carbon;
            Add("source", "Source", "Where the row's carbon comes from.", 24, MappingColumnKind.Text, r => r.Source);
            Add("eci", "ECI", "The embodied carbon factor, in the unit beside it.", 10, MappingColumnKind.Carbon, r => r.Eci);
            Add("unit", "Unit", "The unit of the ECI.", 12, MappingColumnKind.Text, r => r.Unit);
            Add("quantityBasis", "Quantity basis", "The quantity the ECI is multiplied by.", 12, MappingColumnKind.Text, r => r.QuantityBasis);
            Add("carbon", "Carbon (kgCO₂e)", "The carbon this row adds.", 14, MappingColumnKind.CostKg, r => r.CarbonKgCo2e);
            // Row percentages are stored on a 0–100 scale and turned into fractions for the
            // Percent format; 12.5 becomes 0.125. A null percent stays null through the lifted
            // division.
            Add("share", "Share of carbon", "This row's share of the total carbon.", 10, MappingColumnKind.Percent, r => r.CarbonPercent / 100d);
            Add("epdStage", "EPD stage", "The life-cycle stages the record declares.", 10, MappingColumnKind.Text, r => r.EpdStage);
            Add("gwpFossil", "GWP fossil", "The record's fossil share.", 10, MappingColumnKind.Carbon, r => r.GwpFossil);
            Add("gwpBiogenic", "GWP biogenic", "The record's biogenic share.", 10, MappingColumnKind.Carbon, r => r.GwpBiogenic);
            Add("gwpLuluc", "GWP luluc", "The record's land-use share.", 10, MappingColumnKind.Carbon, r => r.GwpLuluc);
            Add("carbonSource", "Carbon source", "The database the record comes from.", 22, MappingColumnKind.Text, r => r.CarbonSource);
            Add("recordId", "Record id", "The matched record's id.", 16, MappingColumnKind.Text, r => r.RecordId);
            // Match scores use the Carbon kind rather than Percent, so they print as plain numbers
            // from 0 to 1.
            Add("carbonConfidence", "Carbon match score", "The score of the carbon match, 0 to 1.", 10, MappingColumnKind.Carbon, r => r.CarbonConfidence);
            Add("carbonReference", "Carbon reference", "The reference a class estimate is taken from.", 30, MappingColumnKind.Text, r => r.CarbonReference);

            g = MappingColumnGroup.Cost;
            // Only the header text depends on the currency. The key stays "cost", so lookups by
            // key do not change with the currency.
            Add("cost", "Cost (" + currency + "/m³)", "The price per m³, in the currency selected in the app.", 12, MappingColumnKind.Cost, r => r.Cost);
            Add("costProduct", "Cost product", "The priced product.", 24, MappingColumnKind.Text, r => r.CostProduct);
            Add("costSource", "Cost source", "The vendor or list the price comes from.", 20, MappingColumnKind.Text, r => r.CostSource);
            Add("costSku", "SKU", "The product's id at its source.", 14, MappingColumnKind.Text, r => r.CostSku);
            Add("costConfidence", "Cost match score", "The score of the price match, 0 to 1.", 10, MappingColumnKind.Carbon, r => r.CostConfidence);
            Add("costReference", "Cost reference", "The reference a class price is taken from.", 30, MappingColumnKind.Text, r => r.CostReference);
            // Each call returns a fresh list, exposed as read-only to callers.
            return columns;
        }
    }
}
