using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.Reporting;

/// <summary>
/// Turns the calculation traces each engine worked ([BrasaVan.StructuralAnalysis.Core.Models.CapacityTrace]) into StructuralCalcNote entries.
///
/// Formatting lives in [BrasaVan.StructuralAnalysis.Core.Models.CalcNoteFormat]: check names, section labels, inputs, step formulas and units are formatted there. This mapper only carries the statements across the boundary.
/// </summary>
public static class StructuralCalcNoteMapper
{
    /// <summary>
    /// A null map gives an empty list. Keys are never read: each note takes its element id from the
    /// trace, and notes follow the map's enumeration order.
    /// </summary>
    public static List<StructuralCalcNote> FromTraces(IDictionary<long, CapacityTrace>? traces)
    {
        var results = new List<StructuralCalcNote>();
        if (traces == null) return results;

        foreach (var trace in traces.Values)
        {
            // A calculation note needs a ratio: checks without one are skipped.
            if (trace == null || !CalcNoteFormat.HasRatio(trace)) continue;

            // Only the display name is used; the second part of the pair is dropped.
            var (check, _) = CalcNoteFormat.CheckName(trace.CheckType);
            // Demand gets three decimals and capacity two: 12.3456 prints "12.346" as demand and
            // "12.35" as capacity. ToString uses the current culture, so the decimal separator
            // follows the thread.
            var note = new StructuralCalcNote
            {
                ElementId = trace.RevitElementId,
                Name = trace.ElementType,
                Section = CalcNoteFormat.Section(trace),
                Check = check,
                CodeReference = trace.CodeReference ?? string.Empty,
                Ratio = trace.Ratio,
                Demand = Quantity(trace.DemandLabel, trace.DemandValue, "F3", trace.DemandUnit),
                Capacity = Quantity(trace.CapacityLabel, trace.CapacityValue, "F2", trace.CapacityUnit)
            };

            foreach (var tag in CalcNoteFormat.RowTags(trace, trace.Reliability, trace.ReliabilityReason, null, trace.CheckType))
                note.Tags.Add(tag.Label);
            foreach (var input in CalcNoteFormat.Inputs(trace))
                note.Inputs.Add(new StructuralCalcNoteInput
                {
                    Label = input.Label,
                    Value = $"{input.Value} {CalcNoteFormat.UnitText(input.Unit)}".Trim(),
                    IsAssumed = input.IsAssumed
                });
            // A trace with no step list yields a note without steps.
            foreach (var step in trace.Steps ?? new List<TraceStep>())
                note.Steps.Add(new StructuralCalcNoteStep
                {
                    Formula = CalcNoteFormat.StepFormula(step.Formula),
                    Substitution = step.Substitution,
                    Result = step.Result
                });

            results.Add(note);
        }

        return results;
    }

    /// <summary>Prose for a demand or capacity value, packed for the calc-note cell.</summary>
    private static string Quantity(string label, double value, string format, string? unit)
        => $"{label} {value.ToString(format)} {CalcNoteFormat.UnitText(unit)}".Trim();
}
