/*
 * Defines a record that bundles a layout preview's results: drawn element ids, placed members,
 * layout violations, column spacing limits and the requested slab system.
 */
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout;

/// <summary>
/// Edits and AutoColumns default to null when omitted, so readers must null-check them.
/// </summary>
internal sealed record PreviewOutcome(
    bool DryRun,
    bool Append,
    List<long> DrawnIds,
    int TotalPreviewElements,
    List<PlacedMember> Batch,
    List<PlacedMember> Scope,
    List<LayoutViolation> Violations,
    List<LayoutViolation> Errors,
    List<LayoutViolation> Warnings,
    double MinColumnSpacing,
    double MaxColumnSpacing,
    string RequestedSlabSystem,
    List<string>? Edits = null,
    List<PlacedMember>? AutoColumns = null);
