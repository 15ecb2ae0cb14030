using Autodesk.Revit.DB;
using BrasaVan.Core.Caching;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Revit.InfoReaders;

/// <summary>
/// Compound-layer material extraction for walls, floors, ceilings and roofs, plus the
/// non-overlapping multi-material fallback for structural families (column, beam,
/// structural framing).
/// </summary>
public static class CompoundLayerExtractor
{
    /// <summary>
    /// Extracts compound-structure material layers for a host element.
    /// </summary>
    public static List<MaterialLayer> Extract(Element element, double hostAreaM2)
    {
        // Returns an empty list when the element is null, has no compound structure, or the layer
        // list is null. If reading fails partway, the failure is logged and the layers collected
        // so far are returned.
        var layers = new List<MaterialLayer>();
        if (element == null) return layers;

        var cs = GetCompoundStructure(element);
        if (cs == null) return layers;

        try
        {
            // -1 matches no layer position, so a failed read leaves every layer marked
            // non-structural.
            int structuralIndex;
            try { structuralIndex = cs.StructuralMaterialIndex; }
            catch { structuralIndex = -1; }

            var compoundLayers = cs.GetLayers();
            if (compoundLayers == null) return layers;

            var zeroThicknessLayers = new List<(CompoundStructureLayer Layer, int Index)>();
            // idx counts every entry from GetLayers, including null and skipped ones, so it stays
            // aligned with StructuralMaterialIndex. LayerIndex is different: it is the position in
            // the output list.
            int idx = -1;
            foreach (var cl in compoundLayers)
            {
                idx++;
                if (cl == null) continue;

                // Width is in internal feet. For example, 0.5 ft becomes 0.1524 m.
                var thicknessM = cl.Width * 0.3048; // feet → metres
                if (thicknessM <= 0)
                {
                    // Zero-thickness layer (e.g., finish coating). It carries area-based factors, so keep it for
                    // material/service but do NOT attribute volume to it.
                    zeroThicknessLayers.Add((cl, idx));
                    continue;
                }

                Material? material = null;
                long materialId = 0;
                try
                {
                    var matId = cl.MaterialId;
                    if (matId != ElementId.InvalidElementId)
                    {
                        material = element.Document.GetElement(matId) as Material;
                        materialId = ElementIdCompat.IdValue(matId);
                    }
                }
                catch { }

                // Layers whose material cannot be resolved are dropped before they take a
                // LayerIndex, so output indices stay contiguous.
                if (material == null) continue;

                var matClass = ClassOf(material);

                // VolumeM3 is host area × thickness, e.g. 20 m² × 0.2 m = 4 m³. It is 0 when no
                // positive host area was supplied.
                layers.Add(new MaterialLayer
                {
                    MaterialName   = material.Name ?? "Unknown",
                    MaterialClass  = matClass,
                    ThicknessM     = thicknessM,
                    VolumeM3       = hostAreaM2 > 0 ? hostAreaM2 * thicknessM : 0,
                    DensityKgM3    = GetMaterialDensity(element.Document, material),
                    StatedStrengthMpa = StructuralStrength.ConcreteMpa(material),
                    IsStructural   = (idx == structuralIndex),
                    MaterialId     = materialId,
                    LayerIndex     = layers.Count
                });
            }

            // Append zero-thickness layers (finish coatings, services) AFTER thick ones.
            foreach (var (cl, layerIndex) in zeroThicknessLayers)
            {
                // The structural check below uses the layer's original position, not its place in
                // the output list.
                Material? material = null;
                long materialId = 0;
                try
                {
                    if (cl.MaterialId != ElementId.InvalidElementId)
                    {
                        material = element.Document.GetElement(cl.MaterialId) as Material;
                        materialId = ElementIdCompat.IdValue(cl.MaterialId);
                    }
                }
                catch { }

                if (material == null) continue;

                layers.Add(new MaterialLayer
                {
                    MaterialName   = material.Name ?? "Unknown",
                    MaterialClass  = ClassOf(material),
                    ThicknessM     = 0,
                    VolumeM3       = 0,
                    DensityKgM3    = GetMaterialDensity(element.Document, material),
                    StatedStrengthMpa = StructuralStrength.ConcreteMpa(material),
                    IsStructural   = (layerIndex == structuralIndex),
                    MaterialId     = materialId,
                    LayerIndex     = layers.Count
                });
                DalmeZa.DortaRex.Instance.Info(
                    $"[CompoundLayerExtractor] Element {ElementIdCompat.IdValue(element.Id)}: kept zero-thickness {cl.Function} layer '{material.Name}' (area-based factors only)");
            }
        }
        catch (Exception ex)
        {
            DalmeZa.DortaRex.Instance.Warn($"[CompoundLayerExtractor] Failed for element {ElementIdCompat.IdValue(element.Id)}: {ex.Message}");
        }

        return layers;
    }

    /// <summary>
    /// The host element's structural material parameter value as a long id, or 0 when
    /// unreadable. The non-overlapping filter uses it to keep the assigned material.
    /// </summary>
    private static long StructuralMaterialId(Element element)
    {
        // The type parameter wins whenever the symbol has one, even if it holds no value. The
        // instance parameter is only read when the type lookup yields null. Any exception gives 0.
        try
        {
            // Read it from the family type first, with the element instance as the fallback.
            var p = (element as FamilyInstance)?.Symbol?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)
                ?? element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            return p is not null && p.HasValue ? ElementIdCompat.IdValue(p.AsElementId()) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Non-overlapping multi-material extraction for structural families
    /// (column, beam, structural framing). Reads the element's multi-material set via
    /// element.GetMaterialIds(false), then applies the shared duplicate/finish/connection
    /// filter (OverlappingMaterialFilter) so overlapping materials do not double-count.
    /// </summary>
    public static List<MaterialLayer> ExtractMultiMaterial(Element element)
    {
        var layers = new List<MaterialLayer>();
        if (element == null) return layers;

        List<ElementId>? matIds;
        // false means paint materials are not returned. A throw yields an empty list.
        try { matIds = element.GetMaterialIds(false)?.ToList(); }
        catch { return layers; }

        // Single material — nothing to collapse; callers decide when to use this path.
        if (matIds == null || matIds.Count < 2) return layers;

        // Invalid ids, materials with no positive volume, and ids that are not Material elements
        // are skipped one by one; the rest are kept.
        foreach (var matId in matIds)
        {
            if (matId == ElementId.InvalidElementId) continue;

            double volFt3;
            try   { volFt3 = element.GetMaterialVolume(matId); }
            catch { continue; }

            if (volFt3 <= 0) continue;

            if (element.Document.GetElement(matId) is not Material material) continue;

            // Converts internal cubic feet, e.g. 10 ft³ ≈ 0.2832 m³.
            var volM3 = UnitUtils.ConvertFromInternalUnits(volFt3, UnitTypeId.CubicMeters);

            layers.Add(new MaterialLayer
            {
                MaterialName   = material.Name ?? "Unknown",
                MaterialClass  = ClassOf(material),
                VolumeM3       = volM3,
                DensityKgM3    = GetMaterialDensity(element.Document, material),
                StatedStrengthMpa = StructuralStrength.ConcreteMpa(material),
                MaterialId     = ElementIdCompat.IdValue(matId),
                LayerIndex     = layers.Count
            });
        }

        // Shared duplicate/finish/connection/rebar filter, anchored on the structural material.
        layers = OverlappingMaterialFilter.Collapse(layers, StructuralMaterialId(element));

        // After collapse a single survivor means there is nothing multi-material to emit.
        if (layers.Count < 2) layers.Clear();

        return layers;
    }

    /// <summary>
    /// A host's per-material quantity disclosure — every material it is built from, with its
    /// volume. No filtering is applied.
    /// </summary>
    public static List<MaterialLayer> ExtractMaterialQuantities(Element element)
    {
        // This has the same per-material rules as ExtractMultiMaterial, but with no minimum count
        // and no collapse. A single material still yields one entry.
        var layers = new List<MaterialLayer>();
        if (element == null) return layers;

        List<ElementId>? matIds;
        try { matIds = element.GetMaterialIds(false)?.ToList(); }
        catch { return layers; }
        if (matIds == null) return layers;

        foreach (var matId in matIds)
        {
            if (matId == ElementId.InvalidElementId) continue;

            double volFt3;
            try { volFt3 = element.GetMaterialVolume(matId); }
            catch { continue; }
            if (volFt3 <= 0) continue;

            if (element.Document.GetElement(matId) is not Material material) continue;

            layers.Add(new MaterialLayer
            {
                MaterialName      = material.Name ?? "Unknown",
                MaterialClass     = ClassOf(material),
                VolumeM3          = UnitUtils.ConvertFromInternalUnits(volFt3, UnitTypeId.CubicMeters),
                DensityKgM3       = GetMaterialDensity(element.Document, material),
                StatedStrengthMpa = StructuralStrength.ConcreteMpa(material),
                MaterialId        = ElementIdCompat.IdValue(matId),
                LayerIndex        = layers.Count,
            });
        }

        return layers;
    }

    /// <summary>
    /// The material class to emit for a layer's material. Reads the document's own
    /// MaterialClass field, but ONLY uses it when it is set and not "Generic".
    /// </summary>
    private static string ClassOf(Material material)
    {
        // "Generic" is matched trimmed and case-insensitively, but the untrimmed value is what
        // gets returned.
        var cls = material.MaterialClass;
        if (!string.IsNullOrWhiteSpace(cls) &&
            !string.Equals(cls.Trim(), "Generic", StringComparison.OrdinalIgnoreCase))
            return cls;

        // Generic or empty — the document told us nothing. Only a supported alias may
        // supply a class; otherwise stay Unassigned.
        var hit = FamilyAliasResolver.Default.Resolve(new[] { material.Name });
        // Only the material name is passed to the resolver. A missing or blank class gives
        // "Unassigned", never null.
        return !string.IsNullOrWhiteSpace(hit?.MaterialClass) ? hit!.MaterialClass : "Unassigned";
    }

    /// <summary>
    /// Returns the compound structure for wall/floor/ceiling/roof hosts, or
    /// null for families whose material is a single value (column/beam/framing).
    /// </summary>
    /// <remarks>
    /// A Ceiling's compound structure is read via its CeilingType.
    /// </remarks>
    private static CompoundStructure? GetCompoundStructure(Element element)
    {
        try
        {
            // A ceiling whose type is not a CeilingType, any other element kind, or any exception
            // yields null. Extract then returns no layers.
            return element switch
            {
                Wall        w => w.WallType.GetCompoundStructure(),
                Floor       f => f.FloorType.GetCompoundStructure(),
                RoofBase    r => r.RoofType.GetCompoundStructure(),
                Ceiling     c => (element.Document.GetElement(c.GetTypeId()) as CeilingType)?.GetCompoundStructure(),
                _           => null
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns density in kg/m³ from the material's structural or thermal asset.
    /// </summary>
    private static double GetMaterialDensity(Document doc, Material material)
    {
        // Primary: StructuralAsset on Material
        try
        {
            // A positive structural-asset density always wins. The thermal asset is only consulted
            // when the structural asset is missing, unreadable or non-positive. Example: 68 kg/ft³
            // × 35.3147 ≈ 2401.4 kg/m³.
            var assetId = material.StructuralAssetId;
            if (assetId != ElementId.InvalidElementId)
            {
                var propSet = doc.GetElement(assetId) as PropertySetElement;
                if (propSet != null)
                {
                    var asset = propSet.GetStructuralAsset();
                    if (asset != null && asset.Density > 0)
                        return asset.Density * 35.3147; // kg/ft³ → kg/m³
                }
            }
        }
        catch { }

        // Fallback: ThermalAsset on Material
        try
        {
            var thermAssetId = material.ThermalAssetId;
            if (thermAssetId != ElementId.InvalidElementId)
            {
                var thermProp = doc.GetElement(thermAssetId) as PropertySetElement;
                if (thermProp != null)
                {
                    var thermAsset = thermProp.GetThermalAsset();
                    if (thermAsset != null)
                    {
                        double densityKgPerFt3 = thermAsset.Density;
                        if (densityKgPerFt3 > 0)
                            return densityKgPerFt3 * 35.3147;
                    }
                }
            }
        }
        catch { }

        // 0 stands for unknown density, so callers get 0 rather than an exception.
        return 0;
    }
}
