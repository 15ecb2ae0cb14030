using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// The synced EPD International catalogue, persisted as JSON. <see cref="Entries"/> holds every EPD
    /// the sync has seen by record number, with its outcome, so unchanged and unmappable records can be
    /// recognised; <see cref="AllMaterials"/> yields the searchable materials of the mapped records.
    /// </summary>
    public sealed class EnvirondecCatalog
    {
        /// <summary>Record number to its last-fetched outcome (see <see cref="EnvirondecOutcome"/>).</summary>
        public Dictionary<int, EnvirondecCatalogEntry> Entries { get; set; } = new Dictionary<int, EnvirondecCatalogEntry>();

        /// <summary>When the EPD list was last read in full; null until the first full read.</summary>
        public DateTime? LastFullListUtc { get; set; }

        /// <summary>Obsolete watermark; may still load from a catalogue file saved by an earlier build.</summary>
        public DateTime? Watermark { get; set; }

        /// <summary>
        /// Records are ordered by number so the output order is stable. Only Mapped records count.
        /// validOn compares dates only, so an EPD stays in on its last valid day, and one with no
        /// ValidUntil is always kept. Null Materials adds nothing.
        /// </summary>
        public IEnumerable<MaterialData> AllMaterials(DateTime? validOn = null) => Entries
            .OrderBy(e => e.Key).Where(e => e.Value.Outcome == EnvirondecOutcome.Mapped)
            .Where(e => !validOn.HasValue || !e.Value.ValidUntil.HasValue || e.Value.ValidUntil.Value.Date >= validOn.Value.Date)
            .SelectMany(e => e.Value.Materials ?? new List<MaterialData>());
    }

    /// <summary>Catalogue outcomes for one EPD record (<see cref="EnvirondecCatalogEntry.Outcome"/>).</summary>
    public static class EnvirondecOutcome
    {
        /// <summary>The record mapped to materials.</summary>
        public const string Mapped = "Mapped";
        /// <summary>EPD International lists the record but publishes no digital data sets for it.</summary>
        public const string NoDigitalData = "NoDigitalData";
        /// <summary>The record could not be mapped to a product with its figures.</summary>
        public const string Skipped = "Skipped";
        /// <summary>The server's data could not be used; not final.</summary>
        public const string ServerError = "ServerError";
        /// <summary>A transient failure; not final.</summary>
        public const string Failed = "Failed";

        /// <summary>Outcomes that are final for a record.</summary>
        public static bool IsFinal(string outcome) =>
            outcome == Mapped || outcome == NoDigitalData || outcome == Skipped;
    }

    /// <summary>One EPD International record in the local catalogue.</summary>
    public sealed class EnvirondecCatalogEntry
    {
        public int RegistrationNumber { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ValidUntil { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
        public string Outcome { get; set; }
        public string Reason { get; set; }
        public List<MaterialData> Materials { get; set; } = new List<MaterialData>();
    }

    /// <summary>
    /// Persists the Environdec catalogue as a JSON file, writing a temp file first and moving it over
    /// the target.
    /// </summary>
    public sealed class FileEnvirondecCatalogStore : IEnvirondecCatalogStore
    {
        /// <summary>
        /// Symbol writes NaN and Infinity as bare tokens so such figures save and load back.
        /// Ignoring nulls leaves them out of the file, so on load those properties keep their
        /// initialisers, such as an empty Materials list.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            FloatFormatHandling = FloatFormatHandling.Symbol,
            NullValueHandling = NullValueHandling.Ignore
        };

        public string Path { get; }

        public FileEnvirondecCatalogStore(string path)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public Task<EnvirondecCatalog> LoadAsync(CancellationToken ct)
        {
            // With no file yet, as on a first run, the catalogue starts empty.
            if (!File.Exists(Path)) return Task.FromResult(new EnvirondecCatalog());
            var catalog = JsonConvert.DeserializeObject<EnvirondecCatalog>(File.ReadAllText(Path), Settings);
            // A file holding the JSON literal null deserialises to null.
            return Task.FromResult(catalog ?? new EnvirondecCatalog());
        }

        public Task SaveAsync(EnvirondecCatalog catalog, CancellationToken ct)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
            // GetDirectoryName gives null or empty for a root path, and CreateDirectory would
            // throw on that.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(catalog, Settings));
            // File.Move on .NET Standard 2.0 throws if the target exists, so the old file is
            // deleted first.
            if (File.Exists(Path)) File.Delete(Path);
            File.Move(tmp, Path);
            return Task.CompletedTask;
        }
    }
}
