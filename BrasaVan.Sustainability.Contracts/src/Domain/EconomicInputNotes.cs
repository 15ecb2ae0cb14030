/*
 * Fixed note text for three economic inputs; the notes state default values, but no numeric
 * default is defined in this class.
 */
namespace BrasaVan.Sustainability.Contracts.Domain
{
    public static class EconomicInputNotes
    {
        public const string DiscountRate = "Default 3 %. A user input with no published source behind it; set your own.";
        public const string EscalationRate = "Default 2 % a year. A user input with no published source behind it; set your own.";
        public const string StudyPeriod = "Default 50 years: the EN 15978 reference study period for buildings.";
    }
}
