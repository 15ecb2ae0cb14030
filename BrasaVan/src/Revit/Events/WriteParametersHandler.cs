/*
 * Writes element data into Revit shared parameters as an external-event handler. SetData stores
 * the document and elements and clears the previous count and error, and Execute does the work
 * when the event runs on the Revit API thread. Execute requires a shared parameter file, creates
 * the parameters only when ParametersExist reports them missing, attempts category binding every
 * time, then writes and logs how many elements received values. Failures during creation or
 * binding are logged or swallowed so the write still runs; any other exception is stored in Error.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Revit.Services;

namespace BrasaVan.Revit.Events
{
    public class WriteParametersHandler : IExternalEventHandler
    {
        private Document _doc;
        private List<ElementData> _elements;
        private int _writtenCount;
        private Exception _error;

        public int WrittenCount => _writtenCount;
        public Exception Error => _error;

        public void SetData(Document doc, List<ElementData> elements)
        {
            _doc = doc;
            _elements = elements;
            _writtenCount = 0;
            _error = null;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                // Guards against the event being raised before SetData; the handler reports this
                // through Error instead of throwing.
                if (_doc == null || _elements == null)
                {
                    _error = new InvalidOperationException("Data not set. Call SetData first.");
                    return;
                }

                var parameterService = new RevitParameterService(_doc);
                
                // No early-out when the parameters already exist: a project that already
                // carries them still needs the bindings.
                if (!parameterService.HasSharedParameterFile())
                {
                    _error = new InvalidOperationException(
                        "No shared parameter file found. Please set one in Revit Options > Shared Parameters.");
                    return;
                }

                // A creation failure is only a warning, so the bind and write below still run
                // against whatever parameters the project already has.
                if (!parameterService.ParametersExist())
                {
                    try
                    {
                        parameterService.CreateSharedParameters();
                        DalmeZa.DortaRex.Instance.Info($"[WriteParametersHandler] Shared parameters created and bound");
                    }
                    catch (Exception ex)
                    {
                        DalmeZa.DortaRex.Instance.Warn($"[WriteParametersHandler] Parameter setup skipped: {ex.Message}");
                    }
                }

                // Binding is independent of the parameter's provenance. A binding for a
                // name that did not make it into the file must not break the write.
                try { parameterService.BindParametersToCategories(); } catch { }

                // Now write the parameters
                _writtenCount = parameterService.WriteParametersToElements(_elements);
                // A zero count is not an error: Error stays null and only a warning is logged, so
                // callers must check WrittenCount themselves.
                if (_writtenCount == 0)
                {
                    DalmeZa.DortaRex.Instance.Warn($"[WriteParametersHandler] No parameters were written. Check if parameters are bound to element categories.");
                }
                else
                {
                    DalmeZa.DortaRex.Instance.Info($"[WriteParametersHandler] Successfully wrote parameters to {_writtenCount} elements");
                }
            }
            catch (Exception ex)
            {
                _error = ex;
                DalmeZa.DortaRex.Instance.Error($"[WriteParametersHandler] Failed", ex);
            }
        }

        public string GetName()
        {
            return "BrasaVan Write Parameters Handler";
        }
    }
}
