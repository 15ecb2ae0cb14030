using Xunit;

namespace BrasaVan.Tests
{
    /// <summary>Raised external events wait in one process-wide queue, so the tests that run it go one at a time.</summary>
    [CollectionDefinition(Name)]
    public class RevitCollection
    {
        public const string Name = "Revit external events";
    }
}
