/*
 * Turns element data into display rows for a category breakdown and then collapses those rows per
 * family type. CategoryElementRow.From copies one ElementData and resolves its database names
 * through DatabaseNamesFor. CategoryTypeRow.Group then merges element rows that share cleaned
 * family, type, material, record and source. Each merged row sums volume and carbon and collects
 * the element ids. The ECI is kept only when it is identical across the group. The formatted
 * properties pick their decimal places from the value's magnitude.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Reporting;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// One element row of the category breakdown.
    /// </summary>
    public class CategoryElementRow
    {
        public long ElementId { get; set; }
        public string Element { get; set; }
        public string FamilyType { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }

        /// <summary>
        /// Falls back to Element when FamilyType is blank; Group uses this only when FamilyName is
        /// blank.
        /// </summary>
        public string FamilyGroup =>
            ReportDataBuilder.CleanFamilyLabel(string.IsNullOrWhiteSpace(FamilyType) ? Element : FamilyType, null);

        public string Material { get; set; }
        public string MatchedRecord { get; set; }
        public string Source { get; set; }
        public bool SourceIsForeign { get; set; }
        public string SourceDisplay => SourceIsForeign ? Source + " · foreign database" : Source;

        public double VolumeM3 { get; set; }
        public string VolumeFormatted => VolumeM3 > 0 ? $"{VolumeM3:N2}" : "-";

        /// <summary>
        /// Decimal places grow as volume shrinks: 2.345 gives "2.3 m³", 0.25 gives "0.25 m³", 0.05
        /// gives "0.050 m³"; zero or negative shows "-".
        /// </summary>
        public string VolumeDisplay => VolumeM3 <= 0 ? "-"
            : VolumeM3 >= 1 ? $"{VolumeM3:N1} m³" : VolumeM3 >= 0.1 ? $"{VolumeM3:N2} m³" : $"{VolumeM3:N3} m³";

        public double Eci { get; set; }
        public string EciUnit { get; set; }

        /// <summary>
        /// A zero Eci, including one zeroed by Group for mixed values, falls back to average carbon
        /// per volume: 500 kg over 2 m³ gives "250 kgCO₂e/m³ avg".
        /// </summary>
        public string EciFormatted =>
            Eci != 0 ? $"{Eci:G4} {EciUnit}"
            : (VolumeM3 > 0 && CarbonKg > 0) ? $"{CarbonKg / VolumeM3:G4} kgCO₂e/m³ avg"
            : "-";

        public double CarbonKg { get; set; }

        /// <summary>
        /// Values of 100 or more, zero and negatives get no decimals; 12.34 gives "12.3" and 0.456
        /// gives "0.46".
        /// </summary>
        public string CarbonFormatted =>
            (CarbonKg >= 100 || CarbonKg <= 0) ? $"{CarbonKg:N0}" : CarbonKg >= 1 ? $"{CarbonKg:N1}" : $"{CarbonKg:N2}";

        /// <summary>
        /// For user-mapped elements, lists the carbon databases named by the layer or element overrides;
        /// otherwise returns the element's data source as is.
        /// </summary>
        public static string DatabaseNamesFor(ElementData e)
        {
            var dataSource = e.DataSource;
            // A null or blank source is returned as is, and so is any source not containing "User
            // Mapping" (case-insensitive).
            if (string.IsNullOrWhiteSpace(dataSource) || dataSource.IndexOf("User Mapping", StringComparison.OrdinalIgnoreCase) < 0)
                return dataSource;

            var names = new List<string>();

            // Skips blank names and any name starting with "Combined", and keeps first-seen order
            // without duplicates.
            void AddName(string db)
            {
                if (string.IsNullOrWhiteSpace(db) || db.StartsWith("Combined", StringComparison.OrdinalIgnoreCase))
                    return;
                if (!names.Contains(db))
                    names.Add(db);
            }

            // Layered elements take one override per layer; the element-level override is read
            // only when there are no layers.
            if (e.Layers != null && e.Layers.Count > 0)
            {
                foreach (var layer in e.Layers)
                    AddName(layer.DatabaseSourceOverride);
            }
            else
            {
                AddName(e.CarbonDatabaseSourceOverride);
            }

            // For example, layer overrides "A", "B", "A" give "A + B". If every name was skipped,
            // the original data source is returned.
            return names.Count == 0 ? dataSource : string.Join(" + ", names);
        }

        /// <summary>
        /// A blank name becomes "#" plus the id, and a blank record name becomes "-". The type name
        /// is appended to the family name with ": " only when it is present.
        /// </summary>
        public static CategoryElementRow From(ElementData e) => new CategoryElementRow
        {
            ElementId = e.ElementId,
            Element = string.IsNullOrWhiteSpace(e.ElementName) ? $"#{e.ElementId}" : e.ElementName,
            FamilyType = string.IsNullOrWhiteSpace(e.FamilyTypeName) ? e.FamilyName : e.FamilyName + ": " + e.FamilyTypeName,
            FamilyName = e.FamilyName,
            TypeName = e.FamilyTypeName,
            Material = e.MaterialName,
            MatchedRecord = string.IsNullOrWhiteSpace(e.MatchedRecordName) ? "-" : e.MatchedRecordName,
            Source = DatabaseNamesFor(e),
            SourceIsForeign = e.SourceIsForeign,
            VolumeM3 = e.Volume,
            Eci = e.EmbodiedCarbon,
            EciUnit = CarbonUnits.Label(e.CarbonUnit),
            CarbonKg = e.TotalCarbon,
        };
    }

    /// <summary>
    /// One row of the per (family, type) breakdown: elements of one family type share a
    /// material, resolved DB match and ECI, so they are shown once with a count.
    /// </summary>
    public class CategoryTypeRow
    {
        public string Family { get; set; }
        public string TypeName { get; set; }
        public string Material { get; set; }
        public string MatchedRecord { get; set; }
        public string Source { get; set; }
        public bool SourceIsForeign { get; set; }
        public string SourceDisplay => SourceIsForeign ? Source + " · foreign database" : Source;

        public IReadOnlyList<long> ElementIds { get; set; }
        /// <summary>
        /// Group assigns ElementIds to each row it builds.
        /// </summary>
        public int Count => ElementIds.Count;

        public double VolumeM3 { get; set; }
        public double CarbonKg { get; set; }

        public string VolumeDisplay => VolumeM3 <= 0 ? "-"
            : VolumeM3 >= 1 ? $"{VolumeM3:N1} m³" : VolumeM3 >= 0.1 ? $"{VolumeM3:N2} m³" : $"{VolumeM3:N3} m³";

        public double Eci { get; set; }
        public string EciUnit { get; set; }

        public string EciFormatted =>
            Eci != 0 ? $"{Eci:G4} {EciUnit}"
            : (VolumeM3 > 0 && CarbonKg > 0) ? $"{CarbonKg / VolumeM3:G4} kgCO₂e/m³ avg"
            : "-";

        public string CarbonFormatted =>
            (CarbonKg >= 100 || CarbonKg <= 0) ? $"{CarbonKg:N0}" : CarbonKg >= 1 ? $"{CarbonKg:N1}" : $"{CarbonKg:N2}";

        // Ids are per-element noise; a family head may also embed its id as a ": <number>" suffix.
        public static string StripId(string text) =>
            string.IsNullOrWhiteSpace(text) ? string.Empty
            : System.Text.RegularExpressions.Regex.Replace(text, @":\s*\d+\s*$", string.Empty).Trim();

        /// <summary>
        /// Groups elements by (clean family, clean type, material, resolved record, source).
        /// The ECI is kept only when every element of a group has the same one.
        /// </summary>
        public static List<CategoryTypeRow> Group(IEnumerable<CategoryElementRow> elements)
        {
            // All three dictionaries share the same composite key: the row, its element ids, and
            // whether the ECI has stayed uniform.
            var byKey = new Dictionary<string, CategoryTypeRow>();
            var ids = new Dictionary<string, List<long>>();
            var eciSame = new Dictionary<string, bool>();

            foreach (var e in elements)
            {
                // The family name is used when present, and FamilyGroup otherwise; either way, a
                // trailing id is stripped.
                var family = StripId(string.IsNullOrWhiteSpace(e.FamilyName) ? e.FamilyGroup : e.FamilyName);
                var type = StripId(e.TypeName);
                var material = StripId(e.Material);
                var record = StripId(e.MatchedRecord);
                // Source is only trimmed, not passed through StripId.
                var source = (e.Source ?? string.Empty).Trim();
                var key = string.Join("\u0001", family, type, material, record, source);

                if (!byKey.TryGetValue(key, out var row))
                {
                    // The first element of a group fixes SourceIsForeign, Eci and EciUnit; later
                    // elements only add to the totals and may clear the ECI flag.
                    row = new CategoryTypeRow
                    {
                        Family = family,
                        TypeName = type,
                        Material = material,
                        MatchedRecord = record,
                        Source = source,
                        SourceIsForeign = e.SourceIsForeign,
                        Eci = e.Eci,
                        EciUnit = e.EciUnit,
                    };
                    byKey[key] = row;
                    ids[key] = new List<long>();
                    eciSame[key] = true;
                }

                ids[key].Add(e.ElementId);
                row.VolumeM3 += e.VolumeM3;
                row.CarbonKg += e.CarbonKg;
                if (row.Eci != e.Eci) eciSame[key] = false; // mixed ECI: hide it instead of showing a wrong value
            }

            // Ids are attached after the loop. A mixed ECI becomes 0, so EciFormatted falls back
            // to the average.
            foreach (var kv in byKey)
            {
                kv.Value.ElementIds = ids[kv.Key];
                if (!eciSame[kv.Key]) kv.Value.Eci = 0;
            }

            // Highest carbon first.
            return byKey.Values.OrderByDescending(r => r.CarbonKg).ToList();
        }
    }
}
