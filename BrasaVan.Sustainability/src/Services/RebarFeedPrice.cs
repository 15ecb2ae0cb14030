/*
 * Holds an immutable rebar price in euros per kilogram together with a reference string.
 */
namespace BrasaVan.Sustainability.Services
{
    public sealed class RebarFeedPrice
    {
        public RebarFeedPrice(double eurPerKg, string reference)
        {
            EurPerKg = eurPerKg;
            Reference = reference;
        }

        public double EurPerKg { get; }
        public string Reference { get; }
    }
}
