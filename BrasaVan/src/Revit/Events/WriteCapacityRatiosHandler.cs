/*
 * Writes structural-analysis capacity ratios onto Revit elements as an external-event handler. A
 * caller stores the document and element list with SetData, raises the event, and once Execute has
 * run reads WrittenCount, EligibleCount and Error. Execute checks the inputs and counts the
 * elements that carry a ratio. It then creates, binds and writes the capacity-ratio parameter in
 * that order. Any exception is stored in Error and logged rather than escaping the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Revit.Services;

namespace BrasaVan.Revit.Events
{
    public class WriteCapacityRatiosHandler : IExternalEventHandler
    {
        private Document _doc;
        private List<ElementData> _elements;

        public int WrittenCount { get; private set; }
        public int EligibleCount { get; private set; }
        public Exception Error { get; private set; }

        /// <summary>
        /// Resets the counts and Error so results from a previous run never carry into this one.
        /// </summary>
        public void SetData(Document doc, List<ElementData> elements)
        {
            _doc = doc;
            _elements = elements;
            WrittenCount = 0;
            EligibleCount = 0;
            Error = null;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                if (_doc == null || _elements == null)
                {
                    Error = new InvalidOperationException("Data not set. Call SetData first.");
                    return;
                }

                // Only elements whose CapacityRatio has a value count. With none, the method
                // returns before touching the document's parameters, so an unanalysed model gets
                // no capacity-ratio parameter at all.
                EligibleCount = _elements.Count(e => e.CapacityRatio.HasValue);
                if (EligibleCount == 0)
                {
                    Error = new InvalidOperationException(
                        "No elements have a capacity ratio yet. Run the structural analysis first.");
                    return;
                }

                var parameterService = new RevitParameterService(_doc);

                // The capacity ratio comes from the structural analysis, not from the
                // carbon calculation, so it needs its own instance parameter — distinct
                // from the embodied-carbon fields.
                parameterService.CreateCapacityRatioParameter();
                parameterService.BindCapacityRatioParameter();

                WrittenCount = parameterService.WriteCapacityRatiosToElements(_elements);
            }
            catch (Exception ex)
            {
                Error = ex;
                DalmeZa.DortaRex.Instance.Error("[WriteCapacityRatiosHandler] Failed", ex);
            }
        }

        public string GetName() => "BrasaVan Write Capacity Ratios Handler";
    }
}
