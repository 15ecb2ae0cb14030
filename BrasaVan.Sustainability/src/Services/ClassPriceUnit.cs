namespace BrasaVan.Sustainability.Services
{
    /// <summary>The unit a class price is quoted in (see ClassPrice.ToEurM3).</summary>
    public enum ClassPriceUnit
    {
        PerCubicMetre,
        PerKilogram,
        PerTonne,
        PerSquareMetre,
        PerLinearMetre
    }
}
