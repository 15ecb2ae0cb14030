/*
 * Sets up BrasaVan shared parameters in a Revit model and fills them with cost, carbon and
 * capacity figures taken from ElementData records. The constructor resolves a shared parameter
 * file. CreateSharedParameters and CreateCapacityRatioParameter add definitions to a "BrasaVan"
 * group in that file. BindParametersToCategories attaches the five text definitions to the
 * document as instance parameters. The two write methods then set values inside one transaction
 * each, and GetParameterValues reads the text values back. The calls must run in that order:
 * binding fails without the group, and writes silently skip elements that lack the parameter.
 */
namespace BrasaVan.Revit.Services;

using Autodesk.Revit.DB;
using BrasaVan.Sustainability.Contracts.Domain; // For ElementData
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Service for managing BrasaVan Shared Parameters and writing data to Revit elements.
/// Provides cost and carbon impact data to BIM elements.
/// </summary>
public partial class RevitParameterService
{
    /// <summary>
    /// Target of every binding and write transaction; the constructor rejects null, so later
    /// members use it unchecked.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Can be null, because EnsureSharedParameterFile returns a nullable value;
    /// HasSharedParameterFile and ParametersExist report that state instead of throwing.
    /// </summary>
    private readonly DefinitionFile _defFile;
    
    // BrasaVan shared parameter names
    public const string CostParameterName = "BrasaVan_Cost";
    public const string CarbonParameterName = "BrasaVan_Carbon";
    public const string CarbonCostParameterName = "BrasaVan_CarbonCost";
    public const string EnergyCostParameterName = "BrasaVan_EnergyCost";
    public const string TotalCostParameterName = "BrasaVan_TotalCost";
    /// <summary>
    /// Only numeric parameter of the six; BindParametersToCategories does not bind it, and it is
    /// read back only by WriteCapacityRatiosToElements' lookup, not by GetParameterValues.
    /// </summary>
    public const string CapacityRatioParameterName = "BrasaVan_CapacityRatio";
    
    /// <summary>
    /// Used both as the definition group name inside the shared parameter file and as the AppData
    /// subfolder name for a file created by EnsureSharedParameterFile.
    /// </summary>
    private const string ParameterGroupName = "BrasaVan";
    
    public RevitParameterService(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        // Runs while the service is constructed, so merely creating the service can change the
        // session's shared parameter file setting when none was configured.
        _defFile = EnsureSharedParameterFile(_doc.Application);
    }

    private static DefinitionFile? EnsureSharedParameterFile(Autodesk.Revit.ApplicationServices.Application app)
    {
        // A shared parameter file already configured in the Revit session takes priority and is
        // returned unchanged.
        var current = app.OpenSharedParameterFile();
        if (current != null) return current;

        // Fallback location is the roaming ApplicationData folder, e.g.
        // ...\AppData\Roaming\BrasaVan\BrasaVan_SharedParameters.txt on Windows.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ParameterGroupName,
            "BrasaVan_SharedParameters.txt");

        // CreateDirectory is a no-op when the folder exists, and an existing file is never
        // overwritten, so earlier definitions in it survive.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path)) File.WriteAllText(path, string.Empty);

        // Assigning the filename changes the application-wide setting, not just this document, so
        // other add-ins in the session see the same file afterwards.
        app.SharedParametersFilename = path;
        return app.OpenSharedParameterFile();
    }

    /// <summary>
    /// Creates BrasaVan shared parameters in the shared parameter file.
    /// </summary>
    public void CreateSharedParameters()
    {
        // Works on the shared parameter file rather than the document, so no transaction is opened
        // here.
        try
        {
            if (_defFile == null)
            {
                // This case is handled by EnsureSharedParameterFile, but as a safeguard:
                throw new InvalidOperationException("No shared parameter file found. Please set one in Revit options.");
            }

            // The group is created on first use; repeated calls reuse it, and
            // CreateParameterIfNotExists makes the whole method repeatable without duplicating
            // definitions.
            var group = _defFile.Groups.get_Item(ParameterGroupName);
            if (group == null)
            {
                group = _defFile.Groups.Create(ParameterGroupName);
            }

            // Create cost parameter
            CreateParameterIfNotExists(group, CostParameterName, SpecTypeId.String.Text);
            
            // Create carbon parameter
            CreateParameterIfNotExists(group, CarbonParameterName, SpecTypeId.String.Text);
            
            // Create carbon cost parameter
            CreateParameterIfNotExists(group, CarbonCostParameterName, SpecTypeId.String.Text);
            
            // Create energy cost parameter
            CreateParameterIfNotExists(group, EnergyCostParameterName, SpecTypeId.String.Text);
            
            // Create total cost parameter
            CreateParameterIfNotExists(group, TotalCostParameterName, SpecTypeId.String.Text);
        }
        catch (Exception ex)
        {
            // Every failure, including the null-file case above, surfaces as a plain Exception
            // whose message is prefixed and whose InnerException holds the original.
            throw new Exception($"Error creating shared parameters: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The name check looks only inside the given group, so a definition with the same name in
    /// another group of the file is not detected.
    /// </summary>
    private void CreateParameterIfNotExists(DefinitionGroup group, string paramName, ForgeTypeId paramType)
    {
        var definition = group.Definitions.get_Item(paramName);
        if (definition == null)
        {
            var options = new ExternalDefinitionCreationOptions(paramName, paramType)
            {
                Visible = true
            };
            group.Definitions.Create(options);
        }
    }

    /// <summary>
    /// Binds the BrasaVan shared parameters to the target categories.
    /// </summary>
    public void BindParametersToCategories()
    {
        // Only the five text parameters are bound here. BrasaVan_CapacityRatio is created
        // separately and is not bound by this method.
        using (var trans = new Transaction(_doc, "Bind BrasaVan Parameters"))
        {
            trans.StartSilent();

            try
            {
                // The same category set is shared by all five bindings, so every bound parameter
                // appears on exactly the same categories.
                var categories = GetTargetCategories();
                var categorySet = _doc.Application.Create.NewCategorySet();
                foreach (var category in categories)
                {
                    categorySet.Insert(category);
                }

                // Binding needs the definitions created by CreateSharedParameters; without the
                // group, the transaction is rolled back before the exception, so the document
                // stays unchanged.
                var group = _defFile.Groups.get_Item(ParameterGroupName);
                if (group == null) {
                    // This should not happen if CreateSharedParameters was called first
                    trans.RollBack();
                    throw new InvalidOperationException("Parameter group not found. Create shared parameters first.");
                }

                // Bind each parameter
                BindParameter(group, CostParameterName, categorySet);
                // Each call is independent: a missing definition is skipped and an existing
                // binding is left as is, so a partial earlier run can be completed by calling
                // again.
                BindParameter(group, CarbonParameterName, categorySet);
                BindParameter(group, CarbonCostParameterName, categorySet);
                BindParameter(group, EnergyCostParameterName, categorySet);
                BindParameter(group, TotalCostParameterName, categorySet);

                trans.Commit();
            }
            catch (Exception ex)
            {
                // Rollback only when the transaction is still open, because the rollback above may
                // already have ended it before the InvalidOperationException reached this handler.
                if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                throw new Exception($"Error binding parameters: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Creates an instance binding, so each element carries its own value, and places the parameter
    /// under the Analysis Results group.
    /// </summary>
    private void BindParameter(DefinitionGroup group, string paramName, CategorySet categories)
    {
        var definition = group.Definitions.get_Item(paramName);
        if (definition == null) return; // Should exist if called after CreateSharedParameters
        
        var binding = _doc.ParameterBindings.get_Item(definition);
        // An existing binding is not updated, so categories added to GetTargetCategories later are
        // not attached to parameters that are already bound.
        if (binding != null) return; // Already bound

        var instanceBinding = _doc.Application.Create.NewInstanceBinding(categories);
        _doc.ParameterBindings.Insert(definition, instanceBinding, GroupTypeId.AnalysisResults);
    }

    /// <summary>
    /// Writes cost and carbon data to Revit elements.
    /// Accepts the decoupled ElementData contract.
    /// </summary>
    public int WriteParametersToElements(List<ElementData> elements)
    {
        int updated = 0;
        // The parameter cache is reset before each batch and its telemetry is logged after the
        // transaction ends, including when the batch is empty.
        BrasaVan.Core.Caching.ParametersMapStore.Reset();

        using (var trans = new Transaction(_doc, "Write BrasaVan Parameters"))
        {
            trans.StartSilent();

            try
            {
                foreach (var elementData in elements)
                {
                    // Ids that no longer resolve to an element are skipped without counting or
                    // failing.
                    var element = _doc.GetElement(ElementIdCompat.ToElementId(elementData.ElementId));
                    if (element == null) continue;

                    // Tracks whether at least one of the five parameters was written, so the
                    // return value counts elements, not parameter values.
                    bool wasUpdated = false;
                    
                    // Cache parameter lookups
                    var costParam = BrasaVan.Core.Caching.ParametersMapStore.GetCachedParameter(element, CostParameterName);
                    if (costParam != null && !costParam.IsReadOnly)
                    {
                        // N0 rounds to whole numbers using the current culture's group separator;
                        // e.g. 12345.6 becomes "€12,346" under an English culture.
                        string formattedCost = $"€{elementData.TotalCost:N0}"; // No decimals for cleaner display
                        costParam.Set(formattedCost);
                        wasUpdated = true;
                    }
                    
                    var carbonParam = BrasaVan.Core.Caching.ParametersMapStore.GetCachedParameter(element, CarbonParameterName);
                    if (carbonParam != null && !carbonParam.IsReadOnly)
                    {
                        string formattedCarbon = $"{elementData.TotalCarbon:N0} kgCO2e"; // No decimals
                        carbonParam.Set(formattedCarbon);
                        wasUpdated = true;
                    }
                    
                    var carbonCostParam = BrasaVan.Core.Caching.ParametersMapStore.GetCachedParameter(element, CarbonCostParameterName);
                    if (carbonCostParam != null && !carbonCostParam.IsReadOnly)
                    {
                        string formattedCarbonCost = $"€{elementData.CarbonCost:N0}";
                        carbonCostParam.Set(formattedCarbonCost);
                        wasUpdated = true;
                    }
                    
                    var energyParam = BrasaVan.Core.Caching.ParametersMapStore.GetCachedParameter(element, EnergyCostParameterName);
                    if (energyParam != null && !energyParam.IsReadOnly)
                    {
                        // Zero or negative energy cost is shown as "N/A", but the total below
                        // still adds the raw value.
                        string formattedEnergy = elementData.OperationalEnergyCost > 0
                            ? $"€{elementData.OperationalEnergyCost:N0}"
                            : "N/A";
                        energyParam.Set(formattedEnergy);
                        wasUpdated = true;
                    }
                    
                    var totalCostParam = BrasaVan.Core.Caching.ParametersMapStore.GetCachedParameter(element, TotalCostParameterName);
                    if (totalCostParam != null && !totalCostParam.IsReadOnly)
                    {
                        // Worked case: TotalCost 1000, CarbonCost 250, OperationalEnergyCost 0
                        // gives a total of "€1,250", while the cost field shows "€1,000" and the
                        // energy field "N/A".
                        double totalCost = elementData.TotalCost + elementData.CarbonCost + elementData.OperationalEnergyCost;
                        string formattedTotal = $"€{totalCost:N0}";
                        totalCostParam.Set(formattedTotal);
                        wasUpdated = true;
                    }
                    
                    if (wasUpdated) updated++;
                }

                // All elements are written in one transaction, so any exception during the loop
                // discards every value written in this batch.
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.RollBack();
                throw new Exception($"Error writing parameters: {ex.Message}", ex);
            }
        }

        BrasaVan.Core.Caching.ParametersMapStore.LogTelemetry("WriteParametersToElements");
        return updated;
    }

    /// <summary>
    /// Checks if a shared parameter file is available.
    /// </summary>
    public bool HasSharedParameterFile()
    {
        // False when no configured file existed and the fallback file could not be opened.
        return _defFile != null;
    }
    
    /// <summary>
    /// Checks if BrasaVan parameters are already created.
    /// </summary>
    public bool ParametersExist()
    {
        // Only the cost and carbon definitions in the shared parameter file are checked; the other
        // four, and whether anything is bound in the document, are not.
        if (_defFile == null) return false;
        
        var group = _defFile.Groups.get_Item(ParameterGroupName);
        if (group == null) return false;
        
        var costDef = group.Definitions.get_Item(CostParameterName);
        var carbonDef = group.Definitions.get_Item(CarbonParameterName);
        
        return costDef != null && carbonDef != null;
    }
    
    /// <summary>
    /// Gets the current parameter values for an element.
    /// </summary>
    public (string cost, string carbon, string carbonCost, string energyCost, string totalCost) GetParameterValues(Element element)
    {
        // "Not Set" is returned both when the element lacks the parameter and when it exists
        // without a value.
        string cost = "Not Set";
        string carbon = "Not Set";
        string carbonCost = "Not Set";
        string energyCost = "Not Set";
        string totalCost = "Not Set";
        
        var costParam = element.LookupParameter(CostParameterName);
        if (costParam != null && costParam.HasValue)
        {
            cost = costParam.AsString();
        }
        
        var carbonParam = element.LookupParameter(CarbonParameterName);
        if (carbonParam != null && carbonParam.HasValue)
        {
            carbon = carbonParam.AsString();
        }
        
        var carbonCostParam = element.LookupParameter(CarbonCostParameterName);
        if (carbonCostParam != null && carbonCostParam.HasValue)
        {
            carbonCost = carbonCostParam.AsString();
        }
        
        var energyParam = element.LookupParameter(EnergyCostParameterName);
        if (energyParam != null && energyParam.HasValue)
        {
            energyCost = energyParam.AsString();
        }
        
        var totalCostParam = element.LookupParameter(TotalCostParameterName);
        if (totalCostParam != null && totalCostParam.HasValue)
        {
            totalCost = totalCostParam.AsString();
        }
        
        return (cost, carbon, carbonCost, energyCost, totalCost);
    }

    /// <summary>
    /// Creates the BrasaVan_CapacityRatio shared parameter (Number type).
    /// Safe to call multiple times — skips if already exists.
    /// </summary>
    public void CreateCapacityRatioParameter()
    {
        // Unlike CreateSharedParameters, this throws the InvalidOperationException directly,
        // without wrapping it.
        if (_defFile == null)
            throw new InvalidOperationException("No shared parameter file found. Please set one in Revit options.");

        // Shares the "BrasaVan" group with the text parameters, creating it if
        // CreateSharedParameters has not run yet.
        var group = _defFile.Groups.get_Item(ParameterGroupName)
                    ?? _defFile.Groups.Create(ParameterGroupName);

        var existing = group.Definitions.get_Item(CapacityRatioParameterName);
        if (existing != null) return;

        // SpecTypeId.Number is a unitless numeric spec, so values written later are stored as
        // plain doubles, not text.
        var options = new ExternalDefinitionCreationOptions(CapacityRatioParameterName, SpecTypeId.Number)
        {
            Visible = true
        };
        group.Definitions.Create(options);
    }

    /// <summary>
    /// Writes capacity ratios to Revit elements using the BrasaVan_CapacityRatio shared parameter.
    /// Only writes to elements that have the parameter and a computed capacity ratio.
    /// Gracefully skips read-only parameters.
    /// </summary>
    public int WriteCapacityRatiosToElements(List<ElementData> elements)
    {
        int updated = 0;

        using (var trans = new Transaction(_doc, "Write BrasaVan Capacity Ratios"))
        {
            trans.StartSilent();
            try
            {
                foreach (var elementData in elements)
                {
                    // Records without a computed ratio are skipped before any element lookup, and
                    // they do not count toward the result.
                    if (!elementData.CapacityRatio.HasValue) continue;

                    var element = _doc.GetElement(ElementIdCompat.ToElementId(elementData.ElementId));
                    if (element == null) continue;

                    // Looked up directly by name rather than through the parameter cache used by
                    // WriteParametersToElements.
                    var param = element.LookupParameter(CapacityRatioParameterName);
                    if (param == null || param.IsReadOnly) continue;

                    param.Set(elementData.CapacityRatio.Value);
                    updated++;
                }

                trans.Commit();
            }
            catch
            {
                // The original exception is rethrown unwrapped, unlike the other public methods,
                // which wrap theirs in a new Exception with a prefixed message.
                if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                throw;
            }
        }

        return updated;
    }
}
