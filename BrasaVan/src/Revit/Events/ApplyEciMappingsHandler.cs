using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Revit.Services;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// Writes the confirmed carbon mappings onto the matching Revit types through an external event:
    /// the mapped record into BrasaVan_EPD_Mapping and its factor per m³ into BrasaVan_ECI (type parameters).
    /// SetData must be called before each Raise(); Completed reports the count of types written.
    /// </summary>
    public class ApplyEciMappingsHandler : IExternalEventHandler
    {
        public const string MappingParameterName = "BrasaVan_EPD_Mapping";
        public const string EciParameterName = "BrasaVan_ECI";

        private Document _doc;
        private List<CarbonMaterialMapping> _mappings;

        /// <summary>(types written, error or null), raised after every run.</summary>
        public Action<int, Exception> Completed { get; set; }

        /// <summary>Types written without a carbon value: the factor is not per m³ and has no density to convert it.</summary>
        public int WithoutCarbonCount { get; private set; }

        public void SetData(Document doc, IEnumerable<CarbonMaterialMapping> mappings)
        {
            _doc = doc;
            _mappings = mappings?.ToList() ?? new List<CarbonMaterialMapping>();
            WithoutCarbonCount = 0;
        }

        public void Execute(UIApplication app)
        {
            int written = 0;
            WithoutCarbonCount = 0;
            try
            {
                if (_doc == null || _mappings == null) throw new InvalidOperationException("Data not set. Call SetData first.");

                var service = new RevitParameterService(_doc);
                service.EnsureBound(MappingParameterName, SpecTypeId.String.Text, typeBinding: true, "Bind BrasaVan EPD Mapping");
                service.EnsureBound(EciParameterName, SpecTypeId.Number, typeBinding: true, "Bind BrasaVan ECI");

                var byKey = _mappings
                    .Where(m => !string.IsNullOrWhiteSpace(m.FamilyName))
                    .GroupBy(m => CarbonMaterialMapping.BuildKey(m.FamilyName, m.FamilyTypeName), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

                using var trans = new Transaction(_doc, "BrasaVan: Apply Carbon Mappings");
                trans.StartSilent();
                foreach (var type in new FilteredElementCollector(_doc).WhereElementIsElementType().Cast<ElementType>())
                {
                    // Keyed as the scanner names elements: a loadable family by its name, a system family by its category.
                    var family = type is FamilySymbol ? type.FamilyName : type.Category?.Name;
                    if (!byKey.TryGetValue(CarbonMaterialMapping.BuildKey(family, type.Name), out var mapping)) continue;
                    var mapParam = type.LookupParameter(MappingParameterName);
                    var eciParam = type.LookupParameter(EciParameterName);
                    if (mapParam == null || mapParam.IsReadOnly) continue;

                    mapParam.Set(string.IsNullOrEmpty(mapping.DatabaseSource)
                        ? mapping.MaterialDataName ?? string.Empty
                        : $"{mapping.MaterialDataName} ({mapping.DatabaseSource})");
                    if (CarbonUnits.TryToPerM3(mapping.EmbodiedCarbonKgCo2eM3, mapping.CarbonUnit, mapping.Density, mapping.MaterialClass, out var perM3))
                        eciParam?.Set(perM3);
                    else
                        WithoutCarbonCount++;
                    written++;
                }
                trans.Commit();
                Completed?.Invoke(written, null);
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Error("[ApplyEciMappingsHandler] Failed", ex);
                Completed?.Invoke(written, ex);
            }
        }

        public string GetName() => "BrasaVan Apply Carbon Mappings";
    }
}
