namespace BrasaVan.AI.Core
{
    /// <summary>
    /// System-prompt rules for comparing two analysis results, for example before and after a
    /// re-run or a mapping change.
    /// </summary>
    public static class ResultComparisonGuidance
    {
        public const string Text =
            "COMPARING RESULTS: compare two analyses only when both are in the data (the analysis context, a tool result or an earlier message). " +
            "Compare like with like: the same metric, unit, scope and floor area. Give each change as \"OLD → NEW (±X%)\" and name what caused it " +
            "(changed elements, materials, mapping or inputs) only when the data shows it. If the element count, the floor area or the settings differ " +
            "between the two, say so first, because the totals are then not directly comparable. Never infer a trend from a single result.";
    }
}
