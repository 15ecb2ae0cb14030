/*
 * Checks MaterialClass.Normalize: trimmed, case-corrected labels map to canonical classes, an
 * empty label becomes "Other", and a label it does not map returns as given.
 */
using BrasaVan.Materials.Contracts;
using Xunit;

public class MaterialClassTests
{
    [Theory]
    [InlineData("  concrete ", "Concrete")]
    [InlineData("Concrete, Cast-in-Place", "Concrete")]
    [InlineData("Glass fibre insulation", "Insulation")]
    [InlineData("Aluminized Steel - Painted", "Aluminized Steel - Painted")]
    [InlineData("", "Other")]
    [InlineData(" Gypsum ", "Gypsum")]
    public void Normalize_maps_labels_to_the_canon(string label, string expected)
        => Assert.Equal(expected, MaterialClass.Normalize(label));
}
