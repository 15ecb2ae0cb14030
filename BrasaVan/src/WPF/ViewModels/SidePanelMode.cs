namespace BrasaVan.WPF.ViewModels
{
    /// <summary>Which panel the dashboard's side column shows.</summary>
    public enum SidePanelMode
    {
        None,
        AI,
        CalcDetails
    }

    /// <summary>The safety-check list filter by utilisation band.</summary>
    public enum SafetyStressFilter
    {
        All,
        Underutilized,
        Optimal,
        Overstressed
    }
}
