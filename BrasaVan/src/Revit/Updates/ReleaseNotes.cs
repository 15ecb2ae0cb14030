using System;
using System.Net.Http;
using System.Windows;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Revit.Updates;

/// <summary>
/// Release notes as one JSON document: the channel, the latest version and one entry per release.
/// </summary>
internal sealed class ReleaseNotesData
{
    [JsonProperty("channel")]
    public string? Channel { get; set; }

    [JsonProperty("latest")]
    public string? Latest { get; set; }

    /// <summary>
    /// When "releases" is absent, this stays an empty array rather than null.
    /// </summary>
    [JsonProperty("releases")]
    public ReleaseNoteEntry[] Releases { get; set; } = Array.Empty<ReleaseNoteEntry>();
}

/// <summary>
/// One release's notes. "new" is a C# keyword, so the JSON property maps explicitly.
/// </summary>
internal sealed class ReleaseNoteEntry
{
    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    /// <summary>
    /// A release without "new" or "fixed" lists keeps empty arrays.
    /// </summary>
    [JsonProperty("new")]
    public string[] NewItems { get; set; } = Array.Empty<string>();

    [JsonProperty("fixed")]
    public string[] FixedItems { get; set; } = Array.Empty<string>();
}
