using System;
using System.Globalization;
using BrasaVan.Sustainability;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    // The words and the rule behind them that the Review page shows. Kept apart from the views so the
    // mapping rules can be unit-tested without starting a WPF control.
    public static class MappingLabels
    {
        public const string ClassEstimate = "Class estimate";
        public const string NotMapped = "Not mapped yet";
        public const string SourceNotRecorded = "Source not recorded. Run Lookup again to fill it.";
        // The matching rules changed. A record matched before this instant may be wrong by the old
        // rules, so it is flagged for a re-run.
        public static readonly DateTime MatchingImprovedOn = new DateTime(2026, 10, 21, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// OutdatedNote and OutdatedLegend take their number from this value when the type is
        /// initialised.
        /// </summary>
        public const int OutdatedAfterDays = 30;
        // The legend's name for this flag; OutdatedNote is the reason behind it.
        public const string OutdatedTag = "Outdated mapping";
        public static readonly string OutdatedNote = "Matched more than " + OutdatedAfterDays + " days ago, or before the matching was last improved. The database record may have changed. Run Lookup again to refresh it.";
        public static readonly string OutdatedLegend = "Outdated mapping: the saved mapping is older than " + OutdatedAfterDays + " days, was saved by an older version without its source, or was made before the matching was last improved. Run Lookup again to refresh it.";
        // Shown for a record whose name carries the tag its database gives a split, merged or draft
        // record.
        public const string HousekeepingRecordNote = "This record is tagged by its database as split, merged or a draft and is no longer offered as a match. Run Lookup again to pick a current record.";
        // The note for a mapping saved by an older build, which never kept the record's source.
        public const string SavedWithoutSourceNote = "Saved by an older version, before the record's source was kept. Run Lookup again to refresh it.";
        // Shown for a value that looks like a per-kg factor saved as per m³.
        public const string SavedWithoutUnitNote = "The value looks like a per-kg factor that was saved without its unit, so it is read per m³. Run Lookup again.";
        // Smallest value a concrete, steel, metal or masonry ECI is ever a real number for, per m³.
        private const double PlausiblePerM3Floor = 5.0;
        public const string UserJudge = "User Judge";
        public const string CarriedChoice = "Your earlier choice";
        public const string BrowserPickReasoning = "Picked manually via dual-source browser.";
        public const string ResultsOutdatedTitle = "Results are outdated";
        public const string Unknown = "Unknown";

        // True when a saved mapping is by this build's rules out of date: it came from the database,
        // and was matched too long ago, or before the current matching rules, or -- through the other
        // overload -- its source was not kept. A mapping altered by hand is never outdated.
        public static bool IsOutdated(bool isDatabaseMatch, DateTime mappedAtUtc, DateTime nowUtc)
        {
            // An unset timestamp is never outdated by age. ToUniversalTime treats Unspecified
            // values as local time. The age test is strictly greater, so exactly 30 days is not
            // outdated. The cutoff test applies only once the current time has reached it.
            return isDatabaseMatch && mappedAtUtc != default(DateTime)
                && ((nowUtc.ToUniversalTime() - mappedAtUtc.ToUniversalTime()).TotalDays > OutdatedAfterDays
                    || (nowUtc.ToUniversalTime() >= MatchingImprovedOn && mappedAtUtc.ToUniversalTime() < MatchingImprovedOn));
        }

        // Also true for a database match whose source the mapping no longer remembers: mappings saved
        // by a build that did not keep it.
        public static bool IsOutdated(bool isDatabaseMatch, DateTime mappedAtUtc, DateTime nowUtc, string databaseSource)
        {
            // The source test ignores the timestamp, so an unstamped database match can still be
            // outdated.
            return IsOutdated(isDatabaseMatch, mappedAtUtc, nowUtc) || (isDatabaseMatch && SourceNotKept(databaseSource));
        }

        // The mapping never recorded the database it was matched in. "Default" joins the placeholder
        // words: neither it nor a combined scope is a database the record exists in.
        public static bool SourceNotKept(string databaseSource)
        {
            // The blank check comes first, which makes the Trim call below null-safe.
            return string.IsNullOrWhiteSpace(databaseSource)
                || IsSearchScope(databaseSource)
                || string.Equals(databaseSource.Trim(), "Default", StringComparison.OrdinalIgnoreCase);
        }

        // A housekeeping record: the record name carries the tag the database writes into it when it
        // is split, merged or made into a draft ('#182eba86 Precast+Ready mix concrete'). The tag sits
        // at the start of the name or straight after a '+', so a name that merely mentions the symbol
        // elsewhere is not mistaken for one.
        public static bool IsHousekeepingRecord(string recordName)
        {
            // The tag needs whitespace after it, so a tag ending the name does not match. Null is
            // treated as no match.
            return System.Text.RegularExpressions.Regex.IsMatch(recordName ?? string.Empty, @"(^|\+)\s*#[\w\-.]+\s");
        }

        // The note for an outdated row: a missing source and an old match call for different words,
        // so the row says which one applies.
        public static string OutdatedNoteFor(string databaseSource)
        {
            // A row that is both old and missing its source gets the missing-source wording.
            return SourceNotKept(databaseSource) ? SavedWithoutSourceNote : OutdatedNote;
        }

        // True when a per-m³ ECI on a mass-heavy class is too small to be real, so it is likely a
        // per-kg factor saved without its unit. It names a problem to report, not a value to apply.
        public static bool LooksLikePerKgSavedAsPerM3(double eci, string carbonUnit, string materialClass)
        {
            // Example: 0.15 per m³ on Concrete is flagged, while exactly 5.0, zero or negative
            // values are not. The class must match a listed name exactly, ignoring case, with no
            // trimming.
            return eci > 0 && eci < PlausiblePerM3Floor
                && CarbonUnits.IsPerM3(carbonUnit)
                && materialClass != null && MassHeavyClasses.Contains(materialClass);
        }

        private static readonly System.Collections.Generic.HashSet<string> MassHeavyClasses = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Concrete", "Steel", "Metal", "Masonry"
        };

        public static string CarbonMatchScoreText(double score)
        {
            // Invariant culture keeps the decimal point a '.', so 0.5 shows "0.50 match score" in
            // every locale.
            return score.ToString("0.00", CultureInfo.InvariantCulture) + " match score";
        }

        public static string CostMatchScoreText(double score)
        {
            return score.ToString("0.00", CultureInfo.InvariantCulture) + " match score";
        }

        // One line for the per-type tooltips: how a layered type's total is built. Empty for fewer
        // than two layers.
        public static string Layered(int layerCount)
        {
            // Example: 3 gives "Layered, 3 layers: carbon is the sum of the layers".
            return layerCount < 2 ? string.Empty : "Layered, " + layerCount + " layers: carbon is the sum of the layers";
        }

        // Shown when an edit on the Review page changed a saved calculation result.
        public static string ResultsOutdatedText(int changedCount)
        {
            // Zero or negative gives an empty string.
            if (changedCount <= 0) return string.Empty;
            var noun = changedCount == 1 ? "1 mapping changed" : changedCount + " mappings changed";
            return noun + " since the last calculation. Carbon and cost results do not include it until you recalculate.";
        }

        // A source that names a searched scope ("Combined(...)") rather than a database the record
        // exists in.
        public static bool IsSearchScope(string source)
        {
            // This is a prefix test after trimming, ignoring case, so any source starting with
            // "Combined" counts as a scope.
            return !string.IsNullOrWhiteSpace(source) && source.Trim().StartsWith("Combined", StringComparison.OrdinalIgnoreCase);
        }

        // The database a record can be looked up in again: the record's own source, else the searched
        // database, never a search scope; null when neither names a real database.
        public static string RealCarbonSource(string recordSource, string searchedDatabase)
        {
            // Whitespace-only counts as missing, and the value returned is trimmed.
            if (!string.IsNullOrWhiteSpace(recordSource) && !IsSearchScope(recordSource)) return recordSource.Trim();
            if (!string.IsNullOrWhiteSpace(searchedDatabase) && !IsSearchScope(searchedDatabase)) return searchedDatabase.Trim();
            return null;
        }

        /// <summary>
        /// Only scopes are replaced. Null and other sources pass through unchanged.
        /// </summary>
        private static string Real(string source) { return IsSearchScope(source) ? SourceNotRecorded : source; }

        // Words a record's database may call itself when nothing more specific is known. They name no
        // database, so they cannot be where a record exists.
        private static bool IsPlaceholder(string source) { return string.IsNullOrWhiteSpace(source) || string.Equals(source.Trim(), "Default", System.StringComparison.OrdinalIgnoreCase); }

        public static string Status(MappingState carbon, string databaseSource, string userLabel)
        {
            switch (carbon)
            {
                // States not listed here show Unknown.
                case MappingState.Override: return userLabel;
                case MappingState.DatabaseMatch: return Real(databaseSource);
                case MappingState.ClassEstimate: return ClassEstimate;
                case MappingState.NoMatch: return NotMapped;
                default: return Unknown;
            }
        }

        public static string CarbonSource(string databaseSource, MappingState carbon)
        {
            switch (carbon)
            {
                // A type counted by its class rate carries no record of its own: its ECI belongs to the
                // class.
                case MappingState.ClassEstimate: return ClassEstimate;
                case MappingState.NoMatch: return NotMapped;
                case MappingState.Unknown: return Unknown;
                // This branch covers Override, DatabaseMatch and any other unlisted state. A
                // placeholder source reads as set by hand.
                default: return IsPlaceholder(databaseSource) ? "Set by hand" : Real(databaseSource);
            }
        }

        // The class reference text, shown only for a figure counted by its class rate.
        public static string CarbonReference(string databaseSource, string materialClass, string materialName, string category)
        {
            // Matches only when the source holds the class-estimate label itself, untrimmed, as
            // CarbonSource returns it.
            return string.Equals(databaseSource, MappingLabels.ClassEstimate, StringComparison.OrdinalIgnoreCase)
                ? ClassReferenceValues.CarbonReferenceText(materialClass, materialName, category) : string.Empty;
        }

        // The reference an inherited figure comes with: why the element has the figures it does, and the
        // reference of the figures themselves, since those are what it takes.
        public static string InheritedNote(string familyName, string familyTypeName, string kind = "element")
        {
            var type = (familyName + " " + familyTypeName).Trim();
            // When both names are blank, the note says just "its type".
            var named = string.IsNullOrEmpty(type) ? "its type" : "its type (" + type + ")";
            return "This " + kind + " has no mapping of its own, so it takes the figures of " + named + ". Map it to give it its own.";
        }

        public static string InheritedCarbonReference(BrasaVan.Sustainability.Contracts.Domain.CarbonMaterialMapping typeMapping, string kind = "element")
        {
            if (typeMapping == null) return string.Empty;
            // Without an authored material name, the family and type names stand in for it.
            var typeReference = CarbonReference(typeMapping.DatabaseSource, typeMapping.MaterialClass, typeMapping.OriginalRevitMaterialName ?? (typeMapping.FamilyName + " " + typeMapping.FamilyTypeName), typeMapping.Category);
            return (InheritedNote(typeMapping.FamilyName, typeMapping.FamilyTypeName, kind) + " " + typeReference).Trim();
        }

        public static string DensityText(double density, string materialClass)
        {
            return MaterialClassUnits.DescribeDensity(density, materialClass);
        }

        // The reasoning behind a cost the cost model itself estimated; empty for any other cost or
        // when no reasoning was written down.
        public static string CostReference(bool isCostEstimate, string costReasoning)
        {
            return isCostEstimate && !string.IsNullOrWhiteSpace(costReasoning) ? costReasoning : string.Empty;
        }

        public static string CarbonMaterial(string carbonRecordName, string authoredMaterial)
        {
            // The record name wins. Otherwise the authored material is used, and null becomes an
            // empty string.
            return string.IsNullOrWhiteSpace(carbonRecordName) ? authoredMaterial ?? string.Empty : carbonRecordName;
        }
    }
}
