namespace BrasaVan.Revit.Services
{
    /// <summary>What the heatmap colours by; the values follow the dashboard's heatmap combo order.</summary>
    public enum HeatmapType
    {
        TotalCost,
        Carbon,
        MaterialCost,
        CarbonCost,
        EnergyCost,
        EnergyConsumption,
        CapacityUtilization
    }
}
