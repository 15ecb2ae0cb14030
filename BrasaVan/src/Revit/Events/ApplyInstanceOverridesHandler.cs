/*
 * Copies the instance material overrides of a scanned element list onto the Revit elements
 * themselves, as two instance parameters, from inside an external event. SetData stores the
 * document, the element list and the override service, and Revit later runs Execute. Execute
 * checks that data, binds both parameters per instance, then writes all values in one transaction.
 * Each element is matched to its override by family, type and instance material name, and is then
 * fetched by its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;
using BrasaVan.Revit.Services;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// Writes the instance-level material overrides onto the elements that carry that instance material,
    /// through an external event: the mapped record into BrasaVan_Material_Override and its factor per m³
    /// into BrasaVan_ECI_Override (instance parameters). Only overrides with a mapped record are written.
    /// </summary>
    public class ApplyInstanceOverridesHandler : IExternalEventHandler
    {
        public const string OverrideParameterName = "BrasaVan_Material_Override";
        public const string EciParameterName = "BrasaVan_ECI_Override";

        private Document _doc;
        private List<ElementData> _elements;
        private InstanceMaterialOverrideService _overrides;

        /// <summary>(elements written, error or null), raised after every run.</summary>
        public Action<int, Exception> Completed { get; set; }

        /// <summary>Elements written without a carbon value: the factor is not per m³ and has no density to convert it.</summary>
        public int WithoutCarbonCount { get; private set; }

        /// <summary>
        /// SetData must be called before each Raise. A null element list becomes an empty one, so
        /// the run only binds the parameters.
        /// </summary>
        public void SetData(Document doc, IEnumerable<ElementData> elements, InstanceMaterialOverrideService overrides)
        {
            _doc = doc;
            _elements = elements?.ToList() ?? new List<ElementData>();
            _overrides = overrides;
            WithoutCarbonCount = 0;
        }

        public void Execute(UIApplication app)
        {
            int written = 0;
            // Reset on each run, so the count covers only this pass.
            WithoutCarbonCount = 0;
            try
            {
                // A null override service also fails here, before any binding. The catch then
                // reports 0 with the exception.
                if (_doc == null || _elements == null || _overrides == null) throw new InvalidOperationException("Data not set. Call SetData first.");

                var service = new RevitParameterService(_doc);
                // Each binding commits in its own transaction, so both run before the write
                // transaction opens.
                service.EnsureBound(OverrideParameterName, SpecTypeId.String.Text, typeBinding: false, "Bind BrasaVan Material Override");
                service.EnsureBound(EciParameterName, SpecTypeId.Number, typeBinding: false, "Bind BrasaVan ECI Override");

                using var trans = new Transaction(_doc, "BrasaVan: Apply Instance Overrides");
                trans.StartSilent();
                foreach (var data in _elements.Where(e => !string.IsNullOrEmpty(e.InstanceMaterialName)))
                {
                    var ov = _overrides.FindOverride(data.FamilyName, data.FamilyTypeName, data.InstanceMaterialName);
                    // An override with no mapped record is skipped and not counted.
                    if (ov == null || string.IsNullOrEmpty(ov.MaterialDataName)) continue;
                    var element = _doc.GetElement(new ElementId(data.ElementId));
                    // An element no longer in the document comes back null and is skipped.
                    var nameParam = element?.LookupParameter(OverrideParameterName);
                    if (nameParam == null || nameParam.IsReadOnly) continue;

                    // Material "Oak" from source "Local" is written as "Oak (Local)".
                    nameParam.Set(string.IsNullOrEmpty(ov.DatabaseSource) ? ov.MaterialDataName : $"{ov.MaterialDataName} ({ov.DatabaseSource})");
                    // An element without the ECI parameter still counts as written, and the value
                    // is skipped silently.
                    if (CarbonUnits.TryToPerM3(ov.EmbodiedCarbonKgCo2eM3, ov.CarbonUnit, ov.Density, ov.MaterialClass, out var perM3))
                        element.LookupParameter(EciParameterName)?.Set(perM3);
                    else
                        WithoutCarbonCount++;
                    // Counts every element whose name was set, whether or not it got a carbon
                    // value.
                    written++;
                }
                trans.Commit();
                Completed?.Invoke(written, null);
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Error("[ApplyInstanceOverridesHandler] Failed", ex);
                // The uncommitted transaction is disposed, which rolls back its writes. The count
                // passed may still include elements written before the failure.
                Completed?.Invoke(written, ex);
            }
        }

        public string GetName() => "BrasaVan Apply Instance Overrides";
    }
}
