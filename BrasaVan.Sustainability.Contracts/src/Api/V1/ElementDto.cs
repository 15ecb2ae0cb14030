/*
 * Describes one element in V1 API form: identity, category and material, volumes, optional carbon
 * and cost overrides, surface and wall data, and an optional list of MaterialLayerDto entries.
 * Each layer repeats the carbon and cost override fields at its own level, next to its index,
 * material id and structural flag. VolumeM3 is a plain double and reads 0 when not given, while
 * most other numeric inputs are nullable and stay null when absent.
 */
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Contracts.Api.V1
{
    public class ElementDto
    {
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string MaterialClass { get; set; }
        public string MaterialName { get; set; }
        public double VolumeM3 { get; set; }
        /// <summary>
        /// Nullable, unlike VolumeM3, so a missing bounding-box volume stays null instead of
        /// reading as 0.
        /// </summary>
        public double? BoundingBoxVolumeM3 { get; set; }
        public string VolumeSource { get; set; }
        public double? CapacityRatio { get; set; }

        public CapacitySizing CapacitySizing { get; set; }
        public double? EciKgCo2eM3Override { get; set; }
        /// <summary>
        /// A plain bool that stays false unless set, even when EciKgCo2eM3Override is null.
        /// </summary>
        public bool EciOverrideIsInstanceLevel { get; set; }
        public string EciCarbonUnit { get; set; }
        public string EciRecordName { get; set; }
        public string EciDatabaseSource { get; set; }
        public double? LengthM { get; set; }
        public double? MaterialDensityKgM3 { get; set; }
        public double? StatedStrengthMpa { get; set; }
        public string DensitySource { get; set; }
        public double? EciRecordDensityKgM3 { get; set; }
        public string EciChosenBy { get; set; }
        public double? CostEurM3Override { get; set; }

        public double? AreaM2 { get; set; }
        public double? ThicknessM { get; set; }
        public string SurfaceType { get; set; }
        public string Orientation { get; set; }
        public double? UValueOverride { get; set; }

        public double? EnvelopeAreaM2 { get; set; }
        public string WallFunction { get; set; }
        /// <summary>
        /// Nullable bools keep three states, so an unknown wall position or accessory status
        /// differs from an explicit false.
        /// </summary>
        public bool? WallOnFootprintBoundary { get; set; }
        public bool? WallIsAccessory { get; set; }
        public string WallLevel { get; set; }
        public bool IsReused { get; set; }

        /// <summary>
        /// Has no initialiser, so it is null unless set; readers must allow for null as well as an
        /// empty list.
        /// </summary>
        public List<MaterialLayerDto> Layers { get; set; }
    }

    public class MaterialLayerDto
    {
        public string MaterialName { get; set; }
        public string MaterialClass { get; set; }
        /// <summary>
        /// Layer thickness, volume and density are plain doubles that read 0 when unset, unlike the
        /// nullable thickness on the element.
        /// </summary>
        public double ThicknessM { get; set; }
        public double VolumeM3 { get; set; }
        public double DensityKgM3 { get; set; }
        public double? StatedStrengthMpa { get; set; }
        public string DensitySource { get; set; }
        public double? EciRecordDensityKgM3 { get; set; }
        public string EciChosenBy { get; set; }
        public bool IsStructural { get; set; }
        public long MaterialId { get; set; }
        public int LayerIndex { get; set; }

        // ---- carbon ECO override channel ----
        public double? EciKgCo2eM3Override { get; set; }
        public string EciCarbonUnit { get; set; }
        public string EciRecordName { get; set; }
        public string EciDatabaseSource { get; set; }

        // ---- material cost override channel ----
        public double? CostEurM3Override { get; set; }
    }
}
