using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BrasaVan.StructuralAnalysis.Core.Models;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Dumps heal-3 residual details (names + coordinates of still-free endpoints)
/// to a JSON sidecar file at <c>Documents\BrasaVan\residuals\</c> whenever
/// the quality gate fails.
///
/// <para>
/// The capture runs synchronously because it must observe the same residual
/// set the healing service measured; the file write then runs on a Task.Run
/// background thread so the caller is never blocked.
/// </para>
///
/// <para>
/// Truncation: if there are more than <c>MaxEntries</c> residuals (5000), the
/// entries list is capped and <c>"truncated": true</c> is written so the
/// frontend can distinguish a clean empty list from a list that was cut off.
/// Entries are sorted worst-first (smallest NearestSegment.DistM ascending).
/// </para>
///
/// <para>
/// Filename: <c>{safeProjectName}_{yyyy-MM-dd_HH-mm-ss}.json</c>
/// Directory created automatically; a failed background write is logged,
/// never crossing the heal boundary.
/// </para>
/// </summary>
public static class ResidualSidecar
{
    // Hard cap on entries written per sidecar file.
    private const int MaxEntries = 5_000;

    /// <summary>
    /// Resolves the output directory at call-time.
    ///
    /// Production path: <c>Documents\BrasaVan\residuals\</c>
    /// </summary>
    private static string OutputDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "BrasaVan",
            "residuals");

    /// <summary>
    /// Dumps residual details to a JSON sidecar if the quality gate failed.
    /// Returns immediately (no file) when <c>report.QualityGatePassed == true</c>.
    ///
    /// Failures while capturing, building or serialising the document are
    /// logged and swallowed so the healing result is never overwritten by a
    /// sidecar failure.
    /// </summary>
    public static void Dump(
        SkyCivModel model,
        HealingReport report,
        HealingTolerances tolerances,
        string projectName)
    {
        // Checked before any capture, so a passing run costs nothing and never creates the
        // residuals directory.
        if (report.QualityGatePassed) return; // fail-only policy

        // ── Capture synchronously ────────────────────────────────────────────
        // ComputeDetails must observe the SAME model that produced the report;
        // capturing off-thread would risk the model being mutated concurrently.
        IReadOnlyList<ResidualNodeDetail> allDetails;
        try
        {
            allDetails = GeometryDiagnostics.ComputeDetails(model, report);
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn($"[ResidualSidecar] ComputeDetails failed — sidecar not written: {ex.Message}");
            return;
        }

        // ── Build the document ───────────────────────────────────────────────
        SidecarDocument document;
        try
        {
            document = BuildDocument(model, report, tolerances, projectName, allDetails);
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn($"[ResidualSidecar] Build failed — sidecar not written: {ex.Message}");
            return;
        }

        string json;
        try
        {
            // Snake case turns SchemaVersion into "schema_version" and NearestMainSegment into
            // "nearest_main_segment", so renaming a property renames its JSON key. Ignoring nulls
            // drops nearest_main_segment entirely when a node has no nearest segment, rather than
            // writing null.
            var settings = new JsonSerializerSettings
            {
                ContractResolver  = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                },
                Formatting        = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
            };
            json = JsonConvert.SerializeObject(document, settings);
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn($"[ResidualSidecar] Serialisation failed — sidecar not written: {ex.Message}");
            return;
        }

        // Capture the path on the calling thread (deterministic: the UTC
        // timestamp is stamped at Dump() call time, not when the task runs).
        string filePath;
        try
        {
            filePath = BuildPath(projectName);
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Warn($"[ResidualSidecar] Path setup failed — sidecar not written: {ex.Message}");
            return;
        }

        // ── Background IO ────────────────────────────────────────────────────
        var capturedPath = filePath;
        // Fire-and-forget: Dump returns before the file exists, and a write failure only reaches
        // the log through the faulted continuation. The JSON string and path are fully built
        // before this point, so the task never touches the model.
        _ = Task.Run(() => File.WriteAllText(capturedPath, json))
                .ContinueWith(
                    t =>
                    {
                        // Log relative to the captured path, not recomputed.
                        if (t.IsFaulted)
                            DortaRex.Instance.Warn($"[ResidualSidecar] File write failed ({capturedPath}): {t.Exception?.GetBaseException().Message}");
                    },
                    TaskContinuationOptions.OnlyOnFaulted);

        // Logged before the background write finishes. With 7200 residuals this reads "wrote 5000
        // entries (total=7200)", and a later write failure shows up as a separate warning.
        DortaRex.Instance.Info($"[ResidualSidecar] wrote {Math.Min(allDetails.Count, MaxEntries)} entries " +
                  $"(total={allDetails.Count}) → {filePath}");
    }

    // -------------------------------------------------------------------------
    // Internal — exposed for unit tests
    // -------------------------------------------------------------------------

    /// <summary>
    /// Builds the <see cref="SidecarDocument"/> from the captured details.
    /// Separated from <see cref="Dump"/> so tests can verify JSON shape without
    /// going through the IO path.
    /// </summary>
    internal static SidecarDocument BuildDocument(
        SkyCivModel model,
        HealingReport report,
        HealingTolerances tolerances,
        string projectName,
        IReadOnlyList<ResidualNodeDetail> allDetails)
    {
        // Decided from the full count before any capping, so 5001 details give truncated = true
        // and 5000 give false.
        bool isTruncated = allDetails.Count > MaxEntries;

        // Sort worst-first: ascending DistM.
        // Null NearestSegment → sort last (DistM treated as +∞).
        var sorted = SelectEntries(allDetails, isTruncated);

        var entries = new List<SidecarEntry>(sorted.Count);
        foreach (var d in sorted)
        {
            // The id lists are copied so the document never shares lists with the captured
            // details. Segment distances are rounded to 4 decimals, e.g. 0.012345678 becomes
            // 0.0123.
            entries.Add(new SidecarEntry
            {
                NodeId            = d.NodeId,
                XM                = d.X,
                YM                = d.Y,
                ZM                = d.Z,
                AttachedMemberIds = new List<int>(d.AttachedMemberIds),
                Categories        = new List<string>(d.Categories),
                NearestMainSegment = d.NearestSegment == null ? null : new SidecarSegment
                {
                    NodeA       = d.NearestSegment.NodeA,
                    NodeB       = d.NearestSegment.NodeB,
                    DistM       = Math.Round(d.NearestSegment.DistM,       4),
                    HDistM      = Math.Round(d.NearestSegment.HDistM,      4),
                    VDistM      = Math.Round(d.NearestSegment.VDistM,      4),
                    ProjectionT = Math.Round(d.NearestSegment.ProjectionT, 4),
                },
            });
        }

        // Distinct endpoint nodes, not 2 × members: two members sharing one node count 3.
        int distinctMemberNodes = CountMemberEndpoints(model);

        return new SidecarDocument
        {
            SchemaVersion = "1.0",
            Project       = projectName,
            CapturedUtc   = DateTime.UtcNow.ToString("o"),
            Truncated     = isTruncated,

            Totals = new SidecarTotals
            {
                Nodes                = model.Nodes.Count,
                Members              = model.Members.Count,
                Plates               = model.Plates?.Count ?? 0,
                ComponentsAfterHeal  = report.ConnectedComponentsAfter,
                MemberEndpointNodes  = distinctMemberNodes,
                ResidualNodes        = allDetails.Count,   // full count, not capped
                ResidualPct          = distinctMemberNodes > 0
                    ? Math.Round(100.0 * allDetails.Count / distinctMemberNodes, 2)
                    : 0.0,
            },

            TolerancesApplied = new SidecarTolerances
            {
                Stage1 = new SidecarStageTolerance
                {
                    HMm = tolerances.Stage1Horiz * 1000.0,
                    VMm = tolerances.Stage1Vert  * 1000.0,
                },
                Stage2 = new SidecarStageTolerance
                {
                    HMm = tolerances.Stage2Horiz * 1000.0,
                    VMm = tolerances.Stage2Vert  * 1000.0,
                },
                Stage3 = new SidecarStageTolerance
                {
                    HMm = tolerances.Stage3Horiz * 1000.0,
                    VMm = tolerances.Stage3Vert  * 1000.0,
                },
            },

            Residuals = entries,
        };
    }

    /// <summary>
    /// Sorts and optionally caps the residual list.
    /// Exposed as internal for unit tests that verify truncation + sort order.
    /// </summary>
    internal static List<ResidualNodeDetail> SelectEntries(
        IReadOnlyList<ResidualNodeDetail> all,
        bool truncate)
    {
        // Copied so the caller's list is never reordered. List.Sort is not stable, so entries with
        // equal DistM can come out in any order.
        var sorted = new List<ResidualNodeDetail>(all);
        sorted.Sort(CompareByDist);

        // Checks both the flag and the count, so truncate = true on a short list leaves it whole.
        if (truncate && sorted.Count > MaxEntries)
            sorted.RemoveRange(MaxEntries, sorted.Count - MaxEntries);

        return sorted;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    /// <summary>NearestSegment.DistM ascending (null = +∞).</summary>
    private static int CompareByDist(ResidualNodeDetail a, ResidualNodeDetail b)
    {
        double dA = a.NearestSegment?.DistM ?? double.PositiveInfinity;
        double dB = b.NearestSegment?.DistM ?? double.PositiveInfinity;
        // double.CompareTo sorts NaN before every number, so a NaN distance lands at the front,
        // ahead of real residuals.
        return dA.CompareTo(dB);
    }

    /// <summary>Mirrors the denominator used by GeometryDiagnostics.</summary>
    private static int CountMemberEndpoints(SkyCivModel model)
    {
        var ids = new HashSet<int>();
        foreach (var m in model.Members.Values)
        { ids.Add(m.NodeA); ids.Add(m.NodeB); }
        return ids.Count;
    }

    private static string BuildPath(string projectName)
    {
        // Sanitise project name: replace characters illegal in Windows filenames.
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new System.Text.StringBuilder(projectName.Length);
        foreach (var ch in projectName)
            safe.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

        var dir = OutputDirectory;
        // Creates the directory on every dump; this does nothing when it already exists.
        Directory.CreateDirectory(dir);

        // Second-resolution stamp, so two dumps for the same project in the same second get the
        // same name, and the later write replaces the earlier file.
        var ts = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss");
        var fileName = $"{safe}_{ts}.json";
        return Path.Combine(dir, fileName);
    }
}

// -----------------------------------------------------------------------------
// JSON shape types
// -----------------------------------------------------------------------------

/// <summary>Root sidecar document serialised to JSON.</summary>
public sealed class SidecarDocument
{
    /// <summary>True when the entries list was capped at <c>MaxEntries</c>.</summary>
    public bool Truncated { get; set; }

    /// <summary>Schema version for forward-compatible parsing.</summary>
    public string SchemaVersion { get; set; } = "1.0";
    public string Project       { get; set; } = "";
    public string CapturedUtc   { get; set; } = "";

    public SidecarTotals             Totals            { get; set; } = new();
    public SidecarTolerances         TolerancesApplied { get; set; } = new();
    public List<SidecarEntry>        Residuals         { get; set; } = new();
}

/// <summary>Aggregate metrics from the healing run.</summary>
public sealed class SidecarTotals
{
    public int    Nodes               { get; set; }
    public int    Members             { get; set; }
    public int    Plates              { get; set; }
    public int    ComponentsAfterHeal { get; set; }
    public int    MemberEndpointNodes { get; set; }
    public int    ResidualNodes       { get; set; }
    public double ResidualPct         { get; set; }
}

/// <summary>All three heal-3 stage tolerances in display units (mm).</summary>
public sealed class SidecarTolerances
{
    public SidecarStageTolerance Stage1 { get; set; } = new();
    public SidecarStageTolerance Stage2 { get; set; } = new();
    public SidecarStageTolerance Stage3 { get; set; } = new();
}

/// <summary>One stage's horizontal / vertical tolerance in display mm.</summary>
public sealed class SidecarStageTolerance
{
    public double HMm { get; set; }
    public double VMm { get; set; }
}

/// <summary>One residual-endpoint entry in the sidecar.</summary>
public sealed class SidecarEntry
{
    public int          NodeId   { get; set; }
    public double       XM       { get; set; }
    public double       YM       { get; set; }
    public double       ZM       { get; set; }

    public SidecarSegment? NearestMainSegment { get; set; }

    /// <summary>All members attached to this node.</summary>
    public List<int> AttachedMemberIds { get; set; } = new();

    /// <summary>Residual categories of this node.</summary>
    public List<string> Categories { get; set; } = new();
}

/// <summary>The nearest main structural segment (or null).</summary>
public sealed class SidecarSegment
{
    public int    NodeA       { get; set; }
    public int    NodeB       { get; set; }
    public double DistM       { get; set; }
    public double HDistM      { get; set; }
    public double VDistM      { get; set; }
    public double ProjectionT { get; set; }
}
