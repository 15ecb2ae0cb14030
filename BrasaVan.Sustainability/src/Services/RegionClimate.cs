using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// A country or city found in free text. <see cref="Country"/> is the built-in English name
    /// as returned by <see cref="ClimateService.BuiltInCountries"/>.
    /// </summary>
    public sealed class PlaceMatch
    {
        /// <summary>
        /// Null when the matched city has no built-in country.
        /// </summary>
        public string Country { get; set; }

        /// <summary>The named city, or the country's default city when only a country was named.</summary>
        public string City { get; set; }
    }

    /// <summary>
    /// Links the two choices that every cost and carbon figure depends on: the price and carbon
    /// region, and the climate city. The ecological report has always paired them (F06); the
    /// persisted default offers them as a unit and the dialogs say when they disagree.
    ///
    /// The country lists are the BUILT-IN ones, and both sets must be populated for a warning
    /// to fire.
    /// </summary>
    public static class RegionClimate
    {
        /// <summary>
        /// English name of the country a two-letter code belongs to, or null when the code names
        /// no region. <see cref="ElectricityPriceDefaults"/> is consulted first so it stays the
        /// single place that maps a region to a country. A code it lacks is resolved through
        /// the .NET region list.
        /// </summary>
        public static string CountryOfRegion(string regionCode)
        {
            var code = (regionCode ?? "").Trim();
            // Only two-letter codes are accepted. Null, blank or longer input returns null.
            if (code.Length != 2) return null;

            var fromDefaults = ElectricityPriceDefaults.GetCountryForRegion(code);
            if (fromDefaults != null) return fromDefaults;

            // RegionInfo throws ArgumentException for a code it does not know, and that maps to
            // null.
            try { return new System.Globalization.RegionInfo(code.ToUpperInvariant()).EnglishName; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The capital of the built-in country a region belongs to, so choosing a region in the
        /// dialog moves the climate city along — but only to a place the built-in weightings
        /// price, which keeps the two from disagreeing right after the move. Null when the code
        /// names no built-in country.
        /// </summary>
        public static string DefaultCityForRegion(string regionCode)
        {
            var country = CountryOfRegion(regionCode);
            // Null when the region has no country. Also whatever the climate service returns for a
            // country without a default city.
            return country == null ? null : ClimateService.BuiltInDefaultCityOfCountry(country);
        }

        /// <summary>
        /// Why <paramref name="climateCity"/> sits outside <paramref name="regionCode"/>'s
        /// country, or null when both name the same built-in country.
        ///
        /// A mismatch is allowed — the climate source and the cost source are chosen separately —
        /// but it mixes regional energy demand with foreign weather and foreign cost levels, so
        /// the dialogs say so rather than leaving it to surface in a report.
        /// </summary>
        public static string Warning(string regionCode, string climateCity)
        {
            var country = CountryOfRegion(regionCode);
            var cityCountry = ClimateService.BuiltInCountryOfCity(climateCity);
            // Only the built-in lists are fixed for comparison: a city or country entered by hand
            // is not ours to call a mismatch, so the remote set is deliberately out of scope.
            if (country == null || cityCountry == null) return null;
            // Country names compare case-insensitively, so differing capitalisation is not a
            // mismatch.
            if (string.Equals(country, cityCountry, StringComparison.OrdinalIgnoreCase)) return null;

            return $"Mixed regions: the climate city {climateCity} is in {cityCountry}, but the pricing and " +
                   $"carbon region is {country}. Energy figures use {climateCity}'s weather while costs and " +
                   $"carbon use {country} data. Choose a climate city in {country} or change the region.";
        }

        /// <summary>
        /// The city or country in <paramref name="text"/>, or null when neither is named.
        /// </summary>
        public static PlaceMatch MatchPlace(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Cities are tried before countries, so text naming both returns the city. The
            // lookarounds forbid a letter on either side, so a name inside a longer word does not
            // match, while punctuation or digits beside it do. The first name in list order wins,
            // not the earliest in the text.
            var city = ClimateService.BuiltInCityNames.FirstOrDefault(name =>
                Regex.IsMatch(text, "(?<!\\p{L})" + Regex.Escape(name) + "(?!\\p{L})", RegexOptions.IgnoreCase));
            if (city != null)
                return new PlaceMatch { City = city, Country = ClimateService.BuiltInCountryOfCity(city) };

            // With only a country named, City is that country's default city, which may be null.
            var country = ClimateService.BuiltInCountries.FirstOrDefault(name =>
                Regex.IsMatch(text, "(?<!\\p{L})" + Regex.Escape(name) + "(?!\\p{L})", RegexOptions.IgnoreCase));
            return country == null ? null
                : new PlaceMatch { Country = country, City = ClimateService.BuiltInDefaultCityOfCountry(country) };
        }
    }
}
