namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// An unset value is 0, which reads as Default.
    /// </summary>
    public enum MappingSource
    {
        Default,
        Database,
        UserOverride
    }
}
