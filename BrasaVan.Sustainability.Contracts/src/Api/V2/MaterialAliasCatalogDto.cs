/*
 * Plain containers for a material alias catalog: each alias maps a match string to a material
 * class, with optional carbon and cost hints.
 */
namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System.Collections.Generic;

public class MaterialAliasCatalogDto
{
    public List<MaterialAliasDto> Aliases { get; set; } = new();
    public List<string> MaterialClasses { get; set; } = new();
}

public class MaterialAliasDto
{
    public string Match { get; set; } = string.Empty;
    public string MaterialClass { get; set; } = string.Empty;
    public string? CarbonHint { get; set; }
    public string? CostHint { get; set; }
}
