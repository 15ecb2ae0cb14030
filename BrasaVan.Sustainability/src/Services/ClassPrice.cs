using System;
using System.Globalization;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>One price converted to euros a cubic metre.
    ///
    /// <para>
    /// A figure that could not be carried into that unit is refused rather than guessed: Ok is
    /// false and Missing names what was absent.
    /// </para>
    /// </summary>
    public readonly struct ClassPriceConversion
    {
        public bool Ok { get; }
        public double EurM3 { get; }
        public string Missing { get; }

        private ClassPriceConversion(bool ok, double eurM3, string missing)
        {
            Ok = ok;
            EurM3 = eurM3;
            Missing = missing;
        }

        public static ClassPriceConversion Of(double eurM3) => new ClassPriceConversion(true, eurM3, null);

        /// <summary>
        /// EurM3 is 0 on a refusal. A default instance is also not Ok, with Missing null.
        /// </summary>
        public static ClassPriceConversion Lacks(string what) => new ClassPriceConversion(false, 0, what);
    }

    /// <summary>Arithmetic for matching class prices to mapped materials: one unit into another.
    ///
    /// <para>
    /// Input: a price, the unit it is quoted in, and the measurements needed to carry it into
    /// euros a cubic metre - a density, or a volume and an area. A price carries no
    /// jurisdiction, so nothing here chooses one.
    /// </para>
    /// </summary>
    public static class ClassPrice
    {
        /// <summary>The on-screen name of the unit a price is quoted in.</summary>
        public static string UnitText(ClassPriceUnit unit)
        {
            switch (unit)
            {
                case ClassPriceUnit.PerKilogram: return "per kg";
                case ClassPriceUnit.PerTonne: return "per tonne";
                case ClassPriceUnit.PerCubicMetre: return "per m³";
                // PerSquareMetre and any value not listed above read as per m².
                default: return "per m²";
            }
        }

        /// <summary>The on-screen phrase for the measure a figure could not be carried without.</summary>
        public static string MissingText(string missing)
        {
            switch (missing)
            {
                case "density": return "Needs a density";
                case "area": return "Needs an area";
                // Any other text, null included, reads as a volume. This matches what ToEurM3
                // reports for a missing volume or a non-positive price.
                default: return "Needs a volume";
            }
        }

        public static ClassPriceConversion ToEurM3(double priceEur, ClassPriceUnit unit, double volumeM3, double areaM2, double density)
        {
            // This is written as !(x > 0) so that NaN is refused along with zero and negatives.
            if (!(priceEur > 0)) return ClassPriceConversion.Lacks("volume");
            switch (unit)
            {
                case ClassPriceUnit.PerCubicMetre:
                    return ClassPriceConversion.Of(priceEur);
                case ClassPriceUnit.PerKilogram:
                    // A kg price times kg/m³ gives €/m³: 0.80 €/kg × 2400 = 1920 €/m³.
                    return density > 0 ? ClassPriceConversion.Of(priceEur * density) : ClassPriceConversion.Lacks("density");
                case ClassPriceUnit.PerTonne:
                    // For a tonne price: 120 €/t × 2400 kg/m³ / 1000 = 288 €/m³.
                    return density > 0 ? ClassPriceConversion.Of(priceEur * density / 1000.0) : ClassPriceConversion.Lacks("density");
            }
            // This is reached for PerSquareMetre and any other unit, and density is not used. 30 €/m² × 10 m²
            // / 0.5 m³ = 600 €/m³.
            if (!(volumeM3 > 0)) return ClassPriceConversion.Lacks("volume");
            return areaM2 > 0 ? ClassPriceConversion.Of(priceEur * areaM2 / volumeM3) : ClassPriceConversion.Lacks("area");
        }

        /// <summary>
        /// Invariant culture keeps English month abbreviations on any machine. Reasoning shows the
        /// typed price to at most four decimals, so 12.34567 reads "12.3457".
        /// </summary>
        public static string DateText(DateTime when) => when.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

        /// <summary>The note beside a price the user entered: the date, then the figure with its
        /// currency and unit.</summary>
        public static string Reasoning(double typedPrice, string currency, ClassPriceUnit unit, DateTime when)
            => "Your price, entered " + DateText(when) + ": " + typedPrice.ToString("0.####", CultureInfo.InvariantCulture)
               + " " + currency + " " + UnitText(unit) + ".";
    }
}
