using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Pricing
{
    /// <summary>
    /// A yearly construction cost index (2021 = 100) holding stand-in values written for this build.
    /// Brings a price quoted in one year's terms to the latest year's.
    /// </summary>
    public static class EurostatConstructionPriceIndex
    {
        /// <summary>The latest year the index holds.</summary>
        public const int PriceBasisLatest = 2024;

        private static readonly Dictionary<int, double> Index = new Dictionary<int, double>
        {
            { 2020, 96.0 }, { 2021, 100.0 }, { 2022, 112.5 }, { 2023, 117.4 }, { 2024, 119.6 },
        };

        /// <summary>
        /// A book value (an element outside the reported scope, or one that already exists) is
        /// kept as recorded. Any other price is scaled by the index from its year to the latest;
        /// a year the index does not hold leaves the price unchanged.
        /// </summary>
        public static double ConvertPrice(double value, int valueYear, bool book, int latest)
        {
            if (book || valueYear == latest) return value;
            return Index.TryGetValue(valueYear, out var from) && Index.TryGetValue(latest, out var to)
                ? value * to / from
                : value;
        }
    }

    /// <summary>A material class's line in the per-class cost table.</summary>
    public sealed class ClassCostItem
    {
        public string MaterialClass { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>The cost-table line a family's material class resolves to.</summary>
    public sealed class ClassCostAssignment
    {
        public ClassCostItem Item { get; set; }
    }

    /// <summary>Finds the line of the per-class cost table (the Library tab) a family is priced by.</summary>
    public static class ClassCostMatcher
    {
        /// <summary>
        /// The family's material class, as its mapping row carries it, resolves to its line;
        /// null when it names none or the table has no line for it.
        /// </summary>
        public static ClassCostAssignment FindAssignment(string familyClass)
        {
            string materialClass = MaterialClassLocalizer.Normalize(familyClass);
            if (string.IsNullOrWhiteSpace(materialClass)) return null;
            var entry = TypeCostPricer.Library.GetAllCosts()
                .FirstOrDefault(c => string.Equals(c.MaterialClass, materialClass, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : new ClassCostAssignment
            {
                Item = new ClassCostItem { MaterialClass = entry.MaterialClass, Name = entry.Description ?? entry.MaterialClass, Unit = "m3" }
            };
        }
    }
}

namespace BrasaVan.Sustainability.Services
{
    /// <summary>Stamps a type's class price in the per-class cost table, as a Library-tab edit does.</summary>
    public static class TypeCostPricer
    {
        private static CostDataService _library;
        private static bool _handedIn;

        /// <summary>
        /// The user's cost table: the one the dashboard hands in (its Library tab and analyses read
        /// it), else one read from the saved cost settings on first use.
        /// </summary>
        public static CostDataService Library
        {
            get => _library ?? (_library = new CostDataService());
            set { _library = value; _handedIn = value != null; }
        }

        /// <summary>
        /// Writes the price, in EUR per m³, on the family's material class (as its mapping row
        /// carries it). With refreshLibrary a table of its own is read again first, so edits saved
        /// elsewhere are kept; a handed-in table already holds them and is kept.
        /// </summary>
        public static void SetTypeCostFromEur(string familyClass, double priceEur, string unit, string name,
            string source = null, bool refreshLibrary = false)
        {
            if (refreshLibrary && !_handedIn) _library = null;
            var hit = Pricing.ClassCostMatcher.FindAssignment(familyClass);
            string materialClass = hit?.Item.MaterialClass ?? MaterialClassLocalizer.Normalize(familyClass);
            if (string.IsNullOrWhiteSpace(materialClass) || priceEur <= 0) return;
            Library.SetCost(materialClass, priceEur);
            DalmeZa.DortaRex.Instance.Info($"[Pricing] {materialClass}: {priceEur:F0} EUR/{unit} from '{name}' ({source})");
        }
    }
}
