using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    /// <summary>
    /// The rolled-section shapes (depth, width, web and flange thickness in mm) read from the
    /// embedded section_catalog.csv, looked up by designation.
    /// </summary>
    internal static class SectionCatalog
    {
        private const string ResourceName = "BrasaVan.StructuralAnalysis.Core.section_catalog.csv";

        private static readonly Lazy<Dictionary<string, SectionRow>> Rows = new Lazy<Dictionary<string, SectionRow>>(Load);

        /// <summary>The row for a designation, ignoring case and spacing ("ipe200" finds "IPE 200"); null when absent.</summary>
        public static SectionRow Find(string designation) =>
            string.IsNullOrWhiteSpace(designation) ? null : Rows.Value.TryGetValue(Key(designation), out var row) ? row : null;

        private static string Key(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        private static Dictionary<string, SectionRow> Load()
        {
            var rows = new Dictionary<string, SectionRow>();
            using var stream = typeof(SectionCatalog).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null) return rows;
            using var reader = new StreamReader(stream);
            reader.ReadLine(); // header
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var f = line.Split(',');
                if (f.Length < 9) continue;
                double? D(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
                rows[Key(f[0])] = new SectionRow
                {
                    Designation = f[0], Family = f[1], H = D(f[2]), B = D(f[3]), Tw = D(f[4]), Tf = D(f[5]),
                    R = D(f[6]), A = D(f[7]), Source = f[8]
                };
            }
            return rows;
        }
    }
}
