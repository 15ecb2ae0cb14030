namespace BrasaVan.Sustainability.Services
{
    /// <summary>A rebar price feed; null when it has no price.</summary>
    public interface IRebarPriceSource
    {
        RebarFeedPrice Get();
    }
}
